/*
 * Derives every install path from three base folders: binaries under Program Files, data and
 * per-version app folders under ProgramData, and the shortcut on the shared desktop. ForWindows
 * takes the machine-wide special folders, while ForSandbox nests all three under one root. Each
 * property is recomputed with Path.Combine on every read and never touches the disk.
 */
using System;
using System.IO;

namespace Selbedex.Player.Setup.Engine;

/// <summary>Where the product lives. The constructor takes the three base folders so the whole tree can also be
/// placed under a test root.</summary>
public sealed class InstallLayout(string programFiles, string programData, string publicDesktop)
{
    /// <summary>
    /// Machine-wide folders (CommonApplicationData, CommonDesktopDirectory) are used, not per-user
    /// ones.
    /// </summary>
    public static InstallLayout ForWindows() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));

    /// <summary>Test root: Program Files, ProgramData and Desktop all under <paramref name="root" />.</summary>
    public static InstallLayout ForSandbox(string root) => new(
        Path.Combine(root, "Program Files"), Path.Combine(root, "ProgramData"), Path.Combine(root, "Desktop"));

    public string ProgramFiles { get; } = programFiles;
    public string ProgramData { get; } = programData;
    public string PublicDesktop { get; } = publicDesktop;

    // ---- product - %ProgramFiles%\SELBEDEX\Player
    public string VendorDir => Path.Combine(ProgramFiles, "SELBEDEX");
    public string ProductDir => Path.Combine(VendorDir, "Player");
    public string GuardDir => Path.Combine(ProductDir, "guard");
    public string GuardExe => Path.Combine(GuardDir, Product.GuardExeName);
    /// <summary>
    /// The uninstaller is the setup executable, kept inside the product folder.
    /// </summary>
    public string UninstallerExe => Path.Combine(ProductDir, Product.SetupExeName);

    // ---- data - %ProgramData%\SELBEDEX\Player
    public string DataVendorDir => Path.Combine(ProgramData, "SELBEDEX");
    public string DataRoot => Path.Combine(DataVendorDir, "Player");
    public string AppRoot => Path.Combine(DataRoot, "app");
    /// <summary>
    /// Holds the active version code as text; InstalledProduct parses it as a positive integer.
    /// </summary>
    public string CurrentPointer => Path.Combine(AppRoot, "current.txt");
    public string SettingsPath => Path.Combine(DataRoot, "settings.json");
    public string BadVersionsPath => Path.Combine(DataRoot, "updates", "bad-versions.txt");
    public string PlayerLogs => Path.Combine(DataRoot, "logs");
    /// <summary>
    /// Setup data sits beside the Player data folder under the vendor folder, not inside it.
    /// </summary>
    public string SetupDir => Path.Combine(DataVendorDir, "Setup");
    public string SetupLog => Path.Combine(SetupDir, "setup.log");
    public string StagingDir => Path.Combine(SetupDir, "staging");

    public string ShortcutPath => Path.Combine(PublicDesktop, Product.ShortcutName);

    /// <summary>
    /// Invariant formatting keeps plain digits, so code 42 maps to app\42.
    /// </summary>
    public string VersionDir(int code) => Path.Combine(AppRoot, code.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
