/*
 * Holds one build-wide string constant, the expected Revit year "2027".
 */
namespace CybeLio.RevitMcpBridge;

internal static class BuildMetadata
{
    public const string ExpectedRevitYear = "2027";
}
