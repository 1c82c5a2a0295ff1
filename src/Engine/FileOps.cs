/*
 * Deletes, moves, copies and measures directory trees for setup, retrying deletions that hit a
 * lock or a permission error. DeleteDir and DeleteFile loop, waiting one second through
 * ISystem.Sleep between tries, and let the error escape once the attempt count is used up.
 * ReplaceDir builds on DeleteDir: it clears the target, then tries a move, and falls back to
 * CopyTree plus deletion of the source only when the roots differ.
 */
using System;
using System.IO;
using System.Linq;
using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Engine;

/// <summary>File helpers that retry when a file or folder is briefly locked or access is denied.</summary>
internal static class FileOps
{
    public static void DeleteDir(string path, ISystem sys, int attempts = 6)
    {
        // The loop has no exit test: it ends by return, or when the filter stops matching at i ==
        // attempts and the exception propagates; with the default 6 that is five sleeps, then the
        // sixth failure is thrown.
        for (var i = 1; ; i++)
            try
            {
                if (!Directory.Exists(path)) return;
                // Read-only files inside the tree would make the recursive delete fail, so their
                // flag is cleared first.
                ClearReadOnly(path);
                Directory.Delete(path, true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && i < attempts)
            {
                sys.Sleep(TimeSpan.FromSeconds(1));
            }
    }

    public static void DeleteFile(string path, ISystem sys, int attempts = 6)
    {
        for (var i = 1; ; i++)
            try
            {
                if (!File.Exists(path)) return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && i < attempts)
            {
                sys.Sleep(TimeSpan.FromSeconds(1));
            }
    }

    /// <summary>Replaces <paramref name="to" /> with the directory <paramref name="from" /> - a move when both
    /// live on the same volume, a copy otherwise.</summary>
    public static void ReplaceDir(string from, string to, ISystem sys)
    {
        // Directory.Move needs the target absent and its parent present.
        DeleteDir(to, sys);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        try
        {
            Directory.Move(from, to);
        }
        catch (IOException) when (!SameRoot(from, to))
        {
            // Reached only across different roots (for example C:\ to D:\), where a move cannot
            // work; an IOException on the same root is rethrown.
            CopyTree(from, to);
            DeleteDir(from, sys);
        }
    }

    public static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Folders are created first so empty subfolders are reproduced too.
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)), true);
    }

    /// <summary>
    /// A missing folder counts as 0 bytes; otherwise file lengths are summed over all subfolders.
    /// </summary>
    public static long DirSize(string path) => !Directory.Exists(path) ? 0 : Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    public static bool IsEmptyDir(string path) => Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any();

    /// <summary>
    /// Paths are made absolute first, so "c:\a" and relative "C:\b" on drive C compare equal.
    /// </summary>
    private static bool SameRoot(string a, string b) => string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    private static void ClearReadOnly(string dir)
    {
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var a = File.GetAttributes(f);
            if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a & ~FileAttributes.ReadOnly);
        }
    }
}
