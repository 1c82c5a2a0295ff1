/*
 * Reads the package's version.json. ReadDir finds and loads the file, and Parse checks that its
 * root is an object holding a positive Int32 version_code. If the name is missing, the code number
 * is used as the name. A missing file, an I/O or access error, or unusable JSON all give null
 * instead of an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Selbedex.Player.Setup.Engine;

/// <summary>Сведения о версии пакета (version.json)</summary>
public sealed record VersionInfo(int Code, string Name)
{
    public const string FileName = "version.json";

    /// <returns>Сведения или null, если файл не наш</returns>
    public static VersionInfo? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // The code must be a JSON number that fits Int32 and is above zero. 0, 1.5 and the
            // string "12" are all rejected.
            if (!root.TryGetProperty("version_code", out var code)
                || code.ValueKind != JsonValueKind.Number
                || !code.TryGetInt32(out var codeValue) || codeValue <= 0)
                return null;
            var name = root.TryGetProperty("version_name", out var nm) && nm.ValueKind == JsonValueKind.String
                ? nm.GetString() : null;
            // A missing or blank name falls back to the code, so {"version_code": 42} gives Name
            // "42".
            return new VersionInfo(codeValue, string.IsNullOrWhiteSpace(name) ? codeValue.ToString(CultureInfo.InvariantCulture) : name.Trim());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static VersionInfo? ReadDir(string dir)
    {
        try
        {
            var p = Path.Combine(dir, FileName);
            // Only I/O and access errors are caught below; any other exception reaches the caller.
            return File.Exists(p) ? Parse(File.ReadAllText(p)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Renders as the name followed by the code in brackets, for example "1.2.0 (42)".
    /// </summary>
    public override string ToString() => $"{Name} ({Code})";
}
