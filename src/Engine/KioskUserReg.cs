using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>Registry values written under every loaded user hive; each Key is relative to the hive's root.</summary>
public sealed record KioskUserReg(IReadOnlyList<KioskReg> Values) : KioskAction;
