namespace Selbedex.Player.Setup.Engine;

/// <summary>The "SELBEDEX Time Resync" scheduled task.</summary>
public sealed record KioskTimeTask : KioskAction;
