/*
 * Collects every install and uninstall choice in one immutable record and fills it from the
 * command line. Parse walks the arguments in order. It turns each switch into a `with` copy of the
 * record and takes a switch's value through Next. The server address is checked by
 * NormalizeServerUrl, and the kiosk user and password are checked as a pair once the loop ends.
 * Bad input comes back as an error text in the result tuple, not as an exception.
 */
using System;
using System.Collections.Generic;

namespace Selbedex.Player.Setup.Engine;

/// <summary>Все параметры установки/удаления — один объект, который лаунчер передаёт движку.</summary>
public sealed record SetupOptions
{
    public bool Silent { get; init; } = false;
    public bool Uninstall { get; init; } = false;

    /// <summary>
    /// Parse replaces this only with a value that NormalizeServerUrl accepted, so a value set from
    /// the command line always ends with a slash.
    /// </summary>
    public string ServerUrl { get; init; } = Product.DefaultServerUrl;

    public bool Autostart { get; init; } = true;
    public bool Kiosk { get; init; } = true;
    public bool Shortcut { get; init; } = true;

    /// <summary>
    /// Parse trims the user name but stores the password exactly as given, so spaces inside the
    /// password are kept.
    /// </summary>
    public string? KioskUser { get; init; } = null;
    public string? KioskPassword { get; init; } = null;

    public bool PurgeData { get; init; } = false;   // удалить С:\ProgramData\SELBEDEX целиком
    public bool NoStart { get; init; } = false;     // не запускать плеер после установки

    /// <summary>Файл из командной строки вместо встроенного.</summary>
    public string? PayloadPath { get; init; } = null;
    /// <summary>Песочница для репетиции без настоящих служб и задач.</summary>
    public string? DryRunRoot { get; init; } = null;
    /// <summary>Куда распаковать пакет.</summary>
    public string? ExtractTo { get; init; } = null;

    /// <summary>
    /// The user must be non-blank, but the password only has to be non-empty. For example, user
    /// "kiosk" with password " " gives true, while password "" gives false.
    /// </summary>
    public bool AutoLogon => !string.IsNullOrWhiteSpace(KioskUser) && !string.IsNullOrEmpty(KioskPassword);
}

/// <summary>Разбор командной строки.</summary>
public static class CommandLine
{
    /// <summary>
    /// Parse also accepts --payload, --dry-run, --extract-to and the short aliases, which this text
    /// does not list.
    /// </summary>
    public const string Usage = """
        SELBEDEX-Player-Setup.exe [--silent] [--server URL] [--no-autostart] [--no-kiosk] [--no-shortcut]
                                  [--kiosk-user NAME --kiosk-password PASS] [--no-start]
        SELBEDEX-Player-Setup.exe --uninstall [--silent] [--purge-data]
        Журнал: %ProgramData%\SELBEDEX\Setup\setup.log. Коды выхода: 0 — успех, 1 — ошибка,
        2 — неверные параметры, 3 — нет прав администратора, 4 — установщик повреждён.
        """;

    /// <returns>Разобранные параметры и текст ошибки (null при успехе)</returns>
    public static (SetupOptions? Options, string? Error) Parse(IReadOnlyList<string> args)
    {
        // The loop starts from the record defaults, and each switch makes a new copy. A repeated
        // switch therefore overrides the earlier one, so "--server A --server B" keeps B.
        SetupOptions o = new();
        for (var i = 0; i < args.Count; i++)
        {
            var raw = args[i];
            // "--" is tested before "-" so that "--silent" becomes "silent" and not "-silent".
            // "/S" and "-q" lose one character. An argument with no prefix gets a null key and is
            // rejected.
            var key = raw.StartsWith("--", StringComparison.Ordinal) ? raw[2..]
                : (raw.StartsWith('-') || raw.StartsWith('/')) ? raw[1..] : null;
            if (key is null) return (null, $"Неизвестный параметр: {raw}");

            // Matching ignores case, so "/SILENT" and "--Silent" both set Silent. The short forms
            // also work with two dashes, as in "--q".
            switch (key.ToLowerInvariant())
            {
                case "silent": case "quiet": case "verysilent": case "q": case "s": o = o with { Silent = true }; break;
                case "uninstall": case "u": o = o with { Uninstall = true }; break;
                case "purge-data": o = o with { PurgeData = true }; break;
                case "no-kiosk": o = o with { Kiosk = false }; break;
                case "no-autostart": o = o with { Autostart = false }; break;
                case "no-shortcut": o = o with { Shortcut = false }; break;
                case "no-start": o = o with { NoStart = true }; break;
                case "server":
                    {
                        // Next moves i past the value, so the value is not read again as a switch.
                        // The value is taken as written even if it begins with "--".
                        var v = Next(args, ref i);
                        var normalized = v is null ? null : NormalizeServerUrl(v);
                        // The message shows the raw value, or a placeholder when the switch was
                        // the last argument.
                        if (normalized is null) return (null, $"--server: нужен адрес вида https://device.example.com/ (получено: {v ?? "ничего"})");
                        o = o with { ServerUrl = normalized };
                        break;
                    }
                case "kiosk-user":
                    {
                        var v = Next(args, ref i);
                        if (string.IsNullOrWhiteSpace(v)) return (null, "--kiosk-user: нужно имя пользователя");
                        o = o with { KioskUser = v.Trim() };
                        break;
                    }
                case "kiosk-password":
                    {
                        var v = Next(args, ref i);
                        // Only a missing value is rejected here. An empty string is stored, and
                        // AutoLogon then stays false.
                        if (v is null) return (null, "--kiosk-password: нужен пароль");
                        o = o with { KioskPassword = v };
                        break;
                    }
                case "payload":
                    {
                        var v = Next(args, ref i);
                        if (string.IsNullOrWhiteSpace(v)) return (null, "--payload: нужен путь к файлу");
                        o = o with { PayloadPath = v };
                        break;
                    }
                case "dry-run":
                    {
                        var v = Next(args, ref i);
                        if (string.IsNullOrWhiteSpace(v)) return (null, "--dry-run: нужен каталог-песочница");
                        o = o with { DryRunRoot = v };
                        break;
                    }
                case "extract-to":
                    {
                        var v = Next(args, ref i);
                        if (string.IsNullOrWhiteSpace(v)) return (null, "--extract-to: нужен каталог");
                        o = o with { ExtractTo = v };
                        break;
                    }
                default:
                    return (null, $"Неизвестный параметр: {raw}");
            }
        }
        // This check runs after the loop, so the order of the two switches does not matter. A
        // password without a user is an error, but a user without a password is accepted, with
        // AutoLogon false.
        return !string.IsNullOrEmpty(o.KioskPassword) && string.IsNullOrWhiteSpace(o.KioskUser)
            ? (null, "--kiosk-password без --kiosk-user") : (o, null);
    }

    /// <summary>Адрес вида «схема://хост/» или null; слэш в конце добавляется.</summary>
    public static string? NormalizeServerUrl(string? raw)
    {
        var s = raw?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        return Uri.TryCreate(s, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
               && uri.Host.Length > 0
            ? (s.EndsWith('/') ? s : s + "/")
            : null;
    }

    /// <summary>
    /// At the end of the list it returns null and leaves i unchanged, and each caller turns that
    /// null into its own error message.
    /// </summary>
    private static string? Next(IReadOnlyList<string> args, ref int i)
        => i + 1 < args.Count ? args[++i] : null;
}
