/*
 * Runs an install or upgrade as the step sequence of an InstallPlan, and an uninstall as a fixed
 * Stop, Unregister, RemoveFiles sequence. Each step reports its own 0..1 fraction to the nested
 * Tracker, which maps it onto one overall bar by step weight. Both entry points clear and then
 * fill the shared _warnings list, which ends up in the SetupResult. Install aborts on the first
 * exception and, if Stop already ran, turns the guard task back on first. Uninstall wraps every
 * action in BestEffort, so a failure becomes a warning and the remaining actions still run.
 * External tools (schtasks, icacls), registry, processes and users are all reached through
 * ISystem.
 */
namespace Selbedex.Player.Setup.Engine;

using System.Globalization;
using System.Text;
using System.Text.Json;
using Selbedex.Player.Setup.Platform;

/// <summary>
/// Install / upgrade / uninstall of the SELBEDEX Player.
///
/// Install (the embedded payload is the whole app; nothing is downloaded):
///   guard and player files, uninstaller, data-folder rights, settings.json (only if absent),
///   Apps &amp; features entry, the logon task "SELBEDEX Player Guard"
///   (autostart can be turned off; Kiosk also sets up the computer)
///
/// Upgrade: the same way into a new version folder; settings and data stay.
/// Uninstall: stop, drop the tasks, drop the registry entry, delete the program files;
/// the data folder only with PurgeData.
/// </summary>
public sealed class SetupEngine
{
    private readonly InstallLayout _layout;
    private readonly ISystem _sys;
    private readonly SetupLog _log;
    /// <summary>
    /// Operator-facing messages added by Warn during one run; because Install and Uninstall both
    /// clear it, one engine instance runs one operation at a time.
    /// </summary>
    private readonly List<string> _warnings = new();

    public SetupEngine(InstallLayout layout, ISystem sys, SetupLog log)
    {
        _layout = layout;
        _sys = sys;
        _log = log;
    }

    /// <summary>Install or upgrade from the embedded payload. Throws on a failed step.</summary>
    public SetupResult Install(SetupOptions o, Payload payload, InstallPlan plan,
                               IProgress<SetupProgress>? progress = null, CancellationToken ct = default)
    {
        // Clears warnings from any earlier run on this instance, so the result only reports this
        // install.
        _warnings.Clear();
        _log.Info($"=== install SELBEDEX Player {payload.Version} ({plan.Mode}) from {payload.SourcePath}; " +
                  $"server {o.ServerUrl}, autostart {o.Autostart}, kiosk {o.Kiosk}, shortcut {o.Shortcut}, auto-logon {(o.AutoLogon ? o.KioskUser : "no")}, machine {_sys.MachineName}");
        // The tracker is built from the same plan.Steps that the loop walks, so the weights of the
        // begun steps add up to its total.
        var track = new Tracker(plan.Steps, progress);
        var started = false;
        // Set just before Stop runs; the catch filter below uses it, so a failure in an earlier
        // step leaves the guard task alone, since it was never disabled.
        var stopped = false;

        try
        {
            foreach (var step in plan.Steps)
            {
                // Cancellation is checked only between steps; inside a step only Copy receives the
                // token.
                ct.ThrowIfCancellationRequested();
                track.Begin(step);
                _log.Info("--- " + InstallPlan.StepTitle(step));
                switch (step)
                {
                    case SetupStep.Stop:
                        stopped = true;
                        Stop();
                        break;
                    case SetupStep.Copy:
                        Copy(o, payload, track.Sub, ct);
                        break;
                    case SetupStep.Autostart:
                        Autostart(o);
                        break;
                    case SetupStep.Computer:
                        Computer(o, track.Sub);
                        break;
                    case SetupStep.Launch:
                        started = Launch(o);
                        break;
                    default:
                        // Uninstall steps such as Unregister or RemoveFiles are rejected here, so
                        // an uninstall plan cannot be passed to Install.
                        throw new InvalidOperationException($"step {step} is not an install step");
                }
                track.End();
            }
        }
        catch when (stopped)
        {
            // A failed or cancelled run turns the guard that Stop disabled back on, so the installed player runs again.
            if (TaskExists(Product.GuardTaskName))
            {
                Schtasks("/Change", "/TN", Product.GuardTaskName, "/ENABLE");
                // Like Launch, the guard is not started immediately under SYSTEM; it then starts
                // at the next logon.
                if (!_sys.IsLocalSystem()) Schtasks("/Run", "/TN", Product.GuardTaskName);
            }
            // The bare throw rethrows the original exception unchanged, stack included.
            throw;
        }

        _log.Info($"=== install done; player started: {started}; warnings: {_warnings.Count}");
        // ToList snapshots the warnings, so a later run that clears _warnings does not change this
        // result; a reboot is recommended exactly when kiosk setup was requested.
        return new SetupResult(_warnings.ToList(), started, o.Kiosk);
    }

