using System.Formats.Tar;
using System.IO.Compression;
using LauncherAvalonia;

namespace LightExplorer.Tests.Logic;

public class ArchiveCreationTests
{
    static (string File, string Folder) Sources(string root)
    {
        string file = Path.Combine(root, "note.txt");
        File.WriteAllText(file, "hello 你好");
        string folder = Path.Combine(root, "proj");
        Directory.CreateDirectory(Path.Combine(folder, "sub", "empty"));
        File.WriteAllText(Path.Combine(folder, ".hidden"), "dot");
        File.WriteAllBytes(Path.Combine(folder, "sub", "data.bin"), Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7 % 251)).ToArray());
        return (file, folder);
    }

    [Theory]
    [InlineData(ArchiveFormat.Zip, ArchiveCompressionLevel.Fast)]
    [InlineData(ArchiveFormat.SevenZip, ArchiveCompressionLevel.Normal)]
    [InlineData(ArchiveFormat.TarGz, ArchiveCompressionLevel.Maximum)]
    public async Task CreatesAnArchiveThatExtractsBackToTheSameFiles(ArchiveFormat format, ArchiveCompressionLevel level)
    {
        using var tmp = new TempDir();
        var (file, folder) = Sources(tmp.Path);
        string dest = ArchiveCreation.NormalizeDestination(Path.Combine(tmp.Path, "out", "pack.zip"), format);
        var reports = new List<ArchiveCreationProgress>();
        var result = await ArchiveCreation.CreateAsync([file, folder], new ArchiveCreationOptions(dest, format, level),
            new SyncProgress<ArchiveCreationProgress>(reports.Add));

        Assert.Equal((dest, 6), (result.DestinationPath, result.EntryCount));
        Assert.True(reports[0].Preparing);
        Assert.Equal(1, reports[^1].Fraction);
        Assert.Equal([dest], Directory.GetFiles(Path.GetDirectoryName(dest)!));
        ArchiveExtraction.Test(dest);
        string back = Path.Combine(tmp.Path, "back");
        await ArchiveExtraction.ExtractAsync(dest, back, null, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(back, "note.txt")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "sub", "data.bin")), File.ReadAllBytes(Path.Combine(back, "proj", "sub", "data.bin")));
        Assert.Equal("dot", File.ReadAllText(Path.Combine(back, "proj", ".hidden")));
        Assert.True(Directory.Exists(Path.Combine(back, "proj", "sub", "empty")));
    }

    [Fact]
    public void DestinationGetsTheFormatsExtension()
    {
        Assert.Equal("/d/a.zip", ArchiveCreation.NormalizeDestination(" /d/a.tar.gz ", ArchiveFormat.Zip));
        Assert.Equal("/d/a.tar.gz", ArchiveCreation.NormalizeDestination("/d/a.TGZ", ArchiveFormat.TarGz));
        Assert.Equal("/d/a.b.7z", ArchiveCreation.NormalizeDestination("/d/a.b", ArchiveFormat.SevenZip));
        Assert.Equal("/d/.zip.7z", ArchiveCreation.NormalizeDestination("/d/.zip", ArchiveFormat.SevenZip));
        Assert.Equal("", ArchiveCreation.NormalizeDestination("  ", ArchiveFormat.Zip));
        Assert.Throws<IOException>(() => ArchiveCreation.NormalizeDestination("/d/", ArchiveFormat.Zip));
    }

    [Fact]
    public async Task CancelledOrFailedCreationLeavesNoFile()
    {
        using var tmp = new TempDir();
        var (file, folder) = Sources(tmp.Path);
        string dest = Path.Combine(tmp.Path, "out", "pack.7z");
        using var cts = new CancellationTokenSource();
        var options = new ArchiveCreationOptions(dest, ArchiveFormat.SevenZip, ArchiveCompressionLevel.Fast);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ArchiveCreation.CreateAsync([file, folder], options,
            new SyncProgress<ArchiveCreationProgress>(p => { if (p.CompletedEntries > 0) cts.Cancel(); }), cts.Token));
        await Assert.ThrowsAsync<FileNotFoundException>(() => ArchiveCreation.CreateAsync([file, Path.Combine(tmp.Path, "gone")], options));
        Assert.Empty(Directory.GetFiles(Path.Combine(tmp.Path, "out")));
    }

    internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

public class ArchiveExtractionSafetyTests
{
    [Fact]
    public async Task AbsoluteEntriesLinksAndDamagedArchivesAreRefused()
    {
        using var tmp = new TempDir();
        string abs = Path.Combine(tmp.Path, "abs.zip");
        using (var zip = ZipFile.Open(abs, ZipArchiveMode.Create))
        {
            using var w = new StreamWriter(zip.CreateEntry("/tmp/abs-entry.txt").Open());
            w.Write("x");
        }
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => ArchiveExtraction.ExtractAsync(abs, Path.Combine(tmp.Path, "o1"), null, CancellationToken.None));
        Assert.Contains("不安全的路径", ex.Message);

        string up = Path.Combine(tmp.Path, "up.zip");
        using (var zip = ZipFile.Open(up, ZipArchiveMode.Create))
        {
            using var w = new StreamWriter(zip.CreateEntry("../escaped.txt").Open());
            w.Write("x");
        }
        ex = await Assert.ThrowsAsync<InvalidDataException>(() => ArchiveExtraction.ExtractAsync(up, Path.Combine(tmp.Path, "o0"), null, CancellationToken.None));
        Assert.Contains("不安全的路径", ex.Message);
        Assert.False(File.Exists(Path.Combine(tmp.Path, "escaped.txt")));

        string link = Path.Combine(tmp.Path, "link.tar");
        using (var tar = new TarWriter(File.Create(link)))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, "evil") { LinkName = "/etc/passwd" });
        ex = await Assert.ThrowsAsync<InvalidDataException>(() => ArchiveExtraction.ExtractAsync(link, Path.Combine(tmp.Path, "o2"), null, CancellationToken.None));
        Assert.Contains("链接", ex.Message);
        Assert.False(File.Exists(Path.Combine(tmp.Path, "o2", "evil")));

        string damaged = Path.Combine(tmp.Path, "damaged.zip");
        using (var zip = ZipFile.Open(damaged, ZipArchiveMode.Create))
        {
            using var s = zip.CreateEntry("big.bin").Open();
            s.Write(Enumerable.Range(0, 100_000).Select(i => (byte)(i * 31 % 253)).ToArray());
        }
        var bytes = File.ReadAllBytes(damaged);
        for (int i = 200; i < 400; i++) bytes[i] ^= 0x5A;
        File.WriteAllBytes(damaged, bytes);
        Assert.ThrowsAny<Exception>(() => ArchiveExtraction.Test(damaged));
    }

    [Fact]
    public async Task CancelledExtractionLeavesNoPartialFile()
    {
        using var tmp = new TempDir();
        string zipPath = Path.Combine(tmp.Path, "big.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using var s = zip.CreateEntry("big.bin", CompressionLevel.NoCompression).Open();
            s.Write(new byte[2_000_000]);
        }
        string outDir = Path.Combine(tmp.Path, "out");
        using var cts = new CancellationTokenSource();
        var progress = new ArchiveCreationTests.SyncProgress<ArchiveExtraction.Progress>(p => { if (p.Fraction > 0) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ArchiveExtraction.ExtractAsync(zipPath, outDir, progress, cts.Token));
        Assert.Empty(Directory.GetFileSystemEntries(outDir));
    }
}
