/*
 * Reports whether the product is installed and which version it runs. Presence comes from any of
 * three signals: the MSI check, the DisplayVersion value, or the guard executable. The version
 * then falls through current.txt, the registry version code, and finally the highest version
 * folder holding the player executable; if all fail, the product is still present with a null
 * code.
 */
using System;
using System.IO;
using System.Linq;
using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>What is already on the machine, read from the uninstall registration, the guard executable and
/// <i>current.txt</i>: the registration knows "installed", the pointer knows "which version".</summary>
public sealed record InstalledProduct(bool Present, int? Code, string? Name, bool FromMsi)
{
    public static readonly InstalledProduct None = new(false, null, null, false);

    public static InstalledProduct Detect(InstallLayout layout, ISystem sys)
    {
        var msi = MsiDetect.IsInstalled(sys);
        var version = sys.GetRegistryValue(Product.ArpKey, "DisplayVersion") as string;
        // A value of any other type yields null.
        var code = sys.GetRegistryValue(Product.ArpKey, "SelbedexVersionCode") as int?;
        if (!msi && version == null && !File.Exists(layout.GuardExe)) return None;

        VersionInfo? have = null;
        try
        {
            // NumberStyles.None rejects signs and inner spaces, so "12" passes while "+5" or "-3"
            // fail, and c > 0 drops zero.
            if (File.Exists(layout.CurrentPointer) && int.TryParse(File.ReadAllText(layout.CurrentPointer).Trim(),
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var c) && c > 0)
                have = VersionInfo.ReadDir(layout.VersionDir(c)) ?? new VersionInfo(c, c.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        if (have == null && code is > 0)
            have = new(code.Value, version ?? code.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (have == null && Directory.Exists(layout.AppRoot))
            have = Directory.GetDirectories(layout.AppRoot).Select(VersionInfo.ReadDir).OfType<VersionInfo>()
                .Where(x => File.Exists(Path.Combine(layout.VersionDir(x.Code), Product.PlayerExeName))).OrderByDescending(x => x.Code).FirstOrDefault();

        // FromMsi is reported whichever source supplied the version.
        return new(true, have?.Code, have?.Name, msi);
    }
}
