using Selbedex.Player.Setup.Engine;
using Selbedex.Player.Setup.Platform;

namespace Selbedex.Player.Setup.Tests;

/// <summary>A temporary folder with setup files that carry the stand-in payload, and a dry-run root.</summary>
public sealed class Sandbox : IDisposable
{
    public static readonly byte[] Stub = "MZ stand-in setup program"u8.ToArray();

    public string Root { get; } = Directory.CreateTempSubdirectory("selbedex-").FullName;
    public string DryRun => Path.Combine(Root, "dry");
    public InstallLayout Layout => InstallLayout.ForSandbox(DryRun);

    /// <summary>The state an earlier dry run left behind.</summary>
    public DryRunSystem State() => new(null, Path.Combine(DryRun, "dry-run-state.json"));

    /// <summary>Packs stubs/payload, with another version code if given, behind <see cref="Stub" />.</summary>
    public string Pack(int code = 100)
    {
        var payload = Path.Combine(Root, "payload-" + code);
        var from = StubsPayload();
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(payload, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to, true);
        }
        File.WriteAllText(Path.Combine(payload, "player", "version.json"),
            $$"""{"version_code": {{code}}, "version_name": "{{code / 100}}.{{code % 100 / 10}}.{{code % 10}}"}""");
        var stub = Path.Combine(Root, "stub.bin");
        File.WriteAllBytes(stub, Stub);
        var setup = Path.Combine(Root, $"setup-{code}.exe");
        PackSetup.Packer.Pack(stub, payload, setup);
        return setup;
    }

    /// <summary>Flips one byte inside the archive of a packed file.</summary>
    public static void Damage(string setup)
    {
        var bytes = File.ReadAllBytes(setup);
        bytes[Stub.Length + 40] ^= 0xFF;
        File.WriteAllBytes(setup, bytes);
    }

    private static string StubsPayload()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "payload")))
                return Path.Combine(dir.FullName, "stubs", "payload");
        throw new DirectoryNotFoundException("stubs/payload");
    }

    public void Dispose() => Directory.Delete(Root, true);
}
