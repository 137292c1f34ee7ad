/*
 * Builds and inspects Revit MEP elements: duct and pipe routes, single conduits and cable trays,
 * fittings between open connectors, and direct connector links. It also runs other tools inside a
 * transaction group, either as a preview that is always rolled back or as a batch committed as one
 * unit. The creating methods first check their JSON arguments against the document and throw
 * before any transaction exists. They then call StartCapturingFailures, create elements and finish
 * with CommitOrExplain, returning an anonymous object for the caller to serialize. Connector
 * lookups for fittings and links share ResolveConnector and GetConnectorManager. The list methods
 * page by fetching one item past the limit to tell whether another page exists.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
namespace CybeLio.RevitMcpBridge;
internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Builds a polyline as one straight Duct or Pipe per pair of neighbouring points, with
    /// ductRoute choosing the argument name, type class and Create call. For example, 4 points give
    /// 3 segments, and their ids come back in point order. Segments share endpoints but are not
    /// joined by fittings here.
    /// </summary>
    private static object CreateMepRoute(
        Document document,
        JsonElement args,
        bool ductRoute)
    {
        var typeIdProperty = ductRoute ? "ductTypeId" : "pipeTypeId";
        var typeElementId = args.GetProperty(typeIdProperty).GetInt64();
        var typeElement = document.GetElement(new ElementId(typeElementId))
            ?? throw new InvalidOperationException(
                "The selected MEP type was not found.");
        // && binds tighter than ||, so this reads as (duct route and not a DuctType) or (pipe
        // route and not a PipeType). A null element has already thrown above.
        if (ductRoute && typeElement is not DuctType
            || !ductRoute && typeElement is not PipeType)
        {
            throw new InvalidOperationException(
                "The selected MEP type does not match the route kind.");
        }
        var systemTypeId = args.GetProperty(
            "systemTypeId").GetInt64();
        if (document.GetElement(
                new ElementId(systemTypeId)) is not MEPSystemType)
        {
            throw new InvalidOperationException(
                "systemTypeId must reference an MEP system type.");
        }
        var levelId = args.GetProperty("levelId").GetInt64();
        if (document.GetElement(new ElementId(levelId)) is not Level
            level)
        {
            throw new InvalidOperationException(
                "levelId must reference a Revit level.");
        }
        // 2 to 200 points gives 1 to 199 segments, which caps how many elements one call can
        // create.
        if (!args.TryGetProperty(
                "points", out var rawPoints)
            || rawPoints.ValueKind != JsonValueKind.Array
            || rawPoints.GetArrayLength() is < 2 or > 200)
        {
            throw new InvalidOperationException(
                "points must contain 2 to 200 3D route points.");
        }
        // Each point is read with an indexed label such as points[3], so a bad entry is tied to
        // its position in the array.
        var points = rawPoints.EnumerateArray()
            .Select((rawPoint, index) => ReadPointValue(
                rawPoint, $"points[{index}]"))
            .ToArray();
        // Zip with Skip(1) pairs each point with its successor: [a, b, c] gives (a, b) and (b, c).
        // Any pair closer than 0.0001 in Revit internal units (feet) would give a zero-length
        // segment and is rejected before the transaction opens.
        if (points.Zip(points.Skip(1), (first, second) =>
                first.DistanceTo(second))
            .Any(distance => distance < 0.0001))
        {
            throw new InvalidOperationException(
                "Route points cannot contain degenerate segments.");
        }

        // A started transaction that is disposed without a commit is rolled back, so a Create call
        // that throws midway also removes the segments already made.
        using var transaction = new Transaction(
            document,
            ductRoute
                ? "AI Forum MCP: create duct route"
                : "AI Forum MCP: create pipe route");
        // No other call in this method starts the transaction, so this must come before the first
        // Create call.
        StartCapturingFailures(transaction);
        var elementIds = new List<long>();
        // Runs points.Length - 1 times, and index + 1 is always a valid point.
        for (var index = 0; index < points.Length - 1; index++)
        {
            Element element = ductRoute
                ? Duct.Create(
                    document,
                    new ElementId(systemTypeId),
                    typeElement.Id,
                    level.Id,
                    points[index],
                    points[index + 1])
                : Pipe.Create(
                    document,
                    new ElementId(systemTypeId),
                    typeElement.Id,
                    level.Id,
                    points[index],
                    points[index + 1]);
            elementIds.Add(element.Id.Value);
        }
        // Commits only after every segment exists, so the route is created in full or not at all.
        CommitOrExplain(transaction);
        return new
        {
            kind = ductRoute ? "duct" : "pipe",
            typeElementId = typeElement.Id.Value,
            systemTypeId,
            levelId = level.Id.Value,
            pointCount = points.Length,
            routeElementCount = elementIds.Count,
            elementIds = elementIds.ToArray(),
            autoConnected = "not automatic; segments are returned for " +
                "explicit connection/fitting workflows"
        };
    }

    /// <summary>
    /// Lists pipe, duct, system, conduit and cable tray types, filtered by an optional kind. A
    /// missing kind or a JSON null kind lists all five classes together.
    /// </summary>
    private static object ListMepTypes(
        Document document,
        JsonElement args)
    {
        // Trimming and lowercasing let " Pipe " match "pipe". A non-string kind makes GetString
        // throw.
        var kind = args.TryGetProperty("kind", out var kindElement)
            ? kindElement.GetString()?.Trim().ToLowerInvariant()
            : null;
        if (kind is not null
            and not "pipe"
            and not "duct"
            and not "system"
            and not "conduit"
            and not "cabletray")
        {
            throw new InvalidOperationException(
                "kind must be pipe, duct, system, conduit or cabletray.");
        }
        // A limit outside the allowed range is clamped, not rejected. For example, 500 becomes 200
        // and 0 becomes 1. A missing or non-integer limit falls back to 50.
        var limit = args.TryGetProperty("maxTypes", out var limitElement)
            && limitElement.TryGetInt32(out var requestedLimit)
            ? Math.Clamp(requestedLimit, 1, 200)
            : 50;
        // Negative offsets become 0, and anything above 10000 becomes 10000.
        var offset = args.TryGetProperty("offset", out var offsetElement)
            && offsetElement.TryGetInt32(out var requestedOffset)
            ? Math.Clamp(requestedOffset, 0, 10000)
            : 0;
        // The collectors only filter when enumerated, so only the ones chosen by the switch below
        // do any work.
        IEnumerable<Element> pipeTypes = new FilteredElementCollector(document)
            .OfClass(typeof(PipeType))
            .Cast<Element>();
        IEnumerable<Element> ductTypes = new FilteredElementCollector(document)
            .OfClass(typeof(DuctType))
            .Cast<Element>();
        IEnumerable<Element> systemTypes = new FilteredElementCollector(document)
            .OfClass(typeof(MEPSystemType))
            .Cast<Element>();
        IEnumerable<Element> conduitTypes = new FilteredElementCollector(document)
            .OfClass(typeof(ConduitType))
            .Cast<Element>();
        IEnumerable<Element> cableTrayTypes = new FilteredElementCollector(document)
            .OfClass(typeof(CableTrayType))
            .Cast<Element>();
        // Sorting by runtime class name and then type name, both case-insensitive, keeps the order
        // the same between calls, so offset paging stays consistent while the model is unchanged.
        // Taking limit + 1 detects a further page: with limit 50 and 51 matches, truncated is true
        // and nextOffset is offset + 50.
        var matches = (kind switch
            {
                "pipe" => pipeTypes,
                "duct" => ductTypes,
                "system" => systemTypes,
                "conduit" => conduitTypes,
                "cabletray" => cableTrayTypes,
                _ => pipeTypes.Concat(ductTypes)
                    .Concat(systemTypes)
                    .Concat(conduitTypes)
                    .Concat(cableTrayTypes)
            })
            .OrderBy(type => type.GetType().Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        // The kind label is tested in this order. Anything that is not a pipe, duct, conduit or
        // cable tray type came from the MEPSystemType collector and is labelled "system".
        var page = matches.Take(limit).Select(type => new
        {
            elementId = type.Id.Value,
            name = type.Name,
            kind = type is PipeType
                ? "pipe"
                : type is DuctType
                    ? "duct"
                    : type is ConduitType
                        ? "conduit"
                        : type is CableTrayType
                            ? "cabletray"
                            : "system",
            className = type.GetType().Name
        }).ToArray();
        // nextOffset is null on the last page. Otherwise the client passes it back as offset to
        // continue.
        return new
        {
            types = page,
            offset,
            nextOffset = matches.Length > limit ? offset + limit : (int?)null,
            truncated = matches.Length > limit,
            kind
        };
    }

    /// <summary>
    /// Pages through the connectors of one MEP curve or MEP family instance, using the same limit
    /// and offset clamping as ListMepTypes.
    /// </summary>
    private static object ListMepConnectors(
        Document document,
        JsonElement args)
    {
        var elementId = args.GetProperty("elementId").GetInt64();
        var element = document.GetElement(new ElementId(elementId))
            ?? throw new InvalidOperationException(
                "elementId must reference an existing Revit element.");
        // Throws for elements without connectors, before any paging is done.
        var manager = GetConnectorManager(element);
        var limit = args.TryGetProperty("maxConnectors", out var limitElement)
            && limitElement.TryGetInt32(out var requestedLimit)
            ? Math.Clamp(requestedLimit, 1, 200)
            : 50;
        var offset = args.TryGetProperty("offset", out var offsetElement)
            && offsetElement.TryGetInt32(out var requestedOffset)
            ? Math.Clamp(requestedOffset, 0, 10000)
            : 0;
        // Ordering by connector Id gives a stable order for offset paging. These Ids are the
        // connectorId values that ResolveConnector later matches.
        var connectors = manager.Connectors.Cast<Connector>()
            .OrderBy(connector => connector.Id)
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        var page = connectors.Take(limit).Select(connector => new
        {
            id = connector.Id,
            origin = new[] { connector.Origin.X, connector.Origin.Y, connector.Origin.Z },
            domain = connector.Domain.ToString(),
            connectorType = connector.ConnectorType.ToString(),
            isConnected = connector.IsConnected
        }).ToArray();
        return new
        {
            elementId,
            connectors = page,
            offset,
            nextOffset = connectors.Length > limit ? offset + limit : (int?)null,
            truncated = connectors.Length > limit
        };
    }

    /// <summary>
    /// Creates an elbow, union, transition or tee fitting joining the given connectors. A tee takes
    /// 3 connector references and the other kinds take 2. Connectors are passed to the Revit
    /// creation call in array order.
    /// </summary>
    private static object CreateMepFitting(
        Document document,
        JsonElement args)
    {
        // A missing kind makes GetProperty throw. A null kind gives null, which fails the check
        // below.
        var kind = args.GetProperty("kind").GetString()?.Trim().ToLowerInvariant();
        if (kind is not "elbow" and not "union" and not "transition"
            and not "tee")
        {
            throw new InvalidOperationException(
                "kind must be elbow, union, transition or tee.");
        }
        if (!args.TryGetProperty(
                "connectors", out var rawConnectors)
            || rawConnectors.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException(
                "connectors must contain connector references.");
        }
        // A wrong count is rejected before any element lookup. For example, a tee with 2
        // references fails here.
        var expectedCount = kind == "tee" ? 3 : 2;
        if (rawConnectors.GetArrayLength() != expectedCount)
        {
            throw new InvalidOperationException(
                $"{kind} requires exactly {expectedCount} connector references.");
        }
        var references = rawConnectors.EnumerateArray()
            .Select((rawReference, index) =>
            {
                if (rawReference.ValueKind != JsonValueKind.Object
                    || !rawReference.TryGetProperty(
                        "elementId", out var element)
                    || !rawReference.TryGetProperty(
                        "connectorId", out var connector))
                {
                    throw new InvalidOperationException(
                        $"connectors[{index}] must contain elementId and connectorId.");
                }
                // GetInt64 and GetInt32 throw when the values are not numbers that fit.
                return (elementId: element.GetInt64(),
                    connectorId: connector.GetInt32());
            })
            .ToArray();
        // Every reference is resolved before the transaction opens, so a missing element or
        // connector fails without touching the model.
        var connectors = references.Select(reference =>
            ResolveConnector(
                document, reference.elementId, reference.connectorId))
            .ToArray();
        if (connectors.Any(connector => connector.IsConnected))
        {
            throw new InvalidOperationException(
                "All selected connectors must be unconnected before fitting creation.");
        }
        // Exactly one distinct domain means all connectors are, for example, all duct or all
        // piping. Mixed domains stop here instead of inside Revit.
        if (connectors.Select(connector => connector.Domain).Distinct().Count() != 1)
        {
            throw new InvalidOperationException(
                "Selected connectors must share one MEP domain.");
        }
        using var transaction = new Transaction(
            document, "AI Forum MCP: create " + kind + " fitting");
        StartCapturingFailures(transaction);
        var fitting = kind switch
        {
            "elbow" => document.Create.NewElbowFitting(
                connectors[0], connectors[1]),
            "union" => document.Create.NewUnionFitting(
                connectors[0], connectors[1]),
            "transition" => document.Create.NewTransitionFitting(
                connectors[0], connectors[1]),
            "tee" => document.Create.NewTeeFitting(
                connectors[0], connectors[1], connectors[2]),
            _ => throw new InvalidOperationException("Unsupported fitting kind.")
        };
        // Throwing here leaves the transaction uncommitted, and disposal rolls it back.
        if (fitting is null)
        {
            throw new InvalidOperationException(
                "Revit could not create the requested MEP fitting for these connectors.");
        }
        CommitOrExplain(transaction);
        return new
        {
            fittingElementId = fitting.Id.Value,
            kind,
            connectorReferences = references.Select(reference => new
            {
                elementId = reference.elementId,
                connectorId = reference.connectorId
            }).ToArray()
        };
    }

    /// <summary>
    /// Links two open connectors directly with ConnectTo, without asking for a specific fitting
    /// kind.
    /// </summary>
    private static object ConnectMepConnectors(
        Document document,
        JsonElement args)
    {
        if (!args.TryGetProperty("first", out var firstReference)
            || !args.TryGetProperty("second", out var secondReference))
        {
            throw new InvalidOperationException(
                "first and second must contain elementId and connectorId.");
        }
        var first = ReadConnectorReference(firstReference, "first");
        var second = ReadConnectorReference(secondReference, "second");
        // Only the exact same element and connector pair is rejected. Two different connectors on
        // one element are allowed.
        if (first.elementId == second.elementId
            && first.connectorId == second.connectorId)
        {
            throw new InvalidOperationException(
                "first and second must reference different connectors.");
        }
        var firstConnector = ResolveConnector(
            document, first.elementId, first.connectorId);
        var secondConnector = ResolveConnector(
            document, second.elementId, second.connectorId);
        // Both connectors are checked so ConnectTo is only ever given two open ends.
        if (firstConnector.IsConnected || secondConnector.IsConnected)
        {
            throw new InvalidOperationException(
                "Both selected connectors must be unconnected.");
        }
        if (firstConnector.Domain != secondConnector.Domain)
        {
            throw new InvalidOperationException(
                "Selected connectors must share one MEP domain.");
        }
        using var transaction = new Transaction(
            document, "AI Forum MCP: connect MEP connectors");
        StartCapturingFailures(transaction);
        // Both connectors have already passed the open-end and domain checks, and the link is kept
        // only if CommitOrExplain commits.
        firstConnector.ConnectTo(secondConnector);
        CommitOrExplain(transaction);
        return new
        {
            connected = true,
            first = new { elementId = first.elementId, connectorId = first.connectorId },
            second = new { elementId = second.elementId, connectorId = second.connectorId },
            domain = firstConnector.Domain.ToString(),
            fittingNote = "Revit native ConnectTo may create a compatible fitting when required"
        };
    }

    /// <summary>
    /// Returns the connector set holder for an element. MEPCurve covers duct, pipe, conduit and
    /// cable tray curves. Family instances need an MEPModel with a connector manager. Everything
    /// else throws.
    /// </summary>
    private static ConnectorManager GetConnectorManager(Element element)
    {
        if (element is MEPCurve curve)
        {
            return curve.ConnectorManager;
        }
        if (element is FamilyInstance familyInstance
            && familyInstance.MEPModel?.ConnectorManager is ConnectorManager manager)
        {
            return manager;
        }
        throw new InvalidOperationException(
            "elementId must reference an MEP curve or an MEP family instance.");
    }

    /// <summary>
    /// Finds one connector on one element by its Id with a linear scan. It throws on a negative id,
    /// a missing element, a non-MEP element or an absent connector id.
    /// </summary>
    private static Connector ResolveConnector(
        Document document,
        long elementId,
        int connectorId)
    {
        if (connectorId < 0)
        {
            throw new InvalidOperationException("connectorId must be non-negative.");
        }
        var element = document.GetElement(new ElementId(elementId))
            ?? throw new InvalidOperationException(
                $"Element {elementId} was not found.");
        var connector = GetConnectorManager(element).Connectors.Cast<Connector>()
            .FirstOrDefault(candidate => candidate.Id == connectorId);
        return connector ?? throw new InvalidOperationException(
            $"Connector {connectorId} was not found on element {elementId}.");
    }

    /// <summary>
    /// Creates one straight conduit between start and end on the given level. It takes the same
    /// transaction steps as the route methods.
    /// </summary>
    private static object CreateConduit(Document document, JsonElement args)
    {
        var conduitTypeId = args.GetProperty("conduitTypeId").GetInt64();
        // The "as" cast followed by ?? gives the same error for a missing element and for an
        // element of another class.
        var conduitType = document.GetElement(new ElementId(conduitTypeId))
            as ConduitType
            ?? throw new InvalidOperationException(
                "conduitTypeId must reference a loaded conduit type.");
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId))
            as Level
            ?? throw new InvalidOperationException(
                "levelId must reference a Revit level.");
        var start = ReadPoint(args, "start");
        var end = ReadPoint(args, "end");
        // Uses the same 0.0001 internal-unit threshold as the route segments.
        if (start.DistanceTo(end) < 0.0001)
        {
            throw new InvalidOperationException(
                "start and end must define a non-degenerate conduit.");
        }
        using var transaction = new Transaction(
            document, "AI Forum MCP: create conduit");
        StartCapturingFailures(transaction);
        // Conduit.Create takes the level last, after the points, unlike Duct.Create and
        // Pipe.Create above.
        var conduit = Conduit.Create(
            document, conduitType.Id, start, end, level.Id);
        if (conduit is null)
        {
            throw new InvalidOperationException(
                "Revit could not create the conduit.");
        }
        CommitOrExplain(transaction);
        return new
        {
            elementId = conduit.Id.Value,
            typeElementId = conduitType.Id.Value,
            levelId = level.Id.Value,
            start = new[] { start.X, start.Y, start.Z },
            end = new[] { end.X, end.Y, end.Z }
        };
    }

    /// <summary>
    /// Creates one straight cable tray, with the same checks and transaction steps as
    /// CreateConduit.
    /// </summary>
    private static object CreateCableTray(Document document, JsonElement args)
    {
        var typeId = args.GetProperty("cableTrayTypeId").GetInt64();
        if (document.GetElement(new ElementId(typeId))
            is not CableTrayType typeElement)
        {
            throw new InvalidOperationException(
                "cableTrayTypeId must reference a loaded cable tray type.");
        }
        var levelId = args.GetProperty("levelId").GetInt64();
        if (document.GetElement(
                new ElementId(levelId)) is not Level level)
        {
            throw new InvalidOperationException(
                "levelId must reference a Revit level.");
        }
        var start = ReadPoint(args, "start");
        var end = ReadPoint(args, "end");
        if (start.DistanceTo(end) < 0.0001)
        {
            throw new InvalidOperationException(
                "start and end must define a non-degenerate cable tray.");
        }
        using var transaction = new Transaction(
            document,
            "AI Forum MCP: create cable tray");
        StartCapturingFailures(transaction);
        // The argument order matches Conduit.Create: type, start, end, then level.
        var element = CableTray.Create(
            document, typeElement.Id, start, end, level.Id);
        if (element is null)
        {
            throw new InvalidOperationException(
                "Revit could not create the cable tray.");
        }
        CommitOrExplain(transaction);
        return new
        {
            elementId = element.Id.Value,
            typeElementId = typeElement.Id.Value,
            levelId = level.Id.Value,
            start = new[] { start.X, start.Y, start.Z },
            end = new[] { end.X, end.Y, end.Z }
        };
    }

    /// <summary>
    /// Thin entry point that passes false to CreateElectricalRoute. CreateCableTrayRoute passes
    /// true.
    /// </summary>
    private static object CreateConduitRoute(
        Document document,
        JsonElement args)
    {
        return CreateElectricalRoute(
            document, args, false);
    }

    /// <summary>
    /// Same as CreateConduitRoute except for the true flag.
    /// </summary>
    private static object CreateCableTrayRoute(
        Document document,
        JsonElement args)
    {
        return CreateElectricalRoute(
            document, args, true);
    }

    /// <summary>
    /// Runs one mutation tool through CallTool, then undoes its effect and returns its result
    /// marked as not committed.
    /// </summary>
    private static object PreviewMutation(
        UIApplication uiApplication,
        Document document,
        JsonElement args)
    {
        var tool = args.GetProperty("tool").GetString()
            ?? throw new InvalidOperationException("tool is required.");
        // Refusing revit_preview_mutation itself stops previews from nesting. Tools that
        // IsReadOnlyTool or HasExternalSideEffect flag are refused as well.
        if (tool == "revit_preview_mutation" || IsReadOnlyTool(tool)
            || HasExternalSideEffect(tool))
        {
            throw new InvalidOperationException(
                "revit_preview_mutation requires an allowlisted reversible mutation tool.");
        }
        // A missing arguments property becomes an empty JSON object, so the nested tool still gets
        // an object.
        var nested = args.TryGetProperty("arguments", out var nestedElement)
            ? nestedElement
            : JsonSerializer.SerializeToElement(new { });
        // Both tools change the model in a group that is always rolled back, never committed. So
        // the nested tool's own transactions commit inside the group and their results can be
        // read, yet undo leaves no trace.
        // Rolling back still bumps Revit's change counter; it is put back afterwards, as after a
        // plan dry run, so a preview leaves the model revision where it was.
        var beforeChangeCount = ChangeCount(document);
        using var preview = new TransactionGroup(
            document, "AI Forum MCP: preview mutation");
        preview.Start();
        try
        {
            // The result is captured before the rollback, so any element ids it holds name
            // elements that no longer exist after this call.
            var result = CallTool(uiApplication, document, tool, nested);
            preview.RollBack();
            return new { previewedTool = tool, rolledBack = true, committed = false, result };
        }
        catch
        {
            // RollBack is only valid on a group that is still started, so it is guarded here.
            if (preview.HasStarted())
            {
                preview.RollBack();
            }
            throw;
        }
        finally
        {
            // Runs on both the success and the failure path, so a failed preview also leaves the
            // revision count unchanged.
            RestoreChangeCount(document, beforeChangeCount);
        }
    }

    /// <summary>
    /// Runs 1 to 50 mutation tool calls in order inside one transaction group. They are kept
    /// together as one undo step or all undone together.
    /// </summary>
    private static object BatchMutation(
        UIApplication uiApplication,
        Document document,
        JsonElement args)
    {
        if (!args.TryGetProperty("operations", out var operationsElement)
            || operationsElement.ValueKind != JsonValueKind.Array
            || operationsElement.GetArrayLength() is < 1
                or > 50)
        {
            throw new InvalidOperationException(
                "operations must contain 1 to 50 mutation steps.");
        }
        // Reads every operation up front. Each step is still checked only when its turn comes, so
        // a bad third step fails after steps one and two have run, and the rollback below removes
        // their changes.
        var operations = operationsElement.EnumerateArray().ToArray();
        using var batch = new TransactionGroup(
            document, "AI Forum MCP: batch mutation");
        batch.Start();
        var results = new List<object>();
        try
        {
            foreach (var operation in operations)
            {
                if (operation.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException(
                        "Each operation must be an object.");
                }
                var tool = operation.GetProperty("tool").GetString()
                    ?? throw new InvalidOperationException(
                        "Each operation requires a tool.");
                // Nested batches and previews are refused, along with any tool that IsReadOnlyTool
                // or HasExternalSideEffect flags, so each step is one plain mutation.
                if (tool is "revit_batch_mutation" or "revit_preview_mutation"
                    || IsReadOnlyTool(tool) || HasExternalSideEffect(tool))
                {
                    throw new InvalidOperationException(
                        "Batch operation '" + tool + "' is not an " +
                        "allowlisted reversible mutation tool.");
                }
                var arguments = operation.TryGetProperty(
                    "arguments", out var argumentsElement)
                    ? argumentsElement
                    : JsonSerializer.SerializeToElement(new { });
                // Only an explicit true is refused. A dryRun of false or no dryRun at all runs
                // normally inside the batch.
                if (arguments.TryGetProperty("dryRun", out var dryRun)
                    && dryRun.ValueKind == JsonValueKind.True)
                {
                    throw new InvalidOperationException(
                        "Do not set dryRun inside a committed batch; use revit_preview_mutation first.");
                }
                // Results are kept in operation order, each paired with its tool name.
                results.Add(new
                {
                    tool,
                    result = CallTool(uiApplication, document, tool, arguments)
                });
            }
            // Assimilate merges every inner committed transaction into one entry in the undo
            // history.
            batch.Assimilate();
            return new { committed = true, operationCount = results.Count, results };
        }
        catch
        {
            // Rolling back the group also undoes steps that already committed inside it, so a
            // failure leaves the model as it was before the batch.
            if (batch.HasStarted())
            {
                batch.RollBack();
            }
            throw;
        }
    }
}
