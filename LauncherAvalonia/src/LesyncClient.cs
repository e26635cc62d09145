/*
 * Talks to a login backend over HTTP through one shared client. LoginAsync posts credentials and
 * turns the JSON reply into a LoginResult, MeAsync checks a bearer token, and SendAsync sends any
 * authenticated request. LoginAsync and MeAsync report failures through their return values
 * instead of throwing, while SendAsync throws. TryError pulls the server's "error" text out of a
 * failed reply for both LoginAsync and SendAsync.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia;

// 官方服务器 LeSync 登录接口的客户端:用账户名和密码登录,取得 token 及其过期时间。
public static class LesyncClient
{
    /// <summary>
    /// A 20-second timeout surfaces as TaskCanceledException, which LoginAsync reports as a
    /// timeout.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Ok is true only when a non-empty token came back; on failure the other fields are empty or
    /// zero and Error holds the message.
    /// </summary>
    public sealed record LoginResult(bool Ok, string Username, string Token, long Exp, string Error);

    public static async Task<LoginResult> LoginAsync(string baseUrl, string user, string pass,
        CancellationToken ct = default)
    {
        string url = baseUrl.TrimEnd('/') + "/api/login";
        try
        {
            var resp = await _http.PostAsJsonAsync(url, new { username = user, password = pass }, ct).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A missing or null token becomes "", the username falls back to the name passed
                // in, and exp stays 0 unless it is a JSON number that fits in a long.
                string tok = root.TryGetProperty("token", out var te) ? (te.GetString() ?? "") : "";
                string un = root.TryGetProperty("username", out var ue) ? (ue.GetString() ?? user) : user;
                long exp = root.TryGetProperty("exp", out var ee) && ee.ValueKind == JsonValueKind.Number
                    && ee.TryGetInt64(out var ex) ? ex : 0;
                // A 2xx reply without a token still counts as a failed login.
                if (string.IsNullOrEmpty(tok)) return new LoginResult(false, "", "", 0, "服务器未返回 token");
                return new LoginResult(true, un, tok, exp, "");
            }
            // Prefers the server's error text and otherwise names the numeric status, such as 401.
            string msg = TryError(body) ?? $"服务器返回 {(int)resp.StatusCode}";
            return new LoginResult(false, "", "", 0, msg);
        }
        catch (TaskCanceledException)
        {
            // Cancelling ct also lands here, so it is reported as a timeout too.
            return new LoginResult(false, "", "", 0, "连接超时,请检查网络或后端地址");
        }
        catch (HttpRequestException ex)
        {
            return new LoginResult(false, "", "", 0, "无法连接后端: " + ex.Message);
        }
        catch (Exception ex)
        {
            return new LoginResult(false, "", "", 0, "登录出错: " + ex.Message);
        }
    }

    // GET /api/me:校验 token,成功时返回该账户的用户名,否则返回 null。
    public static async Task<string?> MeAsync(string baseUrl, string token, CancellationToken ct = default)
    {
        // Any exception, such as a non-JSON body or cancellation, gives null, the same result as a
        // rejected token.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/api/me");
            req.Headers.Add("Authorization", "Bearer " + token);
            var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("username", out var ue) ? ue.GetString() : null;
        }
        catch { return null; }
    }

    // 带 Bearer token 发送请求(可选 JSON 正文),返回响应文本;失败时抛出 HttpRequestException。
    public static async Task<string> SendAsync(HttpMethod method, string url, string token, object? body,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Add("Authorization", "Bearer " + token);
        // Content is attached only when body is non-null, so such requests carry no JSON body.
        if (body != null) req.Content = JsonContent.Create(body);
        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(TryError(text) ?? $"服务器返回 {(int)resp.StatusCode}");
        return text;
    }

    /// <summary>
    /// Returns null when the body is not JSON, its root is not an object, or it has no "error"
    /// property.
    /// </summary>
    private static string? TryError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch { }
        return null;
    }
}
