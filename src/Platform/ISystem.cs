using System.Runtime.Versioning;

namespace Selbedex.Player.Setup.Platform;

public sealed record CommandResult(int ExitCode, string Output)
{
    /// <summary>
    /// Only exit code zero counts as success.
    /// </summary>
    public bool Ok => ExitCode == 0;
}

/// <summary>
/// Доступ установщика к операционной системе.
/// Фазы установки зависят только от этого контракта.
/// Registry keys are full paths starting with the hive, as in Product.ArpKey.
/// </summary>
public interface ISystem
{
    bool IsAdministrator();
    /// <summary>true, если процесс выполняется от имени SYSTEM.</summary>
    /// <remarks>True for the NT AUTHORITY\SYSTEM token.</remarks>
    bool IsLocalSystem();
    /// <summary>
    /// The dry-run implementation always returns the fixed name "DRYRUN-PC".
    /// </summary>
    string MachineName { get; }

    /// <summary>Выполняет программу и возвращает код выхода и вывод.</summary>
    CommandResult Run(string exe, params IReadOnlyList<string> args);

    /// <summary>
    /// The process is identified by name only, not by path.
    /// Takes a process name such as Product.GuardProcess, not an executable file name.
    /// </summary>
    void KillProcesses(string name);
    /// <summary>Старт процесса без ожидания.</summary>
    void StartDetached(string exe, string arguments, string workingDirectory);

    /// <summary>Чтение значения реестра: значение или null.</summary>
    object? GetRegistryValue(string key, string name);
    /// <summary>Запись значения реестра: value — string, string[], int или byte[].</summary>
    void SetRegistryValue(string key, string name, object value, RegKind kind);
    /// <summary>
    /// In the dry-run implementation, removing the last value leaves the key reported as existing.
    /// </summary>
    void DeleteRegistryValue(string key, string name);
    /// <summary>Удаление ветки и её дерева.</summary>
    void DeleteRegistryKey(string key);
    bool RegistryKeyExists(string key);
    /// <summary>
    /// Only names one level below the key are returned, without duplicates, compared
    /// case-insensitively.
    /// </summary>
    IReadOnlyList<string> GetRegistrySubKeys(string key);
    /// <summary>Вызывает действие для абсолютного пути ветки каждого
    /// подключённого профиля (HKEY_USERS\SID).</summary>
    void ForEachUserHive(Action<string> action);
    /// <summary>
    /// The dry-run implementation creates a placeholder file at Path, so the directory must exist.
    /// </summary>
    void CreateShortcut(ShortcutSpec spec);

    bool LocalUserExists(string name);
    /// <summary>Создаёт обычного пользователя без прав администратора.</summary>
    void CreateLocalUser(string name, string password);
    /// <summary>
    /// The dry-run implementation compares the password with the stored one exactly.
    /// </summary>
    bool CheckPassword(string name, string password);
    /// <summary>Сохраняет LSA-секрет. Возвращает NTSTATUS.</summary>
    int StoreLsaSecret(string key, string value);
    /// <summary>Отложенное удаление после выхода (для удаления самого себя).</summary>
    void ScheduleDeleteAfterExit(IReadOnlyList<string> paths);

    /// <summary>
    /// All waits go through this method so the dry-run implementation can scale or skip them.
    /// </summary>
    void Sleep(TimeSpan t);
}

/// <summary>
/// Value type that SetRegistryValue writes.
/// This gives the expected value type for each kind: String and ExpandString take string,
/// MultiString takes string[], DWord takes int, Binary takes byte[].
/// </summary>
public enum RegKind { String, ExpandString, MultiString, DWord, Binary }

public sealed record ShortcutSpec(string Path, string Target, string Arguments, string? WorkingDirectory, string? IconPath, string? Description);
