using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>Finds a Windows Installer (MSI) install of the player by its upgrade code.</summary>
public static class MsiDetect
{
    public static bool IsInstalled(ISystem sys)
        => sys.RegistryKeyExists(@"HKLM\SOFTWARE\Classes\Installer\UpgradeCodes\" + Packed(Product.MsiUpgradeCode));

    /// <summary>
    /// Windows Installer's packed GUID: the first three groups reversed, then each byte of the
    /// rest with its two hex digits swapped; upper case, no dashes.
    /// </summary>
    private static string Packed(string guid)
    {
        var hex = Guid.Parse(guid).ToString("N").ToUpperInvariant();
        var packed = new string(hex[..8].Reverse().ToArray()) + new string(hex[8..12].Reverse().ToArray())
                     + new string(hex[12..16].Reverse().ToArray());
        for (var i = 16; i < 32; i += 2)
            packed += $"{hex[i + 1]}{hex[i]}";
        return packed;
    }
}
