/*
 * Builds a deduplicated graph of Revit elements and their relations. SceneGraphBuilder turns each
 * accepted element pair into node entries plus one edge, and counts the pairs its include filter
 * rejects. Ordinal sorted collections keep node and warning order stable. ChangeCapture holds
 * added, modified and deleted element ids.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    private sealed partial record BoundarySide;

    private sealed class SceneGraphBuilder
    {
        private readonly Func<Element, Element, bool> includeFilter;
        public readonly SortedDictionary<string, object> Nodes;
        public readonly HashSet<SceneEdge> Edges;
        public readonly SortedSet<string> Warnings;
        public int SkippedEdges;

        public SceneGraphBuilder(Func<Element, Element, bool> include)
        {
            includeFilter = include;
            Nodes = new SortedDictionary<string, object>(StringComparer.Ordinal);
            Edges = [];
            Warnings = new SortedSet<string>(StringComparer.Ordinal);
        }

        public string Node(Element element)
        {
            // The id joins the node kind with the element id, so repeated calls for one element
            // reuse the entry stored by the first call.
            string id = $"{NodeKind(element)}:{element.Id.Value}";
            if (!Nodes.ContainsKey(id))
                Nodes[id] = new { id, kind = NodeKind(element), sourceIds = new[] { element.Id.Value }, category = element.Category?.Name, name = element.Name };
            return id;
        }

        public void Add(
            Element from,
            Element to,
            string relation,
            Element? via = null,
            bool undirected = false)
        {
            // Null ends and self-links are dropped without raising SkippedEdges, which only counts
            // filter rejections.
            if (from is null || to is null || from.Id == to.Id)
                return;
            if (!includeFilter(from, to))
            {
                SkippedEdges++;
                return;
            }
            // Undirected pairs are put lower id first, so ids 9 and 4 become 4 then 9, and both
            // call orders give identical edge values.
            if (undirected && from.Id.Value > to.Id.Value)
            {
                (from, to) = (to, from);
            }
            Edges.Add(new SceneEdge(Node(from), Node(to), relation, via?.Id.Value));
        }
    }

    private sealed record SceneScope(
        Element[] Elements,
        bool Truncated,
        string Key,
        object Description);

    internal sealed class ChangeCapture
    {
        public bool Seen;
        public readonly HashSet<long> Added = [];
        public readonly HashSet<long> Modified = [];
        public readonly HashSet<long> Deleted = [];
    }
}
