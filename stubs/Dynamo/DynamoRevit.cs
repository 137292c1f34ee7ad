// Stand-in for Dynamo for Revit (DynamoRevitDS.dll), the program Revit loads to run Dynamo graphs:
// the command data and the command the bridge reaches by reflection. It reads the graph file named
// in the journal data and reports running it (nodes in order) on the console; it changes no model.
using System.Text.Json;
using Autodesk.Revit.UI;

namespace Dynamo.Applications
{
    public class DynamoRevitCommandData
    {
        public UIApplication Application { get; set; }
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
    }

    public class DynamoRevit
    {
        /// <summary>Opens the graph at dynPath; runs it unless dynForceManualRun is true. A missing or unreadable
        /// graph fails.</summary>
        public Result ExecuteCommand(DynamoRevitCommandData commandData)
        {
            if (commandData?.Application == null || !commandData.JournalData.TryGetValue("dynPath", out var path) || !File.Exists(path))
                return Result.Failed;
            JsonElement nodes;
            try
            {
                using var graph = JsonDocument.Parse(File.ReadAllText(path));
                if (!graph.RootElement.TryGetProperty("Nodes", out nodes) || nodes.ValueKind != JsonValueKind.Array) return Result.Failed;
                nodes = nodes.Clone();
            }
            catch (JsonException) { return Result.Failed; }
            var manual = commandData.JournalData.TryGetValue("dynForceManualRun", out var force) && force == "true";
            Console.WriteLine($"Dynamo: opened {Path.GetFileName(path)} ({nodes.GetArrayLength()} nodes) in {commandData.Application.ActiveUIDocument?.Document?.Title}");
            if (manual)
            {
                Console.WriteLine("Dynamo: manual run mode, graph not executed.");
                return Result.Cancelled;
            }
            foreach (var node in nodes.EnumerateArray())
                Console.WriteLine($"Dynamo: ran node {(node.TryGetProperty("NodeType", out var type) ? type.GetString() : "?")} {(node.TryGetProperty("Id", out var id) ? id.ToString() : string.Empty)}");
            return Result.Succeeded;
        }
    }
}
