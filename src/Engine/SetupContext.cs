using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>What one run works with: options, folders, log, access to the system and the payload in hand.
/// A dry run puts all of it in a sandbox folder, with DryRunSystem in place of Windows.</summary>
public sealed class SetupContext : IDisposable
{
    private SetupContext(SetupOptions options, string? processPath)
    {
        Options = options;
        SelfPath = processPath;
        Layout = DryRun ? InstallLayout.ForSandbox(options.DryRunRoot!) : InstallLayout.ForWindows();
        Log = new SetupLog(Layout.SetupLog);
#pragma warning disable CA1416 // outside a dry run this is Windows, whose calls fail elsewhere
        System = DryRun
            ? new DryRunSystem(Log, Path.Combine(options.DryRunRoot!, "dry-run-state.json")) { Administrator = true }
            : new WindowsSystem(Log);
#pragma warning restore CA1416
        var source = options.PayloadPath ?? processPath;
        try
        {
            Payload = source is null ? null : Payload.Open(source);
        }
        catch (Exception e) when (e is PayloadException or IOException or UnauthorizedAccessException)
        {
            PayloadError = e.Message;
            Log.Info("no usable payload: " + PayloadError);
        }
    }

    public static SetupContext Create(SetupOptions options, string? processPath) => new(options, processPath);

    public SetupOptions Options { get; }
    public InstallLayout Layout { get; }
    public SetupLog Log { get; }
    public ISystem System { get; }
    public bool DryRun => Options.DryRunRoot is not null;
    /// <summary>The running program: the uninstaller keeps it until after exit.</summary>
    public string? SelfPath { get; }
    public bool ShowUninstall => Options.Uninstall;
    public Payload? Payload { get; }
    public string? PayloadError { get; }
    /// <summary>Read anew on every call, so it always tells what the machine holds now.</summary>
    public InstalledProduct Installed => InstalledProduct.Detect(Layout, System);

    /// <summary>Null when an install can go ahead, else what the operator is told.</summary>
    public string? InstallBlocker() =>
        Payload is null
            ? "Установщик повреждён — в нём не найден плеер. Скачайте SELBEDEX-Player-Setup заново и запустите ещё раз."
            : !System.IsAdministrator()
                ? "Нужны права администратора. Запустите установщик от имени администратора " +
                  "(правая кнопка мыши → «Запуск от имени администратора»)."
                : null;

    public InstallPlan PlanFor(SetupOptions options) => InstallPlan.ForInstall(options, Installed, Payload!.Version);

    public void Dispose() => Payload?.Dispose();
}
