/*
 * Sorts model name strings into protocol families using ordinal, case-sensitive string tests, with
 * no state kept. MatchWithDate is the core check: it accepts the exact alias, or the alias
 * followed by a hyphen and a tail made only of digits and hyphens. Qwen Audio names are first
 * reduced to a versioned basis such as qwen-audio-3.1 and then matched against that basis plus a
 * suffix. HasStage finds stage words bounded by hyphens in the omni, ASR and live-translate
 * families. The public predicates OR these tests together, and GetRealtimeFinishMode picks a
 * finish mode from the family that matches.
 */
using System;

namespace DashScope;

/// <summary>
/// 根据模型名称识别协议/能力。匹配都是大小写敏感的 ASCII 比较；规则只靠别名和家族 ID。
/// </summary>
public static class ModelRouting
{
    /// <summary>模型名等于或明确带日期后缀；不把 <paramref name="basis"/> 的后代误当成更上位稳定别名。</summary>
    public static bool MatchWithDate(string model, string basis)
    {
        if (model == basis)
        {
            return true;
        }
        // At least one character must follow the joining hyphen, so "fun-asr-" checked against
        // "fun-asr" fails here (length 8 is not greater than 7 + 1).
        if (model.Length <= basis.Length + 1)
        {
            return false;
        }
        if (!model.StartsWith(basis, StringComparison.Ordinal))
        {
            return false;
        }
        if (model[basis.Length] != '-')
        {
            return false;
        }
        // Every tail character must be a digit or a hyphen. So "fun-asr-1234-5" matches fun-asr,
        // but "fun-asr-realtime" does not, which keeps sibling families out of the shorter alias.
        for (int index = basis.Length + 1; index < model.Length; index++)
        {
            char ch = model[index];
            if (ch != '-' && !char.IsAsciiDigit(ch))
            {
                return false;
            }
        }
        return true;
    }

    public static bool MatchQwenAudio(string model, string suffix)
    {
        if (!TryQwenAudioBasis(model, out string basis))
        {
            return false;
        }
        // For example, "qwen-audio-3.1-asr-flash-filetrans" with suffix "asr-flash-filetrans" hits
        // the exact-match case. With suffix "asr-flash", the tail "filetrans" contains letters and
        // is rejected, so the flash check does not claim filetrans names.
        return MatchWithDate(model, basis + "-" + suffix);
    }

