/*
 * Converts text to Base64 and back through its UTF-8 bytes. Each capability reads the "input"
 * argument and wraps the outcome in a CapabilityResult. The decoder returns an error result for
 * malformed input instead of letting the exception escape.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LauncherAvalonia.Capabilities;

public class Base64EncodeCapability : Capability
{
    public override string Id => "tool.base64_encode";
    public override string Title => "Base64 编码";
    public override string Description => "把文本编码为 Base64";
    public override string Category => "编码";
    public override string[] Keywords => new[] { "base64", "encode", "编码", "b64" };

    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        string input = GetStr(args, "input");
        // The text is turned into UTF-8 bytes first, so "é" becomes the two bytes C3 A9 and
        // encodes as "w6k=".
        return Task.FromResult(CapabilityResult.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(input))));
    }
}

public class Base64DecodeCapability : Capability
{
    public override string Id => "tool.base64_decode";
    public override string Title => "Base64 解码";
    public override string Description => "把 Base64 字符串解码成文本";
    public override string Category => "编码";
    public override string[] Keywords => new[] { "base64", "decode", "解码", "b64" };

    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        // Trimming drops surrounding spaces or a trailing newline, which FromBase64String would
        // otherwise reject.
        string input = GetStr(args, "input").Trim();
        try
        {
            byte[] bytes = Convert.FromBase64String(input);
            return Task.FromResult(CapabilityResult.Text(Encoding.UTF8.GetString(bytes)));
        }
        catch (Exception ex)
        {
            // Any exception from decoding, such as a bad length or an illegal character, becomes
            // an error result carrying the exception message.
            return Task.FromResult(CapabilityResult.Error("不是有效的 Base64: " + ex.Message));
        }
    }
}
