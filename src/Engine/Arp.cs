using System.Globalization;
using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>The values of the product's entry in Apps &amp; features (Product.ArpKey).</summary>
public static class Arp
{
    public static IEnumerable<(string Name, object Value, RegKind Kind)> Values(
        InstallLayout layout, VersionInfo version, long sizeBytes, DateTime installed)
    {
        var uninstall = "\"" + layout.UninstallerExe + "\" --uninstall";
        yield return ("DisplayName", Product.Name, RegKind.String);
        yield return ("DisplayVersion", version.Name, RegKind.String);
        yield return ("SelbedexVersionCode", version.Code, RegKind.DWord);
        yield return ("Publisher", Product.Publisher, RegKind.String);
        yield return ("DisplayIcon", layout.UninstallerExe, RegKind.String);
        yield return ("InstallLocation", layout.ProductDir, RegKind.String);
        yield return ("UninstallString", uninstall, RegKind.String);
        yield return ("QuietUninstallString", uninstall + " --silent", RegKind.String);
        yield return ("EstimatedSize", (int)(sizeBytes / 1024), RegKind.DWord);
        yield return ("InstallDate", installed.ToString("yyyyMMdd", CultureInfo.InvariantCulture), RegKind.String);
        yield return ("NoModify", 1, RegKind.DWord);
        yield return ("NoRepair", 1, RegKind.DWord);
    }
}
