/*
 * Keeps every log line in memory and, when a path is given and usable, appends it to that file as
 * well. At construction, a file over 5 MB is moved to ".old", replacing any earlier one. Write
 * stamps each line and holds one lock while adding it to the list and appending it to the file, so
 * both stay in the same order across threads. A file error at construction turns file logging off;
 * an error on a single line only drops that line from the file.
 */
namespace Selbedex.Player.Setup.Engine;

using System.Globalization;

/// <summary>
/// Install log: kept in memory and, when possible, appended to a file.
/// </summary>
public sealed class SetupLog
{
    private readonly object _lock = new();
    private readonly List<string> _lines = new();

    public SetupLog(string? path)
    {
        Path = path;
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var fi = new FileInfo(path);
            if (fi.Exists && fi.Length > 5 * 1024 * 1024)
                File.Move(path, path + ".old", overwrite: true); // one generation kept
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Path = null; // file logging is best-effort, every step still sees the in-memory log
        }
    }

    public string? Path { get; private set; }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// logging.
    /// </summary>
    public IReadOnlyList<string> Lines { get { lock (_lock) return _lines.ToList(); } }

    public void Info(string msg) => Write("INFO", msg);
    public void Warn(string msg) => Write("WARN", msg);
    public void Error(string msg, Exception? e = null) => Write("ERROR", e is null ? msg : $"{msg}: {e}");

    private void Write(string level, string msg)
    {
        // Local time, in a culture-independent format.
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {level} {msg}";
        lock (_lock)
        {
            _lines.Add(line);
            if (Path is null) return;
            // A failed append leaves Path set, so the next line tries the file again.
            try { File.AppendAllText(Path, line + Environment.NewLine); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* in-memory only */ }
        }
    }
}
