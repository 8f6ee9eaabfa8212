/*
 * Produces realtime client event frames as JSON text and summarizes server failure details. Simple
 * and Build both open one object and write event_id and type first through WriteHead. Any body
 * fields follow at the same level, so a body callback must write properties only, never a new
 * root. FailureReason reads optional keys with the null-tolerant JsonRead helpers and joins the
 * ones that are present.
 */
using System.Text.Json;

namespace DashScope.Internal;

/// <summary>
/// Realtime 客户端事件帧构建。每帧带 SDK 生成的 32 位 <c>event_id</c>（协议强制），
/// 事件体写进同一对象——不得另起 <c>context</c> 之类的包装键（协议无 context 字段，
/// <c>extra_body</c> 亦拒收该键，整轮会话因此无法建立）。
/// </summary>
internal static class QwenEventFrames
{
    /// <summary>无事件体的极简帧（<c>session.finish</c>）。</summary>
    public static string Simple(string type) => JsonBuilder.Build(writer =>
    {
        writer.WriteStartObject();
        WriteHead(writer, type);
        writer.WriteEndObject();
    });

    /// <summary>构建带事件体的协议帧。</summary>
    public static string Build(string type, Action<Utf8JsonWriter> writeBody) => JsonBuilder.Build(writer =>
    {
        writer.WriteStartObject();
        WriteHead(writer, type);
        writeBody(writer);
        writer.WriteEndObject();
    });

    /// <summary>
    /// 从终态服务端事件（<c>response.done.response</c> 或 <c>session.updated.session</c>）中提取服务端
    /// 给出的失败详情，形如 <c>type=...; reason=...; error_code=...; error_message=...</c>。
    /// <para>
    /// 只采集既有键（<c>status_details</c> 为标量时整体作值 + 其内部的 <c>type/reason/message/error</c> +
    /// 顶层 <c>error</c> 子对象 + <c>incomplete_details.reason</c>），其他键忽略。
    /// </para>
    /// </summary>
    public static string? FailureReason(System.Text.Json.Nodes.JsonNode? response)
    {
        var parts = new List<string>(4);
        // status_details may be a scalar or an object: AsString handles the scalar case and the
        // Prop calls handle the object case, each returning null for the other shape.
        var details = response.Prop("status_details");
        Add("status_details", details.AsString());
        Add("type", details.Prop("type").AsString());
        Add("reason", details.Prop("reason").AsString());
        Add("message", details.Prop("message").AsString());
        // status_details.error（对象，含 code/message），也兼容顶层的标准 error 形态 {"code", "message"}。
        var error = details.Prop("error");
        Add("error_code", error.Prop("code").AsString());
        Add("error_message", error.Prop("message").AsString());
        // The top-level error is read as well, so a key can appear twice, as in error_code=A;
        // error_code=B.
        var topError = response.Prop("error");
        Add("error_code", topError.Prop("code").AsString());
        Add("error_message", topError.Prop("message").AsString());
        // 被截断的不完整回复：附带截断原因。
        Add("incomplete_reason", response.Prop("incomplete_details").Prop("reason").AsString());
        // status_details {type: failed, reason: x} gives "type=failed; reason=x"; when nothing is
        // found the result is null, not an empty string.
        return parts.Count == 0 ? null : string.Join("; ", parts);

        void Add(string name, string? value)
        {
            // Empty values are skipped the same way as missing ones.
            if (!string.IsNullOrEmpty(value))
            {
                parts.Add(name + "=" + value);
            }
        }
    }

    private static void WriteHead(Utf8JsonWriter w, string type)
    {
        // Format N gives 32 hex digits with no dashes, and each frame gets a fresh random id.
        w.WriteString("event_id", Guid.NewGuid().ToString("N"));
        w.WriteString("type", type);
    }
}
