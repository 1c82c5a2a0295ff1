/*
 * Hosts the setup UI as an Avalonia application: once the framework finishes initializing under a
 * classic desktop lifetime, it opens a SetupWindow built from the static Context and StartupError,
 * so both should be set before startup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Selbedex.Player.Setup.Engine;

namespace Selbedex.Player.Setup.Ui;

public class SetupApp : Application
{
    /// <summary>
    /// Starts as null despite its non-nullable type.
    /// </summary>
    public static SetupContext Context { get; set; } = null!;

    public static string? StartupError { get; set; }

    public static int ExitCode { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window is created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new SetupWindow(Context, StartupError);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
