/*
 * Extension helpers that read server JSON without throwing. Each step returns null when a node is
 * missing or of the wrong kind, so calls can be chained:
 * root.Prop("error").Prop("code").AsString() is null if any level is absent. The scalar readers
 * try several CLR types in turn and return the first that fits.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DashScope.Internal;

/// <summary>
/// 响应 JSON 读取工具：节点缺失或类型不符时返回 <c>null</c>，不抛异常。
/// </summary>
internal static class JsonRead
{
    /// <summary>按名取属性；不存在或节点非对象时返回 <c>null</c>。</summary>
    public static JsonNode? Prop(this JsonNode? node, string name)
    {
        // A null node and a non-object node, such as an array or a scalar, both yield null, which
        // is what makes chaining safe.
        return node is JsonObject obj && obj.TryGetPropertyValue(name, out var v) ? v : null;
    }

    /// <summary>将标量节点取为字符串（数字也转为字符串，兼容请求 ID 不固定的情况）。</summary>
    public static string? AsString(this JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }
        try
        {
            // Strings come back as they are; numbers fall through to the integer attempts, so 42
            // becomes "42".
            if (v.TryGetValue<string>(out var s))
            {
                return s;
            }
            if (v.TryGetValue<int>(out var i))
            {
                return i.ToString();
            }
            // long covers ids beyond the int range; fractional numbers and booleans end as null.
            if (v.TryGetValue<long>(out var l))
            {
                return l.ToString();
            }
        }
        catch (InvalidOperationException)
        {
            // Conversion failures become null to keep the no-throw rule.
            return null;
        }
        // 其他标量（布尔/浮点）不参与错误码/会话 ID 解析。
        return null;
    }

    /// <summary>将标量节点取为整数。</summary>
    public static long? AsLong(this JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }
        try
        {
            if (v.TryGetValue<long>(out var l))
            {
                return l;
            }
            if (v.TryGetValue<int>(out var i))
            {
                return i;
            }
            if (v.TryGetValue<double>(out var d))
            {
                // Fractional values are truncated toward zero, so 3.9 reads as 3 and -3.9 as -3.
                return (long)d;
            }
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        return null;
    }

    /// <summary>将标量节点取为 32 位整数。</summary>
    public static int? AsInt(this JsonNode? node)
    {
        var v = node.AsLong();
        // Built on AsLong, so 2.7 yields 2 and a missing node yields null.
        return v == null ? null : (int)v.Value;
    }

    /// <summary>将标量节点取为浮点数。</summary>
    public static double? AsDouble(this JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }
        try
        {
            if (v.TryGetValue<double>(out var d))
            {
                return d;
            }
            if (v.TryGetValue<int>(out var i))
            {
                return i;
            }
            if (v.TryGetValue<long>(out var l))
            {
                return l;
            }
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        return null;
    }

    /// <summary>将标量节点取为布尔值。</summary>
    public static bool? AsBool(this JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }
        try
        {
            // Only real JSON booleans count; the string "true" or the number 1 returns null.
            if (v.TryGetValue<bool>(out var b))
            {
                return b;
            }
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        return null;
    }

    /// <summary>深拷贝 <see cref="JsonObject"/>（避免引用别名）；节点非对象时返回 <c>null</c>。</summary>
    public static JsonObject? CloneObject(this JsonNode? node)
    {
        // Round-trips through text so the copy shares no nodes with the original, because a
        // JsonNode can have only one parent.
        return node is not JsonObject obj
            ? null
            : JsonNode.Parse(obj.ToJsonString())!.AsObject();
    }
}
