namespace Selbedex.Player.Setup.Engine;

/// <summary>How a run ended: warnings for the done screen, whether the player runs now, and whether
/// kiosk settings wait for a reboot to take effect.</summary>
public sealed record SetupResult(IReadOnlyList<string> Warnings, bool PlayerStarted, bool RebootRecommended);

/// <summary>A step failed in a way the operator can act on (no space, protected folder...).</summary>
public sealed class SetupException : Exception
{
    public SetupException(string userMessage, Exception? inner = null) : base(userMessage, inner) { }
}

/// <summary>English exception messages turned into plain Russian —the operator never sees an English stack.</summary>
public static class HumanErrors
{
    /// <summary>
    /// Order matters: the IOException cases with an HResult come before the general IOException,
    /// and SetupException's own text is shown as is.
    /// </summary>
    public static string Describe(Exception e) => e switch
    {
        SetupException s => s.Message,
        PayloadException p => "Установщик повреждён — вероятно, файл скачался не полностью. " +
                              "Скачайте SELBEDEX-Player-Setup заново и запустите ещё раз.",
        UnauthorizedAccessException => "Нет доступа к папкам программы. " +
                                       "Запустите установщик от имени администратора (правая кнопка мыши → «Запуск от имени администратора»).",
        IOException io when io.HResult is ErrorHandleDiskFull or ErrorDiskFull =>
            "Недостаточно места на диске C:. Для установки нужно около 400 МБ свободного места.",
        IOException io when io.HResult is ErrorSharingViolation or ErrorLockViolation =>
            "Файлы плеера заняты другой программой. Перезагрузите компьютер и запустите установщик снова.",
        IOException =>
            "Не удалось записать файлы плеера на диск. Перезагрузите компьютер и попробуйте снова.",
        OperationCanceledException => "Установка прервана.",
        _ => "Непредвиденная ошибка установки.",
    };

    /// <summary>
    /// These are Win32 error codes in HRESULT form (0x8007xxxx), which is how IOException.HResult
    /// carries them on Windows.
    /// </summary>
    private const int ErrorDiskFull = unchecked((int)0x80070070); // HRESULT_FROM_WIN32(ERROR_DISK_FULL)
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    private const int ErrorSharingViolation = unchecked((int)0x80070020);
    private const int ErrorLockViolation = unchecked((int)0x80070021);
}
