using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>One registry value written by the kiosk setup.</summary>
public sealed record KioskReg(string Key, string Name, object? Value, RegKind Kind = RegKind.DWord) : KioskAction;