    /// <summary>Stop the guard and the player (files get replaced next). Run by the installer first.</summary>
    internal void Stop()
    {
        if (TaskExists(Product.GuardTaskName))
        {
            Schtasks("/Change", "/TN", Product.GuardTaskName, "/DISABLE"); // so it does not relaunch
            // /End stops the running guard instance after the task has been disabled.
            Schtasks("/End", "/TN", Product.GuardTaskName);
        }
        // The processes are killed even when no guard task exists, for example when the guard was
        // started directly because autostart was off.
        _sys.KillProcesses(Product.GuardProcess);
        _sys.KillProcesses(Product.PlayerProcess);
        _sys.Sleep(TimeSpan.FromSeconds(2)); // let file handles release
    }

    private void Copy(SetupOptions o, Payload payload, Action<double> sub, CancellationToken ct)
    {
        // The version code names the staging folders and the version folder, and is the entry
        // removed from the crash marker.
        var version = payload.Version.Code;

        // 0..0.15: the whole payload archive
        payload.Verify(f => sub(f * 0.15), ct);
        // Verification covers the first 15% of the Copy step: a verify fraction of 0.4 reports
        // 0.06.
        _log.Info($"payload sha256 ok ({payload.Location.Length} bytes at {payload.Location.Offset})");

        // 0.15..0.85: decompress into a staging folder
        var staging = Path.Combine(_layout.StagingDir, version.ToString(CultureInfo.InvariantCulture));
        // Removes leftovers of an interrupted earlier run, so stale files are not mixed into this
        // extraction.
        FileOps.DeleteDir(staging, _sys);
        // Max(1, …) keeps the division below defined when the payload reports 0 bytes; with 200 of
        // 400 bytes done, the step reports 0.15 + 0.70 × 0.5 = 0.5.
        var total = Math.Max(1, payload.UncompressedBytes);
        payload.ExtractTo(staging, done => sub(0.15 + 0.70 * done / total), ct);
        var extracted = VersionInfo.ReadDir(Path.Combine(staging, "player"));
        // A missing version.json gives null, which also differs from the code and fails here.
        if (extracted?.Code != version)
            throw new PayloadException($"extracted player/version.json says {extracted?.Code}, expected {version}");
        _log.Info($"extracted {total} bytes to {staging}");

        // guard
        FileOps.ReplaceDir(Path.Combine(staging, "guard"), _layout.GuardDir, _sys);
        CopyIfExists(Path.Combine(staging, "guard-setup.ps1"), Path.Combine(_layout.GuardDir, "guard-setup.ps1"));
        // scripts the operator uses after an update: kiosk hardening / uninstall / manual install
        foreach (var script in new[] { "uninstall.ps1", "kiosk-setup.ps1", "install.ps1", "INSTALL.md" })
            CopyIfExists(Path.Combine(staging, script), Path.Combine(_layout.ProductDir, script));
        _log.Info("guard -> " + _layout.GuardDir);

        // player, through a staging folder beside the versions
        Directory.CreateDirectory(_layout.AppRoot);
        // Named by version code inside AppRoot; the player lands there first and only then
        // replaces the version folder.
        var playerStaging = Path.Combine(_layout.AppRoot, ".staging-" + version.ToString(CultureInfo.InvariantCulture));
        FileOps.ReplaceDir(Path.Combine(staging, "player"), playerStaging, _sys);
        FileOps.ReplaceDir(playerStaging, _layout.VersionDir(version), _sys);
        _log.Info("player -> " + _layout.VersionDir(version));
        // Deletes the whole staging root, not only this version's subfolder, once its content has
        // been moved out.
        FileOps.DeleteDir(_layout.StagingDir, _sys);
        sub(0.9);

        // a reinstall of the same version clears its crash marker
        UnmarkBadVersion(version);

        // 0.9..1: uninstaller, settings, ACL, registry
        if (!string.Equals(Path.GetFullPath(payload.SourcePath), Path.GetFullPath(_layout.UninstallerExe),
                           StringComparison.OrdinalIgnoreCase))
        {
            payload.WriteStub(_layout.UninstallerExe);
            _log.Info($"uninstaller -> {_layout.UninstallerExe} ({payload.Location.StubLength} bytes)");
        }
        // A failed grant throws a SetupException, aborting the install before settings and
        // registration.
        GrantDataAccess();
        WriteSettingsIfAbsent(o.ServerUrl);

        // The size shown in Apps & features counts the program folder and this version's folder
        // only, not other version folders under AppRoot.
        var size = FileOps.DirSize(_layout.ProductDir) + FileOps.DirSize(_layout.VersionDir(version));
        foreach (var v in Arp.Values(_layout, payload.Version, size, DateTime.Now))
            _sys.SetRegistryValue(Product.ArpKey, v.Name, v.Value, v.Kind);
        _log.Info("registered in Apps & features: " + Product.ArpKey);

        // With the shortcut option off, a shortcut left by an earlier install is removed, so an
        // upgrade follows the current choice.
        if (o.Shortcut) CreateAdminShortcut();
        else if (File.Exists(_layout.ShortcutPath)) FileOps.DeleteFile(_layout.ShortcutPath, _sys);
        sub(1);
    }

