namespace Selbedex.Player.Setup.Engine;

/// <summary>The setup program's own build.</summary>
public static class SetupBuild
{
    /// <summary>The assembly version, e.g. "1.0.0".</summary>
    public static string Version { get; } = typeof(SetupBuild).Assembly.GetName().Version?.ToString(3) ?? "?";
}
