using System.Net.Http.Headers;

namespace DashScope.Internal;

/// <summary>
/// API Key 解析与 URL 端点校验。
/// </summary>
internal static class DashScopeAuth
{
    /// <summary>百炼 API Key 的环境变量名。</summary>
    public const string EnvApiKeyVariable = "DASHSCOPE_API_KEY";

    /// <summary>
    /// 解析 API Key：
    /// <list type="number">
    ///   <item><description>显式传入的 <paramref name="apiKey"/> 优先；</description></item>
    ///   <item><description>否则回退到环境变量 <see cref="EnvApiKeyVariable"/>；</description></item>
    ///   <item><description>两者都为空时抛 <see cref="DashScopeErrorCode.ConfigInvalid"/>。</description></item>
    /// </list>
    /// </summary>
    /// <exception cref="DashScopeException">未提供 API Key（<see cref="DashScopeErrorCode.ConfigInvalid"/>）。</exception>
    public static string ResolveApiKey(string? apiKey)
    {
        // A whitespace-only explicit key counts as absent, so the environment variable is used
        // instead.
        var resolved = string.IsNullOrWhiteSpace(apiKey)
            ? Environment.GetEnvironmentVariable(EnvApiKeyVariable)
            : apiKey;
        if (string.IsNullOrWhiteSpace(resolved))
        {
            throw new DashScopeException(DashScopeErrorCode.ConfigInvalid,
                "未提供 API Key：请设置 Options.ApiKey，或配置环境变量 " + EnvApiKeyVariable + "。");
        }
        // The key is trimmed because it goes straight into the Authorization header: "  sk-x "
        // becomes "sk-x".
        return resolved.Trim();
    }

    /// <summary>
    /// 校验服务端地址为百炼协议。（老 NLS 长连接网关不支持）。
    /// </summary>
    /// <exception cref="DashScopeException">地址无效（<see cref="DashScopeErrorCode.IllegalParam"/>）。</exception>
    public static void EnsureDashScopeUrl(string url)
    {
        // A case-insensitive substring match over the whole URL string; the host is not parsed, so
        // the word may appear anywhere, including the path.
        if (!url.Contains("dashscope", StringComparison.OrdinalIgnoreCase)
            && !url.Contains("maas", StringComparison.OrdinalIgnoreCase))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam,
                "本 SDK 仅支持百炼(DashScope)协议，不支持老 NLS 网关。url 需为 dashscope.aliyuncs.com"
                + " 或 {WorkspaceId}.{region}.maas.aliyuncs.com 形式。");
        }
    }
}
