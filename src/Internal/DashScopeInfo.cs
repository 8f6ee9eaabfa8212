/*
 * Builds the values the SDK sends to identify itself during the WebSocket handshake: a client tag
 * and a user-agent string. The user-agent combines the assembly version, OS platform, runtime
 * major version and OS architecture. Version is computed once during type initialization. It must
 * stay declared above UserAgent, because static field initializers run in textual order.
 */
using System.Reflection;
using System.Runtime;

namespace DashScope.Internal;

/// <summary>
/// DashScope SDK 自描述信息（<c>x-dashscope-sdk-client</c> 与 <c>user-agent</c> 头值）。
/// </summary>
internal static class DashScopeInfo
{
    /// <summary>SDK 自描述头的名称。</summary>
    public const string SdkClientHeader = "x-dashscope-sdk-client";

    /// <summary><c>x-dashscope-sdk-client</c> 头值：<c>csharp-sdk/&lt;版本&gt;/&lt;通道和模态&gt;</c>。</summary>
    public static string SdkClient => "csharp-sdk/" + Version + "/audio";

    /// <summary>当前 SDK 版本号（优先读 <c>AssemblyInformationalVersion</c>，取 <c>+</c>（git sha）之前的部分）。</summary>
    public static readonly string Version = ResolveVersion();

    /// <summary>百炼 <c>user-agent</c>。</summary>
    public static readonly string UserAgent = $"dashscope/nui-csharp;version/{Version};platform/{Platform};framework/net{Environment.Version.Major};arch/{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";

    /// <summary>运行平台标识（<c>linux</c>/<c>windows</c>/<c>macos</c>）。</summary>
    private static string Platform =>
        OperatingSystem.IsMacOS() ? "macos" :
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsLinux() ? "linux" : "unknown";
    /// <summary>
    /// Drops build metadata after the first '+', so an informational version of 1.2.3+abc123 gives
    /// 1.2.3. A missing or empty attribute falls back to 0.0.0.
    /// </summary>
    private static string ResolveVersion()
    {
        var informational = typeof(DashScopeInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(informational))
        {
            return "0.0.0";
        }
        var plus = informational.IndexOf('+', StringComparison.Ordinal);
        return plus >= 0 ? informational[..plus] : informational;
    }
}
