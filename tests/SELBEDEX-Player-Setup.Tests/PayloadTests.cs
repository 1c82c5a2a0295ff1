using Selbedex.Player.Setup.Engine;
using Xunit;

namespace Selbedex.Player.Setup.Tests;

public class PayloadTests
{
    [Fact]
    public void Packed_payload_opens_verifies_extracts_and_gives_back_its_stub()
    {
        using var s = new Sandbox();
        using var payload = Payload.Open(s.Pack());

        Assert.Equal(new VersionInfo(100, "1.0.0"), payload.Version);
        Assert.Equal(Sandbox.Stub.Length, payload.Location.StubLength);
        payload.Verify();
        var dir = Path.Combine(s.Root, "out");
        payload.ExtractTo(dir);
        Assert.True(File.Exists(Path.Combine(dir, "player", "Selbedex.Player.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "guard", "Selbedex.Player.Guard.exe")));
        Assert.Equal(payload.UncompressedBytes, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length));
        payload.WriteStub(Path.Combine(s.Root, "uninstaller.exe"));
        Assert.Equal(Sandbox.Stub, File.ReadAllBytes(Path.Combine(s.Root, "uninstaller.exe")));
    }

    [Fact]
    public void Changed_archive_byte_fails_verification()
    {
        using var s = new Sandbox();
        var setup = s.Pack();
        Sandbox.Damage(setup);
        using var payload = Payload.Open(setup);
        Assert.Throws<PayloadException>(() => payload.Verify());
    }

    [Fact]
    public void File_without_trailer_or_without_version_file_is_no_payload()
    {
        using var s = new Sandbox();
        var plain = Path.Combine(s.Root, "plain.exe");
        File.WriteAllBytes(plain, new byte[4096]);
        Assert.Throws<PayloadException>(() => Payload.Open(plain));

        var foreign = Path.Combine(s.Root, "foreign");
        Directory.CreateDirectory(Path.Combine(foreign, "player"));
        File.WriteAllText(Path.Combine(foreign, "player", "readme.txt"), "no version here");
        PackSetup.Packer.Pack(plain, foreign, Path.Combine(s.Root, "foreign.exe"));
        Assert.Throws<PayloadException>(() => Payload.Open(Path.Combine(s.Root, "foreign.exe")));
    }
}
