/*
 * Builds Windows Task Scheduler XML by hand for two tasks. Guard and TimeResync each build their
 * trigger, principal, settings and action fragments as raw string literals, and Wrap joins them
 * into one Task document under the scheduler namespace. Each fragment ends with an empty line
 * before its closing quotes, which leaves a trailing newline so the joined pieces stay on separate
 * lines. Values put into the XML pass through X for escaping. Save writes the text as UTF-16,
 * which matches the encoding Wrap declares.
 */
using System;
using System.Globalization;
using System.Security;

namespace Selbedex.Player.Setup.Engine;

/// <summary>XML-описания задач планировщика Windows.</summary>
public static class TaskXml
{
    private const string Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>Задача сторожа плеера: запуск при входе в систему (пользователя киоска или любого
    /// из группы «Пользователи»), перезапуск при сбое каждую минуту</summary>
    public static string Guard(string guardExe, string? kioskUser = null)
    {
        // With a named user, the task fires on that user's logon and runs with that user's
        // interactive token. Without one, the logon trigger has no UserId and the principal names
        // a group id instead.
        var hasUser = !string.IsNullOrWhiteSpace(kioskUser);
        var triggers = hasUser
            ? $"""
                  <LogonTrigger>
                    <Enabled>true</Enabled>
                    <UserId>{X(kioskUser!)}</UserId>
                  </LogonTrigger>

              """
            : """
                  <LogonTrigger>
                    <Enabled>true</Enabled>
                  </LogonTrigger>

              """;
        var principal = hasUser
            ? $"""
                    <UserId>{X(kioskUser!)}</UserId>
                    <LogonType>InteractiveToken</LogonType>
                    <RunLevel>HighestAvailable</RunLevel>

              """
            : """
                    <GroupId>S-1-5-32-545</GroupId>
                    <RunLevel>HighestAvailable</RunLevel>

              """;
        // IgnoreNew keeps a second copy of the guard from starting while one is running. PT0S
        // removes the run-time limit, and RestartOnFailure retries once a minute, up to 999 times.
        const string settings = """
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>true</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
                <IdleSettings>
                  <StopOnIdleEnd>false</StopOnIdleEnd>
                  <RestartOnIdle>false</RestartOnIdle>
                </IdleSettings>
                <AllowStartOnDemand>true</AllowStartOnDemand>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
                <RunOnlyIfIdle>false</RunOnlyIfIdle>
                <WakeToRun>false</WakeToRun>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>4</Priority>
                <RestartOnFailure>
                  <Interval>PT1M</Interval>
                  <Count>999</Count>
                </RestartOnFailure>

            """;
        // The working directory comes from the exe path through DirOf. An exe path without a
        // directory part gives an empty element.
        var actions = $"""
                <Exec>
                  <Command>{X(guardExe)}</Command>
                  <WorkingDirectory>{X(DirOf(guardExe))}</WorkingDirectory>
                </Exec>

            """;
        return Wrap(
            description: "SELBEDEX Player: guard starts and supervises the player (CYROTRA)",
            triggers: triggers,
            principal: principal,
            settings: settings,
            actions: actions);
    }

    /// <summary>Синхронизация часов: w32tm /resync /force при загрузке (задержка 2 мин) и каждые
    /// 6 часов, от имени S-1-5-18</summary>
    public static string TimeResync(string systemRoot, DateTime today)
    {
        // The start boundary is always midnight of the given day, with no UTC offset, written with
        // invariant culture and a literal "T". The six-hour repetition counts from that boundary.
        var start = today.Date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        var triggers = $"""
                <BootTrigger>
                  <Enabled>true</Enabled>
                  <Delay>PT2M</Delay>
                </BootTrigger>
                <TimeTrigger>
                  <Repetition>
                    <Interval>PT6H</Interval>
                    <StopAtDurationEnd>false</StopAtDurationEnd>
                  </Repetition>
                  <StartBoundary>{start}</StartBoundary>
                  <Enabled>true</Enabled>
                </TimeTrigger>

            """;
        const string principal = """
                  <UserId>S-1-5-18</UserId>
                  <RunLevel>HighestAvailable</RunLevel>

            """;
        const string settings = """
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <StartWhenAvailable>true</StartWhenAvailable>
                <Enabled>true</Enabled>
                <ExecutionTimeLimit>PT5M</ExecutionTimeLimit>

            """;
        // Trailing separators are trimmed first so the joined path has a single backslash. For
        // example, "C:\Windows\" becomes "C:\Windows\System32\w32tm.exe".
        var actions = $"""
                <Exec>
                  <Command>{X(systemRoot.TrimEnd('\\', '/') + @"\System32\w32tm.exe")}</Command>
                  <Arguments>/resync /force</Arguments>
                </Exec>

            """;
        return Wrap(
            description: "SELBEDEX: resync clock at boot and every 6 hours (CYROTRA)",
            triggers: triggers,
            principal: principal,
            settings: settings,
            actions: actions);
    }

    /// <summary>Сохраняет XML задачи в UTF-16 — для schtasks /XML</summary>
    public static void Save(string path, string xml)
        => System.IO.File.WriteAllText(path, xml, System.Text.Encoding.Unicode);

    /// <summary>
    /// The fragments are pasted in unescaped, so callers must already have run their values through
    /// X; only the description is escaped here. The principal id "Author" matches the Actions
    /// Context attribute, which is how the actions are tied to that principal.
    /// </summary>
    private static string Wrap(string description, string triggers, string principal, string settings, string actions)
        => $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="{Ns}">
              <RegistrationInfo>
                <Author>CYROTRA</Author>
                <Description>{X(description)}</Description>
              </RegistrationInfo>
              <Triggers>

            """ + triggers + """
              </Triggers>
              <Principals>
                <Principal id="Author">

            """ + principal + """
                </Principal>
              </Principals>
              <Settings>

            """ + settings + """
              </Settings>
              <Actions Context="Author">

            """ + actions + """
              </Actions>
            </Task>

            """;

    /// <summary>
    /// Returns the text before the last slash, so "C:\P\guard.exe" gives "C:\P". A path with no
    /// slash, or whose only slash is the first character, gives "".
    /// </summary>
    private static string DirOf(string path)
    {
        var slash = path.LastIndexOfAny(['\\', '/']);
        return slash > 0 ? path[..slash] : "";
    }

    /// <summary>
    /// SecurityElement.Escape turns &amp;, &lt;, &gt;, quotes and apostrophes into entities. A null
    /// result becomes "".
    /// </summary>
    private static string X(string s) => SecurityElement.Escape(s) ?? "";
}
