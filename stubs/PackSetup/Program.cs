// Stand-in for the release build step that appends the player bundle to the setup program.
// Writes [setup program][ZIP of the payload folder][archive length Int64 LE · SHA-256 of the archive · "SBXPAYLD"].
using System.IO.Compression;
using System.Security.Cryptography;

namespace PackSetup;

public static class Packer
{
    public static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("PackSetup <setup program> <payload folder> <output file>");
            return 2;
        }
        Pack(args[0], args[1], args[2]);
        Console.WriteLine($"{args[2]}: {new FileInfo(args[2]).Length} bytes");
        return 0;
    }

    public static void Pack(string setupExe, string payloadDir, string output)
    {
        var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(payloadDir, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
        var archive = zip.ToArray();
        using var to = File.Create(output);
        using (var from = File.OpenRead(setupExe)) from.CopyTo(to);
        to.Write(archive);
        to.Write(BitConverter.GetBytes((long)archive.Length));
        to.Write(SHA256.HashData(archive));
        to.Write("SBXPAYLD"u8);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(output, File.GetUnixFileMode(setupExe));
    }
}
