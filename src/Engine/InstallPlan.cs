using System.Collections.Generic;
using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>What this run will do, chosen by comparing what is installed with the bundle in hand.</summary>
public sealed record InstallPlan(SetupMode Mode, IReadOnlyList<SetupStep> Steps, string Headline, string ActionLabel)
{
    public static InstallPlan ForInstall(SetupOptions o, InstalledProduct installed, VersionInfo bundle)
    {
        // Installed without a known version code counts as an upgrade.
        var mode = installed.Present
            ? (installed.Code is { } have ? (bundle.Code > have ? SetupMode.Upgrade : bundle.Code == have ? SetupMode.Repair : SetupMode.Downgrade) : SetupMode.Upgrade)
            : SetupMode.Install;

        var steps = new List<SetupStep>();
        // Stop is planned only when something is installed, so a fresh install never tries to stop
        // a process.
        if (installed.Present) steps.Add(SetupStep.Stop);
        steps.Add(SetupStep.Copy);
        // Autostart is configured on every install.
        steps.Add(SetupStep.Autostart);
        if (o.Kiosk) steps.Add(SetupStep.Computer);
        if (!o.NoStart) steps.Add(SetupStep.Launch);

        var (headline, action) = mode switch
        {
            SetupMode.Install => ($"Установка SELBEDEX Player {bundle.Name}", "Установить"),
            SetupMode.Upgrade => installed.Name is { } n ? ($"Установлена версия {n}. Обновить до {bundle.Name}?", "Обновить") : ($"SELBEDEX Player уже установлен. Обновить до {bundle.Name}?", "Обновить"),
            SetupMode.Repair => ($"Версия {bundle.Name} уже установлена. Переустановить?", "Переустановить"),
            _ => ($"Установлена более новая версия {installed.Name}. Плеер останется на ней; установщик восстановит автозапуск и настройки.", "Восстановить"),
        };

        return new InstallPlan(mode, steps, headline, action);
    }

    /// <summary>
    /// Uninstall reuses SetupMode.Install as its mode; callers tell it apart by its steps.
    /// </summary>
    public static InstallPlan ForUninstall() => new(SetupMode.Install,
        [SetupStep.Stop, SetupStep.Unregister, SetupStep.RemoveFiles],
        "Удалить SELBEDEX Player?", "Удалить");

    /// <summary>User-visible name of a step.</summary>
    public static string StepTitle(SetupStep s) => s switch
    {
        SetupStep.Stop => "Остановка старой версии",
        SetupStep.Copy => "Копирование файлов",
        SetupStep.Autostart => "Настройка автозапуска",
        SetupStep.Computer => "Настройка компьютера",
        SetupStep.Launch => "Запуск плеера",
        SetupStep.Unregister => "Удаление из автозапуска",
        SetupStep.RemoveFiles => "Удаление файлов",
        _ => s.ToString(),
    };

    /// <summary>Relative work per step, so the progress bar does not advance evenly across steps of very
    /// different length.</summary>
    public static double Weight(SetupStep s) => s switch
    {
        SetupStep.Copy => 60,
        SetupStep.Computer => 15,
        SetupStep.RemoveFiles => 50, // At uninstall the copy's role is played by the tree removal.
        _ => 6,                      // Stop / Autostart / Launch / Unregister - each a process or a key.
    };
}
