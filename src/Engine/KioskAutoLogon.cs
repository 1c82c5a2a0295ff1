namespace Selbedex.Player.Setup.Engine;

/// <summary>Windows signs in as this local user on its own after boot.</summary>
public sealed record KioskAutoLogon(string User) : KioskAction;
