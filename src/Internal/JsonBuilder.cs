/*
 * Writes request JSON through Utf8JsonWriter callbacks. Build owns the stream and the writer. The
 * helpers add a property only when it has a value, so unset options disappear from the payload
 * instead of being sent as null. Raw and MergeRawObject insert caller JSON as real values, not
 * strings. MergeRawObject writes keys into whatever object is currently open, so it must be called
 * between WriteStartObject and WriteEndObject.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DashScope.Internal;

/// <summary>
/// 请求 JSON 构建工具：只序列化有值字段；需要时再用 parameters 合并覆盖。
/// 构建器以原生 JSON 片段接收自定义扩展，因此最终发送的是真实 JSON 值而非“已再转义”的字符串。
/// </summary>
internal static class JsonBuilder
{
    /// <summary>用 <see cref="Utf8JsonWriter"/> 构建一段 JSON 文本。</summary>
    public static string Build(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream(512);
        // The inner using disposes the writer before the stream is read, and the explicit Flush
        // first pushes its buffered bytes into the stream.
        using (var writer = new Utf8JsonWriter(stream))
        {
            write(writer);
            writer.Flush();
        }
        // GetBuffer avoids a copy; Length bounds the decode because the array grows past the
        // 512-byte start and is usually larger than the data.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>写入字符串属性；值为 <c>null</c> 时整个属性缺省。</summary>
    public static void Str(Utf8JsonWriter w, string name, string? value)
    {
        // Only null skips the property; every non-null string is written, including an empty one.
        if (value != null)
        {
            w.WriteString(name, value);
        }
    }

    /// <summary>写入整数属性；为 <c>null</c> 时缺省。</summary>
    public static void Num(Utf8JsonWriter w, string name, long? value)
    {
        if (value != null)
        {
            w.WriteNumber(name, value.Value);
        }
    }

    /// <summary>写入浮点属性；为 <c>null</c> 时缺省。</summary>
    public static void Real(Utf8JsonWriter w, string name, double? value)
    {
        if (value != null)
        {
            w.WriteNumber(name, value.Value);
        }
    }

    /// <summary>写入布尔属性；为 <c>null</c> 时缺省。</summary>
    public static void Bool(Utf8JsonWriter w, string name, bool? value)
    {
        if (value != null)
        {
            w.WriteBoolean(name, value.Value);
        }
    }

    /// <summary>写入字符串数组属性；列表为 <c>null</c> 或空时缺省。</summary>
    public static void StrArray(Utf8JsonWriter w, string name, IList<string>? values)
    {
        // A null list and an empty list are treated alike: no property at all, not an empty array.
        if (values == null || values.Count == 0)
        {
            return;
        }
        w.WriteStartArray(name);
        foreach (var v in values)
        {
            w.WriteStringValue(v);
        }
        w.WriteEndArray();
    }

    /// <summary>写入整数数组属性；列表为 <c>null</c> 或空时缺省。</summary>
    public static void NumArray(Utf8JsonWriter w, string name, IList<int>? values)
    {
        if (values == null || values.Count == 0)
        {
            return;
        }
        w.WriteStartArray(name);
        foreach (var v in values)
        {
            w.WriteNumberValue(v);
        }
        w.WriteEndArray();
    }

    /// <summary>写入词语→权重整数字典为 JSON 对象；字典为 <c>null</c> 或空时缺省。</summary>
    public static void WeightMap(Utf8JsonWriter w, string name, IDictionary<string, int>? values)
    {
        if (values == null || values.Count == 0)
        {
            return;
        }
        w.WriteStartObject(name);
        foreach (var kv in values)
        {
            // Keys come from a dictionary, so none repeat, and they are written in the
            // dictionary's enumeration order.
            w.WriteNumber(kv.Key, kv.Value);
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// 写入一个原样的 JSON 片段作为属性值（全链路统一传值契约）。调用方保证为合法 JSON；
    /// 为空串 / 纯空白时缺省。
    /// </summary>
    public static void Raw(Utf8JsonWriter w, string name, string? rawJson)
    {
        // Unlike Str, whitespace-only input also counts as absent.
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return;
        }
        w.WritePropertyName(name);
        // WriteRawValue validates the fragment by default and throws on invalid JSON, so a
        // malformed fragment fails here.
        w.WriteRawValue(rawJson);
    }

    /// <summary>显式输出 <c>null</c> 属性（仅用于需要明确写 <c>null</c> 的场景：清空 prompt / system_message / enable_no_data_prune）。</summary>
    public static void ExplicitNull(Utf8JsonWriter w, string name)
    {
        // This is the only helper that writes null; the others leave an unset value out entirely.
        w.WriteNull(name);
    }

    /// <summary>
    /// parameters 合并覆盖（原 Python SDK <c>config.update(parameters)</c>）：把一个 JSON
    /// 对象的所有顶层键原样写入当前正在构建的对象。
    /// 解析失败（非合法 JSON）或不是对象时视为无效输入，原样丢弃。
    /// </summary>
    public static void MergeRawObject(Utf8JsonWriter w, string? rawJsonObject)
    {
        if (string.IsNullOrWhiteSpace(rawJsonObject))
        {
            return;
        }

        JsonNode? parsed;
        try
        {
            // Text that is not valid JSON is dropped without any report.
            parsed = JsonNode.Parse(rawJsonObject);
        }
        catch (JsonException)
        {
            return;
        }
        // Arrays and scalars such as [1,2] or 5 are ignored, because only object keys can be
        // merged.
        if (parsed is not JsonObject obj)
        {
            return;
        }

        // Keys are appended after what the caller has already written. A prior "model":"a" merged
        // with {"model":"b"} puts both keys in the output, in that order.
        foreach (var kv in obj)
        {
            w.WritePropertyName(kv.Key);
            // A JSON null member has a null node, so it is written with WriteNullValue instead of
            // ToJsonString.
            if (kv.Value == null)
            {
                w.WriteNullValue();
            }
            else
            {
                // Each value is reserialized from its parsed node, so nested objects and arrays
                // pass through as real JSON.
                w.WriteRawValue(kv.Value.ToJsonString());
            }
        }
    }
}
