/*
 * Maps a supported release year (2025–2027) to the bridge's port and token file path, and each
 * method checks the year through DefaultPort, which throws for any other year.
 */
namespace AutoCadMcp.Core;

public static class BridgeSettings
{
    public static int DefaultPort(int year) => year switch
    {
        2025 => 18192,
        2026 => 18193,
        2027 => 18194,
        _ => throw new ArgumentOutOfRangeException(nameof(year), "Supported years: 2025, 2026, 2027.")
    };

    public static int ResolvePort(int year, string? overrideValue)
    {
        var defaultPort = DefaultPort(year);
        // A blank override keeps the default; anything else must parse into 1024–65535, so "80"
        // throws instead of falling back.
        if (string.IsNullOrWhiteSpace(overrideValue)) return defaultPort;
        if (!int.TryParse(overrideValue, out var port) || port is < 1024 or > 65535)
            throw new ArgumentException("Port must be an integer between 1024 and 65535.", nameof(overrideValue));
        return port;
    }

    public static string TokenPath(int year, string localAppData)
    {
        // The result is discarded; the call is made only to reject unsupported years.
        DefaultPort(year);
        if (string.IsNullOrWhiteSpace(localAppData))
            throw new ArgumentException("LOCALAPPDATA is required.", nameof(localAppData));
        return Path.Combine(localAppData, "CybeLio", $"autocad-mcp-token-{year}.txt");
    }
}
