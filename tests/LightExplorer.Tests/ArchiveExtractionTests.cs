using System.IO.Compression;
using LauncherAvalonia;

namespace LightExplorer.Tests;

public class ArchiveExtractionTests
{
    [Fact]
    public async Task ExtractsZipAndRefusesEntryEscapingDestination()
    {
        using var tmp = new TempDir();
        string good = Path.Combine(tmp.Path, "good.zip");
        using (var zip = ZipFile.Open(good, ZipArchiveMode.Create))
        {
            using var w = new StreamWriter(zip.CreateEntry("dir/a.txt").Open());
            w.Write("hello");
        }
        string outDir = Path.Combine(tmp.Path, "out");
        await ArchiveExtraction.ExtractAsync(good, outDir, null, CancellationToken.None);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(outDir, "dir", "a.txt")));
        ArchiveExtraction.Test(good);

        string evil = Path.Combine(tmp.Path, "evil.zip");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
        {
            using var w = new StreamWriter(zip.CreateEntry("../escaped.txt").Open());
            w.Write("x");
        }
        string evilOut = Path.Combine(tmp.Path, "evilout");
        await Assert.ThrowsAnyAsync<Exception>(() => ArchiveExtraction.ExtractAsync(evil, evilOut, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(tmp.Path, "escaped.txt")));
    }
}