    private void CopyIfExists(string from, string to)
    {
        // A file missing from the payload is skipped without a warning.
        if (!File.Exists(from)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        File.Copy(from, to, overwrite: true);
    }

    /// <summary>Drop the version from the guard's crash-limit marker.</summary>
    internal void UnmarkBadVersion(int code)
    {
        var path = _layout.BadVersionsPath;
        if (!File.Exists(path)) return;
        var lines = File.ReadAllLines(path);
        var kept = BadVersionsWithout(lines, code);
        // An unchanged count means the code was not listed, so the file is not rewritten.
        if (kept.Count == lines.Length) return;
        File.WriteAllLines(path, kept, Encoding.ASCII);
        _log.Info($"version {code} removed from {path}");
    }

    /// <summary>One version code per line; drop those equal to the given code.</summary>
    public static IReadOnlyList<string> BadVersionsWithout(IEnumerable<string> lines, int code)
    {
        var wanted = code.ToString(CultureInfo.InvariantCulture);
        // Lines are trimmed before comparing, so for code 42 the lines "41", " 42 ", "43" become
        // "41", "43"; the comparison is textual, so "042" is kept.
        return lines.Where(l => l.Trim() != wanted).ToList();
    }

    /// <summary>The player writes into the data folder as a regular user: users get Modify on that tree.</summary>
    private void GrantDataAccess()
    {
        Directory.CreateDirectory(_layout.DataRoot);
        // Grants Modify by SID (*SID); (OI)(CI) makes it inherit to files and subfolders, /T
        // applies it to the existing tree, /C continues past per-file errors, and /Q suppresses
        // the success output.
        var r = _sys.Run("icacls.exe", _layout.DataRoot, "/grant", $"*{Product.UsersSid}:(OI)(CI)M", "/T", "/C", "/Q");
        if (!r.Ok)
            throw new SetupException(
                "Не удалось выдать права на папку данных плеера (icacls). Подробности — в журнале.");
    }

    /// <summary>Keeps an existing settings.json.</summary>
    internal void WriteSettingsIfAbsent(string serverUrl)
    {
        var path = _layout.SettingsPath;
        // An upgrade keeps the operator's settings, so the ServerUrl option only takes effect on a
        // first install or when the file is missing.
        if (File.Exists(path))
        {
            _log.Info("settings.json exists, left as is (" + path + ")");
            return;
        }
        // UTF-8 without a byte order mark.
        File.WriteAllText(path, SettingsJson(serverUrl), new UTF8Encoding(false));
        _log.Info("settings.json written: server_url=" + CommandLine.NormalizeServerUrl(serverUrl));
    }

    /// <summary>Indented JSON holding the server address.</summary>
    public static string SettingsJson(string serverUrl)
    {
        // The built-in address is used when NormalizeServerUrl returns null.
        var normalized = CommandLine.NormalizeServerUrl(serverUrl) ?? "https://device.player.example/";
        return JsonSerializer.Serialize(new Dictionary<string, string> { ["server_url"] = normalized },
                                        new JsonSerializerOptions { WriteIndented = true });
    }

    private void CreateAdminShortcut()
    {
        Directory.CreateDirectory(_layout.PublicDesktop);
        // The shortcut runs the guard with --admin and takes its icon from the uninstaller
        // executable.
        _sys.CreateShortcut(new ShortcutSpec(
            Path: _layout.ShortcutPath,
            Target: _layout.GuardExe,
            Arguments: "--admin",
            WorkingDirectory: _layout.GuardDir,
            IconPath: _layout.UninstallerExe,
            Description: "Открыть панель настройки SELBEDEX Player"));
        _log.Info("shortcut -> " + _layout.ShortcutPath);
    }

    private void Autostart(SetupOptions o)
    {
        // Turning autostart off also deletes a guard task left by an earlier install; Launch then
        // starts the guard directly instead.
        if (!o.Autostart)
        {
            if (TaskExists(Product.GuardTaskName)) Schtasks("/Delete", "/TN", Product.GuardTaskName, "/F");
            _log.Info("autostart disabled by user: no scheduled task");
            return;
        }
        // fatal: true, so without a working logon task the install fails rather than continuing.
        RegisterTask(Product.GuardTaskName, TaskXml.Guard(_layout.GuardExe), fatal: true);
        _log.Info("task 'SELBEDEX Player Guard' registered: at logon of any user (BUILTIN\\Users), highest privileges, restart every 1 min, no time limit");
    }

    private void RegisterTask(string name, string xml, bool fatal)
    {
        Directory.CreateDirectory(_layout.SetupDir);
        // A random name per call keeps the temporary XML from colliding with a file left by
        // another registration.
        var file = Path.Combine(_layout.SetupDir, "task-" + Guid.NewGuid().ToString("N") + ".xml");
        TaskXml.Save(file, xml);
        try
        {
            // /F replaces an existing task of the same name, so an upgrade re-registers it in
            // place.
            var r = Schtasks("/Create", "/TN", name, "/XML", file, "/F");
            if (r.Ok) return;
            if (fatal)
                throw new SetupException(
                    "Не удалось настроить автозапуск плеера (Планировщик заданий). Подробности — в журнале.");
            Warn($"Не удалось создать задание «{name}»");
        }
        finally
        {
            // The temporary XML is deleted whether schtasks succeeded or threw; an IOException
            // here is ignored so cleanup never hides the registration result.
            try { File.Delete(file); } catch (IOException) { }
        }
    }

    private void Computer(SetupOptions o, Action<double> sub)
    {
        // The user is passed to KioskPlan.Build only when auto-logon is requested, otherwise null.
        var user = o.AutoLogon ? o.KioskUser : null;
        var plan = KioskPlan.Build(user);
        var failures = 0;
        // Each action counts as a failure if it returns false or throws anything but a
        // cancellation, and the loop continues; with 10 actions, progress after the third is 0.3.
        for (var i = 0; i < plan.Count; i++)
        {
            try
            {
                if (!Apply(plan[i], o))
                    failures++;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                failures++;
                _log.Warn($"kiosk action {plan[i]} failed: {e.Message}");
            }
            sub((i + 1) / (double)plan.Count);
        }
        if (failures > 0)
            Warn($"Часть настроек компьютера не применилась ({failures}) — подробности в журнале");
        _log.Info("kiosk setup done; reboot to apply everything");
    }

    /// <summary>False if the action could not be applied and the rest still make sense.</summary>
    private bool Apply(KioskAction a, SetupOptions o)
    {
        switch (a)
        {
            case KioskSection s:
                _log.Info(s.Title);
                return true;
            case KioskReg r:
                SetReg(r.Key, r.Name, r.Value, r.Kind);
                return true;
            case KioskUserReg u:
                _sys.ForEachUserHive(root =>
                {
                    _log.Info("  hive " + root);
                    foreach (var r in u.Values)
                        SetReg($"{root}\\{r.Key}", r.Name, r.Value, r.Kind);
                });
                return true;
            case KioskCommand c:
                // The command's exit result is not checked; the action counts as applied.
                _sys.Run(c.Exe, c.Args);
                return true;
            case KioskTimeTask:
                var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Falls back to C:\Windows if the Windows folder cannot be resolved; fatal: false
                // turns a failed registration into a warning.
                RegisterTask(Product.TimeTaskName, TaskXml.TimeResync(systemRoot is { Length: > 0 } sr ? sr : @"C:\Windows", DateTime.Now), fatal: false);
                _log.Info("  task 'SELBEDEX Time Resync' registered (at startup +2 min, every 6 h)");
                return true;
            case KioskAutoLogon l:
                return AutoLogon(l.User, o.KioskPassword);
            default:
                // An unknown action type throws here and is counted as a failure by Computer's
                // catch, not propagated.
                throw new InvalidOperationException(a.ToString());
        }
    }

    private void SetReg(string key, string name, object value, RegKind kind)
    {
        // The previous value is read only so that the log shows what each write replaced.
        var before = _sys.GetRegistryValue(key, name);
        _sys.SetRegistryValue(key, name, value, kind);
        _log.Info($"  reg {key}\\{name} = {value} (was: {before ?? "<absent>"})");
    }

    private bool AutoLogon(string user, string password)
    {
        // A new account gets the supplied password; for an existing account the password must
        // verify, otherwise auto-logon is skipped and counted as a failure.
        if (!_sys.LocalUserExists(user))
        {
            _sys.CreateLocalUser(user, password);
            _log.Info("  local user " + user + " created (standard user, password never expires)");
        }
        else if (!_sys.CheckPassword(user, password))
        {
            Warn($"Пароль пользователя «{user}» не подошёл — автоматический вход не настроен");
            return false;
        }

        // The return value is a Win32 error code, where 0 means the secret was stored.
        var ls = _sys.StoreLsaSecret("DefaultPassword", password);
        if (ls == 0)
        {
            _log.Info("  password stored as LSA secret DefaultPassword (encrypted)");
            _sys.DeleteRegistryValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultPassword"); // never keep a plain-text copy next to the secret
        }
        else
        {
            _log.Warn($"  LsaStorePrivateData failed with Win32 error {ls}: falling back to plain-text Winlogon\\DefaultPassword");
            _sys.SetRegistryValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultPassword", password, RegKind.String);
            Warn("Пароль автовхода сохранён в реестре открытым текстом (LSA недоступен)");
        }
        SetReg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoAdminLogon", "1", RegKind.String);
        SetReg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultUserName", user, RegKind.String);
        SetReg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultDomainName", _sys.MachineName, RegKind.String); // local account: the computer name, not a domain
        // Winlogon counts AutoLogonCount down and turns auto-logon off at zero; deleting it leaves
        // auto-logon unlimited.
        _sys.DeleteRegistryValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoLogonCount");
        SetReg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device", "DevicePasswordLessBuildVersion", 0, RegKind.DWord);
        return true;
    }

    /// <summary>Start the guard now so the operator sees the player without rebooting — unless running
    /// as SYSTEM: then the player starts at the next logon.</summary>
    private bool Launch(SetupOptions o)
    {
        if (_sys.IsLocalSystem())
        {
            _log.Info("running as SYSTEM: the player will start at next logon");
            return false;
        }
        if (o.Autostart)
        {
            // With autostart on, the guard is started through its task, so it runs with the task's
            // settings; a failed start is only a warning.
            var r = Schtasks("/Run", "/TN", Product.GuardTaskName);
            if (r.Ok) return true;
            Warn("Плеер не запустился сейчас — он запустится при следующем входе в Windows");
            return false;
        }
        // Without a task, the guard is started detached from this process, from its own folder.
        _sys.StartDetached(_layout.GuardExe, "", _layout.GuardDir);
        _log.Info("guard started directly (autostart disabled)");
        return true;
    }

    // ===== uninstall =====

    /// <summary>Remove the program. Data folder only with PurgeData. The running uninstaller cannot delete itself:
    /// it and its folders are removed after it exits.</summary>
    public SetupResult Uninstall(SetupOptions o, string? runningExe, IProgress<SetupProgress>? progress = null)
    {
        _warnings.Clear();
        // The Begin calls below must name the uninstall plan's steps in its order, or the overall
        // fraction will not reach 1.
        var track = new Tracker(InstallPlan.ForUninstall().Steps, progress);
        _log.Info($"=== uninstall SELBEDEX Player; purge data {o.PurgeData}; running from {runningExe}");

        track.Begin(SetupStep.Stop);
        // A failed stop is only a warning, so the unregister and file removal still run.
        BestEffort("stop", Stop);
        track.End();

        track.Begin(SetupStep.Unregister);
        foreach (var task in new[] { Product.GuardTaskName, Product.TimeTaskName })
            BestEffort("delete task " + task, () => { if (TaskExists(task)) Schtasks("/Delete", "/TN", task, "/F"); });
        BestEffort("remove Apps & features entry",
            () => _sys.DeleteRegistryKey(Product.ArpKey));
        track.End();

        track.Begin(SetupStep.RemoveFiles);
        // Removes AppRoot as a whole: every version folder and any leftover .staging- folder.
        BestEffort("remove versions", () => FileOps.DeleteDir(_layout.AppRoot, _sys));
        BestEffort("remove shortcut", () => FileOps.DeleteFile(_layout.ShortcutPath, _sys));
        // Fixed milestones inside RemoveFiles: 30% after versions and shortcut, 60% after the
        // program folder.
        track.Sub(0.3);
        var later = new List<string>();
        // later receives paths that cannot be deleted while this process runs.
        BestEffort("remove program files", () => RemoveProductDir(runningExe, later));
        track.Sub(0.6);
        if (o.PurgeData)
        {
            BestEffort("purge data", () => FileOps.DeleteDir(_layout.DataRoot, _sys));
            _log.Info("removed data " + _layout.DataRoot + " (pairing, media, logs)");
        }
        else
            _log.Info("data kept: " + _layout.DataRoot);
        // Those paths are scheduled only when there are any.
        if (later.Count > 0) _sys.ScheduleDeleteAfterExit(later);
        track.End();

        _log.Info($"=== uninstall done; warnings: {_warnings.Count}");
        // An uninstall never leaves the player running and never asks for a reboot.
        return new SetupResult(_warnings.ToList(), false, false);
    }

    private void RemoveProductDir(string? runningExe, List<string> later)
    {
        var product = _layout.ProductDir;
        if (!Directory.Exists(product)) return;
        // With no running executable given, the program folder is treated as not holding it and is
        // deleted whole.
        var running = runningExe is null ? null : Path.GetFullPath(runningExe);
        var runningInside = running is not null &&
            running.StartsWith(Path.GetFullPath(product) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        if (!runningInside)
        {
            FileOps.DeleteDir(product, _sys);
            // the vendor folder is removed only when empty
            if (FileOps.IsEmptyDir(_layout.VendorDir)) Directory.Delete(_layout.VendorDir);
            _log.Info("removed " + product);
            return;
        }
        // the running uninstaller lives here: clear everything it can, drop itself after it exits
        foreach (var dir in Directory.GetDirectories(product)) FileOps.DeleteDir(dir, _sys);
        foreach (var f in Directory.GetFiles(product))
            if (!string.Equals(Path.GetFullPath(f), running, StringComparison.OrdinalIgnoreCase)) FileOps.DeleteFile(f, _sys);
        later.Add(running!);
        later.Add(product);
        // Queued as the running file, then its folder, then the vendor folder: each entry comes
        // before the folder holding it.
        later.Add(_layout.VendorDir);
        _log.Info($"removed {product} contents; {running} will be removed after exit");
    }

    private void BestEffort(string what, Action a)
    {
        // Cancellation is not caught here and still ends the uninstall.
        try { a(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn(what + " failed: " + e.Message);
            Warn("Не всё удалось удалить (" + what + ") — подробности в журнале");
        }
    }

    /// <summary>
    /// Any failure of /Query counts as "no such task", whatever its cause.
    /// </summary>
    private bool TaskExists(string name) => _sys.Run("schtasks.exe", "/Query", "/TN", name).Ok;
    private CommandResult Schtasks(params string[] args) => _sys.Run("schtasks.exe", args);

    private void Warn(string text)
    {
        _warnings.Add(text);
        _log.Warn(text);
    }

    /// <summary>Spreads the per-step progress values over one 0..1 bar, proportionally to the plan step weights.</summary>
    private sealed class Tracker
    {
        private readonly IProgress<SetupProgress>? _progress;
        private readonly double _total;
        /// <summary>
        /// Sum of the weights of the steps already ended.
        /// </summary>
        private double _before;
        private int _index = -1;
        private SetupStep _step;
        /// <summary>
        /// Starts below 0 so that the first report always passes the throttle.
        /// </summary>
        private double _lastReported = -1;

        public Tracker(IReadOnlyList<SetupStep> steps, IProgress<SetupProgress>? progress)
        {
            _progress = progress;
            _total = steps.Sum(InstallPlan.Weight);
        }

        /// <summary>
        /// Each step reports 0 when it begins and 1 when it ends, so the bar advances even for
        /// steps that never call Sub.
        /// </summary>
        public void Begin(SetupStep s) { _index++; _step = s; Report(0); }
        public void Sub(double fraction) => Report(Math.Clamp(fraction, 0, 1));
        public void End() { Report(1); _before += InstallPlan.Weight(_step); }

        private void Report(double fraction)
        {
            // With earlier weight 1, the current step weighted 6 and a total of 10, a step
            // fraction of 0.5 gives (1 + 6 × 0.5) / 10 = 0.4.
            var overall = (_before + InstallPlan.Weight(_step) * fraction) / _total;
            // Intermediate reports less than half a percent above the last one are dropped;
            // fractions 0 and 1 always pass.
            if (fraction > 0 && fraction < 1 && overall - _lastReported < 0.005) return; // throttle repaints
            _lastReported = overall;
            _progress?.Report(new SetupProgress(_step, _index, overall));
        }
    }
}
