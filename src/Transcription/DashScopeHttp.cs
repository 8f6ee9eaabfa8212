/*
 * Wraps one HttpClient. NewRequest builds a message with the bearer key, workspace, user-agent and
 * SDK client headers, and the caller may attach content such as JsonContent before passing the
 * message to SendAsStringAsync. That method returns the body on a success status and otherwise
 * throws DashScopeException; FromHttp lifts the code, message and request_id from a JSON error
 * body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DashScope.Internal;

namespace DashScope.Transcription;

/// <summary>HTTP 请求/响应辅助，统一注入 workspace、UA 与错误映射。</summary>
internal sealed class DashScopeHttp : IDisposable
{
    public HttpClient Client { get; }

    public DashScopeHttp(TimeSpan timeout)
    {
        // Pooled connections are retired once they are five minutes old, so a long-lived instance
        // reconnects periodically.
        Client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) });
        // When this timeout expires, the send throws TaskCanceledException, which is mapped below
        // to ConnectionTimeout.
        Client.Timeout = timeout;
    }

    public HttpRequestMessage NewRequest(HttpMethod method, Uri url, string? apiKey, string? workspaceId)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, url);
        // The Authorization and workspace headers are left out when their value is null or empty.
        // TryAddWithoutValidation skips header format checks.
        if (!string.IsNullOrEmpty(apiKey))
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        }
        if (!string.IsNullOrEmpty(workspaceId))
        {
            request.Headers.TryAddWithoutValidation("X-DashScope-WorkSpace", workspaceId);
        }
        request.Headers.TryAddWithoutValidation("user-agent", DashScopeInfo.UserAgent);
        request.Headers.TryAddWithoutValidation(DashScopeInfo.SdkClientHeader, DashScopeInfo.SdkClient);
        return request;
    }

    /// <summary>发送请求并返回响应体文本；失败时转成统一的异常类型。</summary>
    public async Task<string> SendAsStringAsync(HttpRequestMessage request, CancellationToken ct, string? context = null)
    {
        HttpResponseMessage response;
        try
        {
            response = await Client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new DashScopeException(DashScopeErrorCode.HttpSendFailed, "HTTP 请求失败" + Suffix(context) + ": " + e.Message, innerException: e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancellation requested through ct propagate unchanged; only other
            // cancellations are converted.
            throw new DashScopeException(DashScopeErrorCode.ConnectionTimeout, "HTTP 请求超时" + Suffix(context), innerException: e);
        }

        // Disposing the response here covers both the success return and the error throw below.
        using (response)
        {
            string body;
            try
            {
                body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any read failure, including cancellation through ct, is wrapped as
                // HttpReceiveFailed.
                throw new DashScopeException(DashScopeErrorCode.HttpReceiveFailed, "读取 HTTP 响应失败" + Suffix(context) + ": " + e.Message, innerException: e);
            }
            // The body is read before the status check so that FromHttp can extract the server's
            // error details.
            if (!response.IsSuccessStatusCode)
            {
                throw FromHttp((int)response.StatusCode, body, context);
            }
            return body;
        }
    }

    /// <summary>根据 HTTP 状态码与响应体构造错误；服务端有 code/message 时原样透传。</summary>
    public static DashScopeException FromHttp(int statusCode, string body, string? context)
    {
        string? serverCode = null;
        string? serverMessage = null;
        string? requestId = null;
        try
        {
            // Only a JSON object is inspected. Arrays, scalars and non-JSON text leave all three
            // fields null.
            if (JsonNode.Parse(body) is JsonObject obj)
            {
                serverCode = JsonRead.AsString(JsonRead.Prop(obj, "code"));
                serverMessage = JsonRead.AsString(JsonRead.Prop(obj, "message"));
                requestId = JsonRead.AsString(JsonRead.Prop(obj, "request_id"));
            }
        }
        catch
        {
            // 非 JSON 响应体保持裸文本。
        }
        // Without a server message, the raw body stands in, cut to 256 characters; a
        // 1000-character HTML page yields its first 256.
        serverMessage ??= body.Length > 256 ? body[..256] : body;
        // 401 and 403 map to AuthFailed. Every other non-success status maps to HttpServerError.
        int code = statusCode == 401 || statusCode == 403 ? DashScopeErrorCode.AuthFailed : DashScopeErrorCode.HttpServerError;
        // For example, status 500, context "query" and message "busy" give "HTTP 500（query）:
        // busy".
        return new DashScopeException(code, $"HTTP {statusCode}{Suffix(context)}: {serverMessage}", serverCode, serverMessage, requestId: requestId);
    }

    private static string Suffix(string? context) => context is null ? string.Empty : "（" + context + "）";

    public static StringContent JsonContent(string json)
    {
        // The initializer replaces the charset-bearing header that UTF-8 StringContent would set
        // with a bare application/json.
        return new StringContent(json, Encoding.UTF8, "application/json")
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
        };
    }

    /// <summary>解析任意 JSON 文本为节点；非法 JSON 返回 <see langword="null"/>（交由调用方统一报错）。</summary>
    public static JsonNode? ParseJson(string body)
    {
        try
        {
            // JSON text that is the literal null also returns null.
            return JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static DashScopeException InvalidResponse(string what, string body) =>
        new DashScopeException(DashScopeErrorCode.HttpResponseInvalid, what + ": 响应不是合法 JSON 或缺少必需字段。原文: " + body[..Math.Min(256, body.Length)]);

    public void Dispose() => Client.Dispose();
}
