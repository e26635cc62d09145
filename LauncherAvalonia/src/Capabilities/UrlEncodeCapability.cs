/*
 * Percent-encodes the "input" argument with Uri.EscapeDataString and returns the encoded string as
 * a text result.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace LauncherAvalonia.Capabilities;

public class UrlEncodeCapability : Capability
{
    public override string Id => "tool.url_encode";
    public override string Title => "URL 编码";
    public override string Description => "URL-encode (percent-encode) 输入";
    public override string Category => "编码";
    public override string[] Keywords => new[] { "url", "encode", "percent", "转义", "编码" };

    /// <summary>
    /// Spaces and reserved characters are escaped, so "a b&amp;c" becomes "a%20b%26c".
    /// </summary>
    public override Task<CapabilityResult> ExecuteAsync(JsonElement args) =>
        Task.FromResult(CapabilityResult.Text(Uri.EscapeDataString(GetStr(args, "input"))));
}
