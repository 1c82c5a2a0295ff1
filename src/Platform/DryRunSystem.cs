/*
 * Simulates the installer's operating-system contract in memory, recording commands, scheduled
 * tasks, registry values, users, shortcuts and killed or started processes in public collections
 * that tests can preset and inspect. Run checks each command against the FailCommands prefixes and
 * emulates schtasks /QUERY, /CREATE, /DELETE, /RUN, /END and /CHANGE against the Tasks set.
 * Registry keys are stored as flat full paths, so subtree queries work by matching the "key\"
 * prefix. When a state file is given, the constructor loads it, and Run, registry writes and user
 * creation rewrite it, while _lock serializes access to the collections.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Selbedex.Player.Setup.Engine;

namespace Selbedex.Player.Setup.Platform;

/// <summary>
/// Симуляция ISystem без изменения ОС: для тестов и разработки на любой машине.
/// Запоминает команды, задачи, значения реестра, пользователей и ярлыки.
/// Если задан файл состояния, сохраняет в него реестр, задачи и пользователей,
/// чтобы следующий запуск увидел то, что внёс предыдущий.
/// </summary>
public sealed class DryRunSystem : ISystem
{
    private readonly SetupLog? _log;
    private readonly string? _stateFile;
    private readonly object _lock = new();
    /// <summary>
    /// Multiplies every Sleep duration; zero or negative skips sleeping, e.g. 0.1 turns Run's 150
    /// ms pause into 15 ms.
    /// </summary>
    private readonly double _sleepScale;

    /// <summary>
    /// Each Run call is kept as one joined command string, in call order.
    /// </summary>
    public List<string> Commands { get; } = [];
    // value — object: string, string[], int или byte[] в зависимости от вида значения.
    public Dictionary<string, Dictionary<string, object?>> Registry { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Tasks { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a task name to the XML read from the /CREATE file argument, or to an empty string when
    /// that file is absent; Save does not write it.
    /// </summary>
    public Dictionary<string, string> TaskXmls { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Killed { get; } = [];
    public List<ShortcutSpec> Shortcuts { get; } = [];
    public List<string> Started { get; } = [];
    public List<string> DeleteAfterExit { get; } = [];
    public Dictionary<string, string> LsaSecrets { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Administrator { get; set; }
    public bool LocalSystem { get; set; }
    /// <summary>Команды (префиксы), чей запуск завершится с заданным кодом.</summary>
    public Dictionary<string, int> FailCommands { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Корни пользовательских веток, которые обходит ForEachUserHive.
    /// Обычно пусто; тесты кладут сюда ветки HKEY_USERS.</summary>
    public List<string> HiveRoots { get; } = [];

    public DryRunSystem(SetupLog? log = null, string? stateFile = null, double sleepScale = 1.0)
    {
        _log = log;
        _stateFile = stateFile;
        _sleepScale = sleepScale;
        // A failed load is only logged, so construction goes on with whatever Load had added
        // before the exception.
        if (stateFile != null && File.Exists(stateFile))
            try { Load(stateFile); } catch (Exception e) { _log?.Warn($"[dry-run] состояние не успешно загружено: {e.Message}"); }
    }

    public bool IsAdministrator() => Administrator;
    public bool IsLocalSystem() => LocalSystem;
    public string MachineName => "DRYRUN-PC";

    public CommandResult Run(string exe, IReadOnlyList<string> args)
    {
        // Arguments containing a space are quoted, so schtasks.exe with /CREATE, /TN and My Task
        // joins to schtasks.exe /CREATE /TN "My Task"; FailCommands prefixes are tested against
        // this string.
        var cmd = exe + " " + string.Join(' ', args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        var code = 0;
        lock (_lock)
        {
            Commands.Add(cmd);
            // Every matching prefix is applied in turn, so when several match, the last one
            // enumerated sets the code.
            foreach (var (prefix, fail) in FailCommands)
                if (cmd.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) code = fail;
            // schtasks is emulated only when no failure was forced and at least three arguments
            // exist; the task name is read by position from args[2], as in /VERB /TN name.
            if (code == 0 && exe.Equals("schtasks.exe", StringComparison.OrdinalIgnoreCase) && args.Count >= 3)
            {
                var name = args[2];
                switch (args[0].ToUpperInvariant())
                {
                    case "/QUERY": code = Tasks.Contains(name) ? 0 : 1; break;
                    case "/CREATE":
                        Tasks.Add(name);
                        // The XML path is taken from args[4], as in /CREATE /TN name /XML file.
                        var xml = args.Count > 4 && File.Exists(args[4]) ? File.ReadAllText(args[4]) : "";
                        TaskXmls[name] = xml;
                        break;
                    // Deleting an unknown task gives exit code 1, like a failed /QUERY.
                    case "/DELETE": code = Tasks.Remove(name) ? 0 : 1; break;
                    case "/RUN": case "/END": case "/CHANGE": code = Tasks.Contains(name) ? 0 : 1; break;
                }
            }
            // State is saved after every Run, including non-schtasks commands.
            Save();
        }
        _log?.Info($"[dry-run] {cmd} -> exit {code}");
        // Each command also pauses 150 ms, scaled by _sleepScale.
        Sleep(TimeSpan.FromMilliseconds(150));
        return new CommandResult(code, "");
    }

    public void KillProcesses(string name) { lock (_lock) Killed.Add(name); _log?.Info($"[dry-run] kill {name}"); }
    public void StartDetached(string exe, string arguments, string workingDirectory)
    {
        lock (_lock) Started.Add((exe + " " + arguments).Trim());
        _log?.Info($"[dry-run] start {exe} {arguments}");
    }

    public object? GetRegistryValue(string key, string name)
    { lock (_lock) return Registry.TryGetValue(key, out var v) && v.TryGetValue(name, out var val) ? val : null; }

    public void SetRegistryValue(string key, string name, object value, RegKind kind)
    { lock (_lock) { if (!Registry.TryGetValue(key, out var v)) Registry[key] = v = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase); v[name] = value; Save(); } }

    public void DeleteRegistryValue(string key, string name)
    { lock (_lock) { if (Registry.TryGetValue(key, out var v)) v.Remove(name); Save(); } }

    public void DeleteRegistryKey(string key)
    { lock (_lock) { foreach (var k in Registry.Keys.Where(k => k.Equals(key, StringComparison.OrdinalIgnoreCase) || k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)).ToList()) Registry.Remove(k); Save(); } }

    public bool RegistryKeyExists(string key)
    { lock (_lock) return Registry.Keys.Any(k => k.Equals(key, StringComparison.OrdinalIgnoreCase) || k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)); }

    public IReadOnlyList<string> GetRegistrySubKeys(string key)
    {
        // For key HKLM\S with stored keys HKLM\S\A\X and HKLM\S\B, each suffix after "HKLM\S\" is
        // cut at its first backslash, giving A and B once each.
        lock (_lock)
            return Registry.Keys.Where(k => k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase))
                .Select(k => k[(key.Length + 1)..].Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Вызывает действие для каждого корня из HiveRoots.</summary>
    public void ForEachUserHive(Action<string> action)
    {
        // With no HiveRoots, the action is not called.
        foreach (var hive in HiveRoots)
            action(hive);
    }

    public void CreateShortcut(ShortcutSpec spec)
    {
        lock (_lock) Shortcuts.Add(spec);
        // The shortcut is simulated as a small text file at spec.Path, so its directory must
        // already exist.
        File.WriteAllText(spec.Path, $"[dry-run shortcut]\ntarget={spec.Target}\nargs={spec.Arguments}\n");
        _log?.Info($"[dry-run] shortcut {spec.Path} -> {spec.Target} {spec.Arguments}");
    }

    public bool LocalUserExists(string name) { lock (_lock) return Users.ContainsKey(name); }
    public void CreateLocalUser(string name, string password) { lock (_lock) { Users[name] = password; Save(); } _log?.Info($"[dry-run] create user {name}"); }
    /// <summary>
    /// Passwords are kept and compared as plain strings with ordinal equality.
    /// </summary>
    public bool CheckPassword(string name, string password) { lock (_lock) return Users.TryGetValue(name, out var p) && p == password; }
    /// <summary>
    /// Secrets stay in memory only, and 0 is returned as the NTSTATUS success value.
    /// </summary>
    public int StoreLsaSecret(string key, string value) { lock (_lock) { LsaSecrets[key] = value; } return 0; }
    public void ScheduleDeleteAfterExit(IReadOnlyList<string> paths) { lock (_lock) DeleteAfterExit.AddRange(paths); _log?.Info("[dry-run] delete after exit: " + string.Join("; ", paths)); }

    /// <summary>
    /// Scaled ticks are truncated to a whole number.
    /// </summary>
    public void Sleep(TimeSpan t) { if (_sleepScale > 0) Thread.Sleep(TimeSpan.FromTicks((long)(t.Ticks * _sleepScale))); }

    // ---------- сохранение состояния между запусками ----------

    private void Save()
    {
        // Without a state file, nothing is persisted.
        if (_stateFile == null) return;
        // Values become JsonElement so that mixed value types serialize; only the registry, tasks
        // and users are written.
        var state = new State
        {
            Registry = Registry.ToDictionary(p => p.Key, p => p.Value.ToDictionary(v => v.Key, v => JsonSerializer.SerializeToElement(v.Value))),
            Tasks = [.. Tasks],
            Users = Users.ToDictionary(p => p.Key, p => p.Value),
        };
        // The full path gives a bare file name a directory, which is created if missing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFile))!);
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void Load(string file)
    {
        var state = JsonSerializer.Deserialize<State>(File.ReadAllText(file));
        if (state == null) return;
        // A loaded key replaces any in-memory key of the same name instead of merging its values.
        foreach (var p in state.Registry) Registry[p.Key] = p.Value.ToDictionary(v => v.Key, v => Unbox(v.Value));
        foreach (var t in state.Tasks) Tasks.Add(t);
        foreach (var u in state.Users) Users[u.Key] = u.Value;
    }

    private sealed class State
    {
        public Dictionary<string, Dictionary<string, JsonElement>> Registry { get; set; } = new();
        public List<string> Tasks { get; set; } = new();
        public Dictionary<string, string> Users { get; set; } = new();
    }

    /// <summary>
    /// Strings come back as string and numbers as int; a byte[] saved as a Base64 JSON string
    /// returns as that string, and a string[] returns as its raw JSON array text.
    /// </summary>
    private static object? Unbox(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetInt32(),
        _ => e.ToString(),
    };
}
