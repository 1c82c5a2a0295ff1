using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>«Настроить компьютер как рекламный экран»: без сна и заставки, без уведомлений,
/// Windows Update не перезагружает днём, точное время.</summary>
public static class KioskPlan
{
    public static IReadOnlyList<KioskAction> Build(string? autoLogonUser)
    {
        var plan = new List<KioskAction>
        {
            new KioskSection("Без сна"),
            new KioskCommand("powercfg.exe", ["/change", "standby-timeout-ac", "0"]),
            new KioskCommand("powercfg.exe", ["/change", "monitor-timeout-ac", "0"]),
            new KioskCommand("powercfg.exe", ["/hibernate", "off"]),

            new KioskSection("Без заставки и экрана блокировки"),
            new KioskUserReg([new KioskReg(@"Control Panel\Desktop", "ScreenSaveActive", "0", RegKind.String)]),
            new KioskReg(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Personalization", "NoLockScreen", 1),

            new KioskSection("Без уведомлений"),
            new KioskUserReg([new KioskReg(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", 0)]),
            new KioskReg(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Explorer", "DisableNotificationCenter", 1),

            new KioskSection("Windows Update не перезагружает днём"),
            new KioskReg(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoRebootWithLoggedOnUsers", 1),
            new KioskReg(@"HKLM\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "ActiveHoursStart", 6),
            new KioskReg(@"HKLM\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "ActiveHoursEnd", 23),

            new KioskSection("Точное время"),
            new KioskCommand("sc.exe", ["config", "w32time", "start=", "auto"]),
            new KioskTimeTask(),
        };
        if (!string.IsNullOrWhiteSpace(autoLogonUser))
        {
            plan.Add(new KioskSection("Автоматический вход"));
            plan.Add(new KioskAutoLogon(autoLogonUser));
        }
        return plan;
    }
}
