namespace AutoCadMcp.Core.Tests;
public class SaveAsCommandTests { [Fact] public void Build() => Assert.NotNull(SaveAsCommand.Build("a.dwg")); }
