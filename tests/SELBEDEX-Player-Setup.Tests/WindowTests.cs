using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Selbedex.Player.Setup.Engine;
using Selbedex.Player.Setup.Platform;
using Selbedex.Player.Setup.Ui;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Selbedex.Player.Setup.Tests.WindowTests))]

namespace Selbedex.Player.Setup.Tests;

public class WindowTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SetupApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static SetupWindow Open(SetupContext ctx)
    {
        var w = new SetupWindow(ctx, null);
        w.Show();
        return w;
    }

    private static IEnumerable<string> Titles(Window w) =>
        w.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("title")).Select(t => t.Text ?? "");

    private static void Click(Window w, string label) =>
        w.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void WaitFor(Window w, string title)
    {
        var end = DateTime.UtcNow.AddSeconds(60);
        while (!Titles(w).Contains(title))
        {
            Assert.True(DateTime.UtcNow < end, "no screen " + title + "; on screen: " + string.Join(" | ", Titles(w)));
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [AvaloniaFact]
    public void Wizard_installs_from_welcome_to_done()
    {
        using var s = new Sandbox();
        using var ctx = SetupContext.Create(new SetupOptions { PayloadPath = s.Pack(), DryRunRoot = s.DryRun, Kiosk = false }, null);
        var w = Open(ctx);

        Assert.Contains("Установка SELBEDEX Player", Titles(w));
        Click(w, "Установить");
        WaitFor(w, "Готово! Плеер запущен.");
        Assert.Equal(100, ctx.Installed.Code);
    }

    [AvaloniaFact]
    public void Wizard_refuses_a_bad_server_address_and_installs_nothing()
    {
        using var s = new Sandbox();
        using var ctx = SetupContext.Create(new SetupOptions { PayloadPath = s.Pack(), DryRunRoot = s.DryRun }, null);
        var w = Open(ctx);

        w.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Text == Product.DefaultServerUrl).Text = "device.example.com";
        Click(w, "Установить");
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(w.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Text?.StartsWith("Адрес сервера должен") == true);
        Assert.Contains("Установка SELBEDEX Player", Titles(w));
        Assert.False(ctx.Installed.Present);
    }

    [AvaloniaFact]
    public void Wizard_uninstalls_after_confirmation_and_keeps_data()
    {
        using var s = new Sandbox();
        Assert.Equal(ExitCode.Ok, Program.Main(["--silent", "--no-kiosk", "--payload", s.Pack(), "--dry-run", s.DryRun]));
        using var ctx = SetupContext.Create(new SetupOptions { Uninstall = true, DryRunRoot = s.DryRun }, null);
        var w = Open(ctx);

        Assert.Contains("Удалить SELBEDEX Player?", Titles(w));
        Click(w, "Удалить");
        WaitFor(w, "SELBEDEX Player удалён.");
        Assert.False(ctx.Installed.Present);
        Assert.True(File.Exists(s.Layout.SettingsPath));
    }

    [AvaloniaFact]
    public void Wizard_shows_error_screens_for_a_blocked_and_a_failed_install()
    {
        using var s = new Sandbox();
        using var none = SetupContext.Create(new SetupOptions { DryRunRoot = s.DryRun }, null);
        Assert.Contains("Установить не получится", Titles(Open(none)));
        Assert.Equal(ExitCode.Failed, SetupApp.ExitCode);

        using var ctx = SetupContext.Create(new SetupOptions { PayloadPath = s.Pack(), DryRunRoot = s.DryRun, Kiosk = false }, null);
        ((DryRunSystem)ctx.System).FailCommands["schtasks.exe /Create"] = 1;
        var w = Open(ctx);
        Click(w, "Установить");
        WaitFor(w, "Не удалось установить плеер");
        Assert.Contains(w.GetLogicalDescendants().OfType<Button>(), b => (b.Content as string) == "Открыть журнал");
    }
}
