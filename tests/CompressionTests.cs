/*
 * Checks Compression.ExtractFile against a zip built on the fly. Entries must land under the
 * destination, and a ../ entry must not escape it. Existing files stay unless overwrite is set,
 * and a missing zip is logged instead of thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using Quavilor.SecondScreen.Usb;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CompressionTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    private string MakeZip(string text)
    {
        var zipPath = Path.Combine(root, "package.zip");
        File.Delete(zipPath);
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // The directory entry and the ../ entry check how extraction handles folders and paths
            // that leave the destination.
            foreach (var name in new[] { "a.txt", "dir/", "dir/b.txt", "../escape.txt" })
            {
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                {
                    writer.Write(name.EndsWith("/") ? "" : text);
                }
            }
        }

        return zipPath;
    }

    [Fact]
    public void ExtractFileExtractsInsideTheFolderAndHonoursOverWrite()
    {
        var dest = Path.Combine(root, "out");

        Compression.ExtractFile(MakeZip("first"), dest, false);
        Assert.Equal("first", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal("first", File.ReadAllText(Path.Combine(dest, "dir", "b.txt")));
        Assert.False(File.Exists(Path.Combine(root, "escape.txt")));

        Compression.ExtractFile(MakeZip("second"), dest, false);
        Assert.Equal("first", File.ReadAllText(Path.Combine(dest, "a.txt")));

        Compression.ExtractFile(MakeZip("third"), dest, true);
        Assert.Equal("third", File.ReadAllText(Path.Combine(dest, "dir", "b.txt")));
    }

    [Fact]
    public void ExtractFileLogsAMissingZipInsteadOfThrowing()
    {
        var log = LogCapture.Of(() => Compression.ExtractFile(Path.Combine(root, "missing.zip"), Path.Combine(root, "out"), true));

        Assert.Contains("[Compression.ExtractFile] Exception : ", log);
    }
}
