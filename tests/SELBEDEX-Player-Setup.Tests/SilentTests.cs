/*
 * Runs the setup program end to end by calling Program.Main with command-line switches. Each test
 * works in its own Sandbox, whose dry-run root takes the changes, and then checks exit codes. It
 * reads back the results through Sandbox.State, the paths in Sandbox.Layout and the setup log.
 * Runs made in one test share a dry-run root, so each run sees what the runs before it left. A few
 * tests build a SetupContext directly to reach planning and the administrator check.
 */
using Selbedex.Player.Setup.Engine;
using Selbedex.Player.Setup.Platform;
using Xunit;

namespace Selbedex.Player.Setup.Tests;

public class SilentTests
{
    private static int Setup(params string[] args) => Program.Main(args);

    [Fact]
    public void Silent_install_puts_everything_in_place()
    {
        using var s = new Sandbox();
        var code = Setup("--silent", "--no-kiosk", "--server", "https://screens.example/", "--payload", s.Pack(), "--dry-run", s.DryRun);

        Assert.Equal(ExitCode.Ok, code);
        var state = s.State();
        // Pack() defaults to version code 100, which version.json renders as 100/100, 100%100/10,
        // 100%10, giving 1.0.0; the files are expected under VersionDir(100).
        Assert.Equal("1.0.0", state.GetRegistryValue(Product.ArpKey, "DisplayVersion"));
        Assert.Contains(Product.GuardTaskName, state.Tasks);
        Assert.Contains("https://screens.example/", File.ReadAllText(s.Layout.SettingsPath));
        Assert.True(File.Exists(s.Layout.ShortcutPath));
        // The installed uninstaller must equal exactly the stub bytes handed to the packer, not
        // the whole packed setup file.
        Assert.Equal(Sandbox.Stub, File.ReadAllBytes(s.Layout.UninstallerExe));
        Assert.True(File.Exists(Path.Combine(s.Layout.VersionDir(100), Product.PlayerExeName)));
        Assert.Contains("=== install done", File.ReadAllText(s.Layout.SetupLog));
    }

    [Fact]
    public void Silent_uninstall_keeps_data_unless_purged()
    {
        using var s = new Sandbox();
        var setup = s.Pack();
        Assert.Equal(ExitCode.Ok, Setup("--silent", "--no-kiosk", "--payload", setup, "--dry-run", s.DryRun));

        Assert.Equal(ExitCode.Ok, Setup("--uninstall", "--silent", "--dry-run", s.DryRun));
        var state = s.State();
        Assert.False(state.RegistryKeyExists(Product.ArpKey));
        Assert.Empty(state.Tasks);
        Assert.False(Directory.Exists(s.Layout.ProductDir));
        Assert.False(File.Exists(s.Layout.ShortcutPath));
        Assert.True(File.Exists(s.Layout.SettingsPath));

        // Installs again so the purge run acts on a complete install and not just on the settings
        // left behind.
        Assert.Equal(ExitCode.Ok, Setup("--silent", "--no-kiosk", "--payload", setup, "--dry-run", s.DryRun));
        Assert.Equal(ExitCode.Ok, Setup("--uninstall", "--silent", "--purge-data", "--dry-run", s.DryRun));
        Assert.False(Directory.Exists(s.Layout.DataRoot));
    }

    [Fact]
    public void Exit_codes_tell_bad_arguments_damaged_payload_and_missing_rights()
    {
        using var s = new Sandbox();
        Assert.Equal(ExitCode.BadArguments, Setup("--silent", "--no-such-switch", "--dry-run", s.DryRun));

        var setup = s.Pack();
        Sandbox.Damage(setup);
        // Damage flips a byte just past the stub, inside the archive, so the run ends with
        // PayloadMissing and neither the ARP key nor the guard executable appears.
        Assert.Equal(ExitCode.PayloadMissing, Setup("--silent", "--payload", setup, "--dry-run", s.DryRun));
        Assert.False(s.State().RegistryKeyExists(Product.ArpKey));
        Assert.False(File.Exists(s.Layout.GuardExe));
        // Leaving out --payload altogether gives the same exit code.
        Assert.Equal(ExitCode.PayloadMissing, Setup("--silent", "--dry-run", s.DryRun));

        // Administrator is settable on the dry-run system, so the rights check can be made to fail
        // without touching the real account.
        using var ctx = SetupContext.Create(new SetupOptions { Silent = true, PayloadPath = s.Pack(), DryRunRoot = s.DryRun }, null);
        ((DryRunSystem)ctx.System).Administrator = false;
        Assert.Equal(ExitCode.NotAdministrator, SilentRunner.Run(ctx));
        Assert.NotNull(ctx.InstallBlocker());
    }

