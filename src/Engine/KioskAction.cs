using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>One recorded kiosk change.</summary>
public abstract record KioskAction;
