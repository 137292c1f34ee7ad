/*
 * Builds newline-separated SAVEAS command input with a fixed 2018 answer and the quoted path.
 */
namespace AutoCadMcp.Core;

public static class SaveAsCommand
{
    public static string Build(string path) => $"_.SAVEAS\n2018\n\"{path}\"\n";
}
