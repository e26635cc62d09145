using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LauncherAvalonia.Services;

namespace LauncherAvalonia;

/// <summary>
/// Client of an OpenAI-compatible service: the model list from GET {Endpoint}/models, answers
/// from POST {Endpoint}/chat/completions, images sent as base64 data URLs. Settings come from
/// AiConfig.Current.
/// </summary>
public static class AiClient
{
    // One client for all calls; each call sets its own time limit from the settings.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public sealed record ModelListResult(bool Ok, string? Error, IReadOnlyList<string> Models);

    /// <summary>Never throws: a failure comes back as Ok=false with the message in Error.</summary>
    public static async Task<ModelListResult> ListModelsAsync(string endpoint, string apiKey, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Url(endpoint, "models"));
            string body = await SendAsync(req, apiKey, ct).ConfigureAwait(false);
            var data = Parse(body)["data"] as JsonArray
                ?? throw new InvalidDataException("AI 服务的模型列表缺少 data 数组。");
            var models = data.Select(x => (string?)x?["id"]).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!)
                .Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            return new ModelListResult(true, null, models);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new ModelListResult(false, ex.Message, []);
        }
    }

    /// <summary>Asks the text model; throws with a user-facing message on any failure.</summary>
    public static Task<string> AskAsync(string prompt, CancellationToken ct = default)
    {
        var c = AiConfig.Current;
        if (string.IsNullOrWhiteSpace(c.Model)) throw new InvalidOperationException("未配置文本模型，请在「AI 设置」中填写。");
        return ChatAsync(c.Model, prompt, ct);
    }

    /// <summary>Asks the vision model about a PNG; "" when no vision model is configured.</summary>
    public static async Task<string?> VisionAskAsync(string prompt, byte[] png, CancellationToken ct = default)
    {
        var c = AiConfig.Current;
        if (string.IsNullOrWhiteSpace(c.VisionModel)) return "";
        var content = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = prompt },
            new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) }
            }
        };
        return await ChatAsync(c.VisionModel, content, ct).ConfigureAwait(false);
    }

    private static async Task<string> ChatAsync(string model, JsonNode content, CancellationToken ct)
    {
        var c = AiConfig.Current;
        var payload = new JsonObject
        {
            ["model"] = model.Trim(),
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = content } }
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, Url(c.Endpoint, "chat/completions"))
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        var reply = Parse(await SendAsync(req, c.ApiKey, ct).ConfigureAwait(false))["choices"]?[0]?["message"]?["content"];
        // Some services answer content as a list of parts; their text parts are joined.
        return reply switch
        {
            JsonValue v when v.TryGetValue(out string? s) => s,
            JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"] ?? "")),
            _ => throw new InvalidDataException("AI 服务的回复缺少 choices[0].message.content。")
        };
    }

    private static string Url(string endpoint, string route)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) throw new InvalidOperationException("未配置 AI Endpoint，请在「AI 设置」中填写。");
        var url = endpoint.Trim().TrimEnd('/') + "/" + route;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("AI Endpoint 不是有效的 http(s) 地址：" + endpoint.Trim());
        return url;
    }

    private static async Task<string> SendAsync(HttpRequestMessage req, string apiKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("未配置 ApiKey，请在「AI 设置」中填写。");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        int seconds = Math.Max(1, AiConfig.Current.TimeoutSeconds);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TimeSpan.FromSeconds(seconds));
        try
        {
            using var resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                string detail = "";
                try { detail = (string?)JsonNode.Parse(body)?["error"]?["message"] ?? ""; } catch (JsonException) { }
                if (detail.Length == 0) detail = body.Length > 200 ? body[..200] : body;
                throw new HttpRequestException($"AI 服务返回 {(int)resp.StatusCode} {resp.ReasonPhrase}：{detail}".TrimEnd('：'), null, resp.StatusCode);
            }
            return body;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"AI 服务在 {seconds} 秒内没有回应。");
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            throw new HttpRequestException($"无法连接 AI 服务 {req.RequestUri}：{ex.Message}", ex);
        }
    }

    private static JsonNode Parse(string body)
    {
        try { return JsonNode.Parse(body) ?? throw new InvalidDataException("AI 服务的回复为空。"); }
        catch (JsonException ex) { throw new InvalidDataException("AI 服务的回复不是有效的 JSON。", ex); }
    }
}