    [Fact]
    public void Extract_unpacks_a_sound_payload_and_writes_nothing_from_a_damaged_one()
    {
        using var s = new Sandbox();
        var setup = s.Pack();
        var dir = Path.Combine(s.Root, "out");
        Assert.Equal(ExitCode.Ok, Setup("--extract-to", dir, "--payload", setup, "--dry-run", s.DryRun));
        Assert.True(File.Exists(Path.Combine(dir, "player", "version.json")));

        Sandbox.Damage(setup);
        var none = Path.Combine(s.Root, "none");
        // From a damaged archive, extraction returns Failed rather than PayloadMissing, and the
        // target folder is never created.
        Assert.Equal(ExitCode.Failed, Setup("--extract-to", none, "--payload", setup, "--dry-run", s.DryRun));
        Assert.False(Directory.Exists(none));
    }

    [Fact]
    public void A_second_run_reads_the_installed_version_back_and_plans_accordingly()
    {
        using var s = new Sandbox();
        Assert.Equal(ExitCode.Ok, Setup("--silent", "--no-kiosk", "--no-start", "--payload", s.Pack(), "--dry-run", s.DryRun));
        // Detect rebuilds the installed product from the layout and the dry-run state left by the
        // run above.
        Assert.Equal(new InstalledProduct(true, 100, "1.0.0", false), InstalledProduct.Detect(s.Layout, s.State()));

        using var same = SetupContext.Create(new SetupOptions { PayloadPath = s.Pack(), DryRunRoot = s.DryRun }, null);
        // Code 100 matches the installed version and plans Repair; code 200, rendered 2.0.0, plans
        // Upgrade.
        Assert.Equal(SetupMode.Repair, same.PlanFor(same.Options).Mode);
        using var newer = SetupContext.Create(new SetupOptions { PayloadPath = s.Pack(200), DryRunRoot = s.DryRun }, null);
        var plan = newer.PlanFor(newer.Options);
        Assert.Equal(SetupMode.Upgrade, plan.Mode);
        Assert.Contains("Установлена версия 1.0.0. Обновить до 2.0.0", plan.Headline);
    }

    [Fact]
    public void A_failed_upgrade_turns_the_stopped_guard_back_on()
    {
        using var s = new Sandbox();
        Assert.Equal(ExitCode.Ok, Setup("--silent", "--no-kiosk", "--payload", s.Pack(), "--dry-run", s.DryRun));
        var broken = s.Pack(200);
        Sandbox.Damage(broken);

        Assert.Equal(ExitCode.PayloadMissing, Setup("--silent", "--no-kiosk", "--payload", broken, "--dry-run", s.DryRun));
        var log = File.ReadAllText(s.Layout.SetupLog);
        // Keeps only the log after the last /DISABLE entry, so the checks below see only the task
        // commands issued after the failed upgrade stopped the guard.
        var after = log[log.LastIndexOf("/DISABLE", StringComparison.Ordinal)..];
        Assert.Contains("/Change /TN \"SELBEDEX Player Guard\" /ENABLE -> exit 0", after);
        Assert.Contains("/Run /TN \"SELBEDEX Player Guard\" -> exit 0", after);
    }

    [Fact]
    public void Dry_run_state_file_may_be_a_plain_file_name()
    {
        // A bare file name is resolved against the current directory; the GUID keeps separate runs
        // apart, and the finally block removes the file.
        var name = $"dry-run-state-{Guid.NewGuid():N}.json";
        try
        {
            new DryRunSystem(null, name).CreateLocalUser("kiosk", "secret");
            // A second instance opened on the same file finds the user, so the state persists
            // through the file.
            Assert.True(new DryRunSystem(null, name).CheckPassword("kiosk", "secret"));
        }
        finally { File.Delete(name); }
    }
}
