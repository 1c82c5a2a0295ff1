namespace Selbedex.Player.Setup.Engine;

/// <summary>A program run with its arguments.</summary>
public sealed record KioskCommand(string Exe, IReadOnlyList<string> Args) : KioskAction;
