namespace LightExplorer.Tests;

/// <summary>A fresh temporary folder, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("le-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}
