using Microsoft.Win32;

namespace Selbedex.Player.Setup.Platform;

/// <summary>
/// Value type that SetRegistryValue writes.
/// </summary>
public enum RegKind { DWord, String, Binary }

/// <summary>
/// Contract for the system operations setup needs. Registry keys are full paths starting with the
/// hive, as in Product.ArpKey.
/// </summary>
public interface ISystem
{
    bool IsAdministrator();

    /// <summary>
    /// True for the NT AUTHORITY\SYSTEM token.
    /// </summary>
    bool IsLocalSystem();

    string MachineName { get; }

    // Processes

    CommandResult Run(string exe, IReadOnlyList<string> args);
    /// <summary>
    /// Takes a process name such as Product.GuardProcess, not an executable file name.
    /// </summary>
    void KillProcesses(string name);
    void StartDetached(string exe, string arguments, string workingDirectory);

    // Registry

    object? GetRegistryValue(string key, string name);
    void SetRegistryValue(string key, string name, object value, RegKind kind);
    void DeleteRegistryValue(string key, string name);
    void DeleteRegistryKey(string key);
    bool RegistryKeyExists(string key);
    IReadOnlyList<string> GetRegistrySubKeys(string key);

    void ForEachUserHive(Action<string> action);

    // Shortcuts

    void CreateShortcut(ShortcutSpec spec);

    // Local accounts

    bool LocalUserExists(string name);
    void CreateLocalUser(string name, string password);
    bool CheckPassword(string name, string password);
    int StoreLsaSecret(string key, string value);

    // Filesystem

    void ScheduleDeleteAfterExit(IReadOnlyList<string> paths);
    void Sleep(TimeSpan t);
}
