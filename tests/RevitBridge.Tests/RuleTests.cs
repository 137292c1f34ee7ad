/*
 * Checks three bridge rules. It covers how a Revit version string maps to a port and how an
 * environment override is checked, how a per-version token file is created, reused and
 * regenerated, and that a committed model change advances the reported model revision. Each test
 * that sets an environment variable restores it, so later tests see the original process state.
 */
using Autodesk.Revit.DB;
using CybeLio.RevitMcpBridge;

namespace RevitBridge.Tests;

public class RuleTests
{
    [Fact]
    public void PortForVersionMapsYearsAndHonoursAValidOverride()
    {
        // Known years map to fixed ports, while an unmapped year such as 2024 or a non-numeric
        // string like beta falls back to 18190.
        Assert.Equal(18182, BridgeRuntime.PortForVersion("2025"));
        Assert.Equal(18184, BridgeRuntime.PortForVersion("2027"));
        Assert.Equal(18190, BridgeRuntime.PortForVersion("2024"));
        Assert.Equal(18190, BridgeRuntime.PortForVersion("beta"));
        // The override variable is process-wide, so the finally block clears it even when an
        // assertion fails, keeping other tests on the default mapping.
        try
        {
            Environment.SetEnvironmentVariable("AI_FORUM_REVIT_MCP_PORT_2026", "20001");
            Assert.Equal(20001, BridgeRuntime.PortForVersion("2026"));
            // A too-low port, a too-high one and a non-number must each throw rather than fall
            // back to the default port.
            foreach (var invalid in new[] { "80", "70000", "port" })
            {
                Environment.SetEnvironmentVariable("AI_FORUM_REVIT_MCP_PORT_2026", invalid);
                Assert.Throws<InvalidOperationException>(() => BridgeRuntime.PortForVersion("2026"));
            }
        }
        finally { Environment.SetEnvironmentVariable("AI_FORUM_REVIT_MCP_PORT_2026", null); }
    }

    [Fact]
    public void TokenStoreKeepsATokenAndReplacesAShortOne()
    {
        // Redirecting the data home to a fresh temp folder keeps the test from reading or
        // overwriting a token in the user's real profile.
        var home = Directory.CreateTempSubdirectory("revit-token-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            // The token file is expected under the data home, with a name built from the version
            // string.
            var path = Path.Combine(home, "CybeLio", "revit-mcp-token-2031.txt");
            var token = TokenStore.LoadOrCreate("2031");
            Assert.Equal(44, token.Length);
            Assert.Equal(token, File.ReadAllText(path));
            // A second load must return the stored token unchanged rather than mint a new one.
            Assert.Equal(token, TokenStore.LoadOrCreate("2031"));
            // A 5-character value is too short to be kept, so the next load must generate a fresh
            // token and persist it.
            File.WriteAllText(path, "short");
            var replaced = TokenStore.LoadOrCreate("2031");
            Assert.NotEqual(token, replaced);
            Assert.Equal(replaced, File.ReadAllText(path));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }

    [Fact]
    public void ModelRevisionCountsCommittedChanges()
    {
        using var project = new RevitProject();
        var before = project.Call("revit_session_get_status").GetProperty("modelRevision");
        // Change commits one edit creating a level at elevation 30, so the local change counter
        // must rise by exactly one and the revision id must differ.
        project.Change(document => Level.Create(document, 30));
        var after = project.Call("revit_session_get_status").GetProperty("modelRevision");
        Assert.Equal(before.GetProperty("LocalChanges").GetInt32() + 1, after.GetProperty("LocalChanges").GetInt32());
        Assert.NotEqual(before.GetProperty("Id").GetString(), after.GetProperty("Id").GetString());
    }
}
