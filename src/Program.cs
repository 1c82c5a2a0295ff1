/*
 * Decides how the setup program runs from its command line. Main parses the arguments, builds a
 * SetupContext, and then takes one of three paths. It can extract the payload to a directory, run
 * the silent installer, or start the Avalonia window. The window receives the context and any
 * startup error through static SetupApp properties, and SetupApp's ExitCode becomes the process
 * result.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Selbedex.Player.Setup.Engine;
using Selbedex.Player.Setup.Ui;

namespace Selbedex.Player.Setup;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var (options, parseError) = CommandLine.Parse(args);
        // The silent flag is read from the raw arguments, so it still applies when Parse fails and
        // returns no options. Leading dashes or slashes are stripped and case is ignored, so "/Q"
        // and "--silent" both match.
        bool silent = args.Any(a =>
        {
            string t = a.TrimStart('-', '/').ToLowerInvariant();
            return t == "silent" || t == "s" || t == "quiet" || t == "q" || t == "verysilent";
        });
        options ??= new SetupOptions { Silent = silent };

        using SetupContext ctx = SetupContext.Create(options, Environment.ProcessPath);
        // Если разбор аргументов не удался — это установка по умолчанию, но с ошибкой:
        // пишем её в журнал, а тихий режим откажет внятным кодом выхода 2.
        if (parseError is not null)
        {
            ctx.Log.Error(parseError + "\n" + CommandLine.Usage);
            if (options.Silent)
            {
                return ExitCode.BadArguments;
            }
        }
        // Extraction is checked before silent mode, so it takes precedence when both are
        // requested.
        if (options.ExtractTo is not null)
        {
            return Extract(ctx, options.ExtractTo);
        }
        if (options.Silent && parseError is null)
        {
            return SilentRunner.Run(ctx);
        }

        // These must be set before the lifetime starts. StartWithClassicDesktopLifetime blocks
        // until the window closes, and only then is ExitCode read.
        SetupApp.Context = ctx;
        SetupApp.StartupError = parseError is null ? null : parseError + "\n\n" + CommandLine.Usage;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return SetupApp.ExitCode;
    }

    // Вытащить полезную нагрузку в каталог; контейнер проверяется.
    private static int Extract(SetupContext ctx, string dir)
    {
        try
        {
            if (ctx.Payload is null)
            {
                ctx.Log.Error(ctx.PayloadError ?? "no payload");
                Console.Error.WriteLine(ctx.PayloadError ?? "no payload");
                return ExitCode.PayloadMissing;
            }

            // The payload is verified before extraction, so a damaged payload ends in the catch
            // block with Failed and nothing is written.
            ctx.Payload.Verify();
            ctx.Payload.ExtractTo(dir);
            Console.WriteLine($"payload {ctx.Payload.Version}: sha256 ok, {ctx.Payload.UncompressedBytes} bytes extracted to {dir}; " +
                              $"stub {ctx.Payload.Location.StubLength} bytes");
            return ExitCode.Ok;
        }
        catch (Exception ex)
        {
            ctx.Log.Error("extract failed", ex);
            Console.Error.WriteLine(ex);
            return ExitCode.Failed;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<SetupApp>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