    /// <summary>匹配 Qwen Audio 的日期快照，还额外容纳型号尾缀（字母、数字与连字符）。</summary>
    public static bool MatchQwenAudioVariant(string model, string suffix)
    {
        if (MatchQwenAudio(model, suffix))
        {
            return true;
        }
        if (!TryQwenAudioBasis(model, out string basis))
        {
            return false;
        }
        // Beyond the dated forms, a hyphen plus a tail of letters, digits and hyphens is allowed.
        // For example, "qwen-audio-3.1-tts-plus" gives the prefix "qwen-audio-3.1-tts" and the
        // tail "plus". The length check requires that tail to be non-empty.
        string prefix = basis + "-" + suffix;
        if (model.Length <= prefix.Length + 1)
        {
            return false;
        }
        if (!model.StartsWith(prefix + "-", StringComparison.Ordinal))
        {
            return false;
        }
        ReadOnlySpan<char> tail = model.AsSpan(prefix.Length + 1);
        for (int index = 0; index < tail.Length; index++)
        {
            char ch = tail[index];
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>fun-asr-realtime 稳定别名，或带日期的快照。</summary>
    public static bool IsFunAsrRealtimeModel(string model) => MatchWithDate(model, "fun-asr-realtime");

    /// <summary>短音频实时识别家族：fun-asr-realtime + qwen-audio-*-asr 两条线。</summary>
    public static bool IsRealtimeTranscriptionModel(string model) =>
        IsFunAsrRealtimeModel(model)
        || MatchQwenAudio(model, "asr-flash-streaming")
        || MatchQwenAudio(model, "asr-flash-message");

    /// <summary>异步文件转写模型。</summary>
    public static bool IsAsyncFileTransModel(string model) =>
        MatchQwenAudio(model, "asr-flash-filetrans")
        || MatchWithDate(model, "fun-asr")
        || MatchWithDate(model, "fun-asr-mtl");

    /// <summary>极速文件转写模型。</summary>
    public static bool IsFlashFileTransModel(string model) =>
        MatchQwenAudio(model, "asr-flash")
        || MatchWithDate(model, "fun-asr-flash");

    /// <summary>cosyvoice-家族。</summary>
    public static bool IsCosyVoiceModel(string model) => model.StartsWith("cosyvoice-", StringComparison.Ordinal);

    /// <summary>sambert-*-v1 家族。</summary>
    public static bool IsSambertModel(string model) =>
        model.StartsWith("sambert-", StringComparison.Ordinal) && model.EndsWith("-v1", StringComparison.Ordinal);

    public static bool IsQwenAudioTtsModel(string model) => MatchQwenAudioVariant(model, "tts");

    public static bool IsQwenAudioRealtimeModel(string model) => MatchQwenAudioVariant(model, "realtime");

    public static bool IsQwenAudioLiveModel(string model) => MatchQwenAudioVariant(model, "live");

    /// <summary>Qwen Omni Realtime 家族。</summary>
    public static bool IsQwenOmniRealtimeModel(string model)
    {
        if (!model.StartsWith("qwen", StringComparison.Ordinal))
        {
            return false;
        }
        if (!model.Contains("-omni-", StringComparison.Ordinal))
        {
            return false;
        }
        // Either stage word qualifies, as in "qwen3-omni-flash-realtime" or
        // "qwen-omni-turbo-latest".
        return HasStage(model, "realtime") || HasStage(model, "latest");
    }

    /// <summary>Qwen3-ASR Realtime 家族。</summary>
    public static bool IsQwenAsrRealtimeModel(string model) =>
        MatchWithDate(model, "qwen3-asr-flash-realtime")
        || (model.StartsWith("qwen", StringComparison.Ordinal)
            && model.Contains("-asr-", StringComparison.Ordinal)
            && HasStage(model, "realtime"));

    /// <summary>Qwen3-LiveTranslate Realtime 家族（同传翻译）。</summary>
    public static bool IsQwenLiveTranslateRealtimeModel(string model) =>
        MatchWithDate(model, "qwen3-livetranslate-flash-realtime")
        || MatchWithDate(model, "qwen3.5-livetranslate-flash-realtime")
        || (model.StartsWith("qwen", StringComparison.Ordinal)
            && model.Contains("-livetranslate-", StringComparison.Ordinal)
            && HasStage(model, "realtime"));

    /// <summary>任一已知的实时/双向家族。</summary>
    public static bool IsKnownRealtimeModel(string model) =>
        IsQwenAudioRealtimeModel(model)
        || IsQwenOmniRealtimeModel(model)
        || IsQwenAsrRealtimeModel(model)
        || IsQwenLiveTranslateRealtimeModel(model);

    /// <summary>finish 口令应如何收尾的提示。</summary>
    public static QwenRealtimeFinishMode GetRealtimeFinishMode(string model)
    {
        // Names that match neither Qwen Audio realtime nor Omni realtime fall through to
        // FinishAndWait. This includes unrecognised names and the ASR and live-translate families.
        if (IsQwenAudioRealtimeModel(model))
        {
            return QwenRealtimeFinishMode.FinishWithoutWait;
        }
        if (IsQwenOmniRealtimeModel(model))
        {
            return QwenRealtimeFinishMode.CloseOnly;
        }
        return QwenRealtimeFinishMode.FinishAndWait;
    }

    /// <summary>
    /// Reads the version after "qwen-audio-" as runs of digits, allowing a dot only between two
    /// digits, and then requires a hyphen. "qwen-audio-3.1-asr" yields the basis "qwen-audio-3.1".
    /// "qwen-audio-3.-asr" stops at the dot, which is not a hyphen, so it fails.
    /// </summary>
    private static bool TryQwenAudioBasis(string model, out string basis)
    {
        basis = string.Empty;
        if (!model.StartsWith("qwen-audio-", StringComparison.Ordinal))
        {
            return false;
        }
        int index = "qwen-audio-".Length;
        bool lastWasDigit = false;
        while (index < model.Length)
        {
            char ch = model[index];
            if (char.IsAsciiDigit(ch))
            {
                lastWasDigit = true;
                index++;
                continue;
            }
            if (ch == '.' && lastWasDigit && index + 1 < model.Length && char.IsAsciiDigit(model[index + 1]))
            {
                lastWasDigit = false;
                index++;
                continue;
            }
            break;
        }
        // An empty version, as in "qwen-audio-asr", fails here.
        if (index == "qwen-audio-".Length || !lastWasDigit)
        {
            return false;
        }
        // "qwen-audio-3" with nothing after the version also fails, because a suffix must follow.
        if (index >= model.Length || model[index] != '-')
        {
            return false;
        }
        basis = "qwen-audio-" + model["qwen-audio-".Length..index];
        return true;
    }

    /// <summary>
    /// Looks for "-" + stage ending either at the end of the string or just before another hyphen,
    /// and retries later occurrences. For stage "realtime", "qwen3-asr-realtimex-realtime" skips
    /// the first hit and accepts the second.
    /// </summary>
    private static bool HasStage(string model, string stage)
    {
        string token = "-" + stage;
        int position = model.IndexOf(token, StringComparison.Ordinal);
        while (position >= 0)
        {
            int end = position + token.Length;
            if (end == model.Length || model[end] == '-')
            {
                return true;
            }
            position = model.IndexOf(token, end, StringComparison.Ordinal);
        }
        return false;
    }
}
