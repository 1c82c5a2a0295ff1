using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>A step starting, with its title.</summary>
public sealed record KioskSection(string Title) : KioskAction;
