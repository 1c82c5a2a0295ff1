namespace Selbedex.Player.Setup.Engine;

/// <summary>--silent: install or uninstall with no window; the result is the process exit code.</summary>
public static class SilentRunner
{
    public static int Run(SetupContext ctx)
    {
        var o = ctx.Options;
        try
        {
            if (!o.Uninstall && ctx.Payload is null)
            {
                ctx.Log.Error("cannot install: " + ctx.PayloadError);
                return ExitCode.PayloadMissing;
            }
            if (!ctx.System.IsAdministrator())
            {
                ctx.Log.Error("not running as administrator");
                return ExitCode.NotAdministrator;
            }
            var engine = new SetupEngine(ctx.Layout, ctx.System, ctx.Log);
            if (o.Uninstall) engine.Uninstall(o, ctx.SelfPath);
            else engine.Install(o, ctx.Payload!, ctx.PlanFor(o));
            return ExitCode.Ok;
        }
        catch (Exception e)
        {
            ctx.Log.Error(HumanErrors.Describe(e), e);
            return e is PayloadException ? ExitCode.PayloadMissing : ExitCode.Failed;
        }
    }
}
