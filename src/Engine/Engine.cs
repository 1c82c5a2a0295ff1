/*
 * Holds the setup engine's shared constants: numeric process exit codes, the product's fixed names
 * for scheduled tasks, processes, executables, shortcut and uninstall registry key, plus enums
 * naming setup modes and steps.
 */
using System.Text.Json.Serialization;
using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

public static class ExitCode
{
    /// <summary>
    /// Zero means success; every other code is a distinct nonzero reason.
    /// </summary>
    public const int Ok = 0;
    public const int Failed = 1;
    public const int BadArguments = 2;
    public const int NotAdministrator = 3;
    public const int PayloadMissing = 4;
}

public static class Product
{
    public const string Name = "SELBEDEX Player";
    public const string Publisher = "CYROTRA";

    public const string DefaultServerUrl = "https://device.player-server.example/";

    public const string GuardTaskName = "SELBEDEX Player Guard";
    public const string TimeTaskName = "SELBEDEX Time Resync";

    /// <summary>
    /// Process names omit the .exe suffix that the matching file names below carry.
    /// </summary>
    public const string GuardProcess = "Selbedex.Player.Guard";
    public const string PlayerProcess = "Selbedex.Player";

    public const string GuardExeName = "Selbedex.Player.Guard.exe";
    public const string PlayerExeName = "Selbedex.Player.exe";
    public const string SetupExeName = "SELBEDEX-Player-Setup.exe";

    public const string ShortcutName = "Настройки SELBEDEX.lnk";

    /// <summary>Builtin\Users, well-known and locale-independent.</summary>
    public const string UsersSid = "S-1-5-32-545";

    /// <summary>
    /// HKLM abbreviates HKEY_LOCAL_MACHINE; entries under this Uninstall key are what Windows lists
    /// as installed programs.
    /// </summary>
    public const string ArpKey =
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SELBEDEX Player";

    // The MSI's WiX <UpgradeCode>.
    public const string MsiUpgradeCode = "4448613e-6e26-46da-9c7e-3b746ae977a5";
}

public enum SetupMode { Install, Upgrade, Repair, Downgrade }

/// <summary>
/// Members take implicit values 0 through 6 in declared order, so reordering them changes their
/// numbers.
/// </summary>
public enum SetupStep
{
    Stop,
    Copy,
    Autostart,
    Computer,
    Launch,
    Unregister,
    RemoveFiles
}
