using Selbedex.Player.Setup.Engine;
using Selbedex.Player.Setup.Platform;
using Xunit;

namespace Selbedex.Player.Setup.Tests;

public class KioskTests
{
    private const string Winlogon = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string Hive = @"HKEY_USERS\S-1-5-21-1000";

    private static (DryRunSystem, SetupResult) Install(Sandbox s, Action<DryRunSystem>? before = null)
    {
        var sys = new DryRunSystem(sleepScale: 0) { Administrator = true, HiveRoots = { Hive } };
        before?.Invoke(sys);
        var o = new SetupOptions { KioskUser = "kiosk", KioskPassword = "Pa55 word" };
        using var payload = Payload.Open(s.Pack());
        var result = new SetupEngine(s.Layout, sys, new SetupLog(s.Layout.SetupLog))
            .Install(o, payload, InstallPlan.ForInstall(o, InstalledProduct.None, payload.Version));
        return (sys, result);
    }

    [Fact]
    public void Kiosk_install_with_auto_logon_sets_up_the_computer()
    {
        using var s = new Sandbox();
        var (sys, result) = Install(s);

        Assert.True(result.RebootRecommended);
        Assert.Empty(result.Warnings);
        Assert.Equal("0", sys.GetRegistryValue(Hive + @"\Control Panel\Desktop", "ScreenSaveActive"));
        Assert.Equal(0, sys.GetRegistryValue(Hive + @"\Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled"));
        Assert.Equal(1, sys.GetRegistryValue(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Personalization", "NoLockScreen"));
        Assert.Equal(1, sys.GetRegistryValue(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoRebootWithLoggedOnUsers"));
        Assert.Contains("powercfg.exe /change standby-timeout-ac 0", sys.Commands);
        Assert.Contains("sc.exe config w32time start= auto", sys.Commands);
        Assert.Contains(Product.TimeTaskName, sys.Tasks);
        Assert.Equal("1", sys.GetRegistryValue(Winlogon, "AutoAdminLogon"));
        Assert.Equal("kiosk", sys.GetRegistryValue(Winlogon, "DefaultUserName"));
        Assert.Equal("Pa55 word", sys.Users["kiosk"]);
        Assert.Equal("Pa55 word", sys.LsaSecrets["DefaultPassword"]);
    }

    [Fact]
    public void Existing_user_with_another_password_gets_no_auto_logon()
    {
        using var s = new Sandbox();
        var (sys, result) = Install(s, sys => sys.Users["kiosk"] = "other");

        Assert.Contains(result.Warnings, w => w.Contains("kiosk"));
        Assert.Null(sys.GetRegistryValue(Winlogon, "AutoAdminLogon"));
        Assert.Equal("0", sys.GetRegistryValue(Hive + @"\Control Panel\Desktop", "ScreenSaveActive"));
    }

    [Fact]
    public void Msi_install_is_found_by_its_packed_upgrade_code()
    {
        var sys = new DryRunSystem();
        Assert.False(MsiDetect.IsInstalled(sys));
        sys.SetRegistryValue(@"HKLM\SOFTWARE\Classes\Installer\UpgradeCodes\E316844462E6AD64C9E7B347A69E775A", "0", "", RegKind.String);
        Assert.True(MsiDetect.IsInstalled(sys));
    }
}
