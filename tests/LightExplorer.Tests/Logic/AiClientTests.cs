using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using LauncherAvalonia;
using LauncherAvalonia.Services;

namespace LightExplorer.Tests.Logic;

/// <summary>Runs stubs/ai-endpoint/ai_stub.py on a free loopback port for the tests of one class.</summary>
public sealed class AiStub : IDisposable
{
    readonly Process _proc;
    public string Endpoint { get; }

    public AiStub()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "LightExplorer.slnx"))) dir = dir.Parent!;
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(dir.FullName, "stubs", "ai-endpoint", "ai_stub.py"), "--port", "0", "--models", "text-b,text-a,vision-1" })
            psi.ArgumentList.Add(a);
        _proc = Process.Start(psi)!;
        Endpoint = _proc.StandardOutput.ReadLine()!.Replace("listening on ", "");
    }

    public void Dispose() { _proc.Kill(); _proc.Dispose(); }
}

// AiConfig.Current is shared, so these tests stay in one class.
public sealed class AiClientTests : IClassFixture<AiStub>
{
    readonly AiStub _stub;

    public AiClientTests(AiStub stub)
    {
        _stub = stub;
        var c = AiConfig.Current;
        (c.Endpoint, c.ApiKey, c.Model, c.VisionModel, c.TimeoutSeconds) = (stub.Endpoint, "test-key", "text-a", "vision-1", 10);
    }

    [Fact]
    public async Task AskSendsThePromptToTheTextModelAndSettingsAreSaved()
    {
        Assert.Equal("[text-a] 收到 11 字：用一句话回复：连接正常", await AiClient.AskAsync("用一句话回复：连接正常"));
        AiConfig.Save();
        Assert.Contains(_stub.Endpoint, File.ReadAllText(AiConfig.FilePath));
        AiConfig.Current.ApiKey = "";
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AiClient.AskAsync("hi"));
        Assert.Contains("ApiKey", ex.Message);
    }

    [Fact]
    public async Task VisionAskSendsTheImageAsADataUrl()
    {
        // The PNG signature and IHDR chunk of a 3×2 image are all the stub reads.
        byte[] png = [0x89, .. "PNG\r\n\x1a\n"u8, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, 3, 0, 0, 0, 2, 8, 6, 0, 0, 0];
        var reply = await AiClient.VisionAskAsync("读图", png);
        Assert.Equal($"[vision-1] 收到 2 字：读图\n图片 image/png 3x2，{png.Length} 字节", reply);
        AiConfig.Current.VisionModel = " ";
        Assert.Equal("", await AiClient.VisionAskAsync("读图", png));
    }

    [Fact]
    public async Task NonSuccessStatusTimeoutAndMalformedJsonFailWithMessages()
    {
        AiConfig.Current.Model = "missing-model";
        var status = await Assert.ThrowsAsync<HttpRequestException>(() => AiClient.AskAsync("hi"));
        Assert.Contains("404", status.Message);
        Assert.Contains("missing-model", status.Message);

        using var silent = RawServer(null);
        (AiConfig.Current.Endpoint, AiConfig.Current.TimeoutSeconds) = (silent.Url, 1);
        await Assert.ThrowsAsync<TimeoutException>(() => AiClient.AskAsync("hi"));

        using var garbage = RawServer("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 9\r\nConnection: close\r\n\r\n{\"choices");
        AiConfig.Current.Endpoint = garbage.Url;
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => AiClient.AskAsync("hi"));
        Assert.Contains("JSON", bad.Message);
    }

    /// <summary>A loopback socket that answers every connection with the given bytes, or never answers.</summary>
    static RawListener RawServer(string? response)
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    if (response is null) continue;
                    var stream = client.GetStream();
                    await stream.ReadAsync(new byte[65536]);
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(response));
                    client.Close();
                }
            }
            catch (Exception) { }
        });
        return new RawListener(listener);
    }

    sealed class RawListener(TcpListener listener) : IDisposable
    {
        public string Url => $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/v1";
        public void Dispose() => listener.Stop();
    }
}
