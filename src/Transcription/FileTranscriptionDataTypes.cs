/*
 * Data shapes for asynchronous file transcription: the request parameters, the submission and
 * query results, and the nested file, channel, sentence and word tree of a parsed transcription.
 * Result types are init-only, with strings and lists defaulting to empty values, so readers can
 * walk collections without null checks. Nullable members mark optional request parameters or
 * fields that may be absent. FileTranscriptionOutput pairs one subtask's status with its parsed
 * file.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace DashScope.Transcription;

/// <summary>异步文件转写的上下文消息。</summary>
public sealed class ContextMessage
{
    /// <summary>消息内容 JSON（role + content）。</summary>
    public required string Json { get; init; }
}

/// <summary>异步文件转写任务请求参数。</summary>
public sealed class FileTranscriptionRequest
{
    /// <summary>模型名；默认 Qwen Audio 文件转写。</summary>
    public string Model { get; set; } = "qwen-audio-3.1-asr-flash-filetrans";

    /// <summary>音频文件地址（公网 URL/OSS 签名 URL），数量与格式限制随模型变化。</summary>
    public IList<string> FileUrls { get; set; } = new List<string>();

    /// <summary>Fun-ASR 热词表 ID。</summary>
    public string? VocabularyId { get; set; }

    /// <summary>内联热词表（词名 → 权重 1~5）。Qwen Audio 转写推荐使用。</summary>
    public IDictionary<string, int>? Vocabulary { get; set; }

    /// <summary>Fun-ASR 指定转写第几个音轨（从 0 开始）。</summary>
    public IList<int>? ChannelId { get; set; }

    public string? SpecialWordFilter { get; set; }

    /// <summary>是否开启说话人分离。</summary>
    public bool? DiarizationEnabled { get; set; }

    /// <summary>说话人数量。</summary>
    public int? SpeakerCount { get; set; }

    /// <summary>语言提示（ISO-639-1，如 <c>zh</c>、<c>en</c>）。Qwen Audio 推荐使用。</summary>
    public IList<string>? LanguageHints { get; set; }

    /// <summary>是否保留口音方言（Qwen Audio 转写）。</summary>
    public bool? KeepDialect { get; set; }

    /// <summary>
    /// Each entry holds its message as raw JSON text in ContextMessage.Json rather than as typed
    /// fields.
    /// </summary>
    public IList<ContextMessage>? Context { get; set; }

    /// <summary>合并到请求体 <c>parameters</c> 中的附加参数 JSON（对象文本）。</summary>
    public string? ExtraParametersJson { get; set; }
}

/// <summary>任务提交结果。</summary>
public sealed class FileTranscriptionSubmission
{
    public required string RequestId { get; init; }
    public required string TaskId { get; init; }
    public FunAsrTaskStatus TaskStatus { get; init; }
    public JsonObject? Raw { get; init; }
}

/// <summary>一个子任务（处理一个文件 URL）的状态与结果地址。</summary>
public sealed class FileTranscriptionSubtask
{
    public string FileUrl { get; init; } = string.Empty;
    public FunAsrTaskStatus SubtaskStatus { get; init; }
    public string? TranscriptionUrl { get; init; }
    public string? Code { get; init; }
    public string? Message { get; init; }
}

/// <summary>转写任务的查询结果。</summary>
public sealed class FileTranscriptionResult
{
    public string? RequestId { get; init; }
    public required string TaskId { get; init; }
    public FunAsrTaskStatus TaskStatus { get; init; }
    public string? Code { get; init; }
    public string? Message { get; init; }
    public string? SubmitTime { get; init; }
    public string? ScheduledTime { get; init; }
    public string? EndTime { get; init; }
    public long? UsageDurationSeconds { get; init; }
    public IReadOnlyList<FileTranscriptionSubtask> Results { get; init; } = [];
    public JsonObject? Raw { get; init; }

    /// <summary>
    /// Only Succeeded, Failed and Canceled count as terminal. Pending, Running and Unknown return
    /// false.
    /// </summary>
    public bool IsTerminal => TaskStatus is FunAsrTaskStatus.Succeeded or FunAsrTaskStatus.Failed or FunAsrTaskStatus.Canceled;
}

/// <summary>单个文件的转写结果，来自转写结果 JSON。</summary>
public sealed class TranscriptionFile
{
    public string FileUrl { get; init; } = string.Empty;
    public TranscriptionAudioProperties? Properties { get; init; }
    /// <summary>
    /// An empty list here means no channel transcripts were filled in.
    /// </summary>
    public IReadOnlyList<TranscriptChannel> Transcripts { get; init; } = [];
    public JsonObject? Raw { get; init; }
}

public sealed class TranscriptionAudioProperties
{
    public string? AudioFormat { get; init; }
    public int? OriginalSamplingRate { get; init; }
    public long? OriginalDurationMs { get; init; }
    public IReadOnlyList<int> Channels { get; init; } = [];
}

public sealed class TranscriptChannel
{
    public int ChannelId { get; init; }
    public long ContentDurationMs { get; init; }
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<TranscriptSentence> Sentences { get; init; } = [];
}

public sealed class TranscriptSentence
{
    public long BeginTimeMs { get; init; }
    public long EndTimeMs { get; init; }
    public int SentenceId { get; init; }
    public string Text { get; init; } = string.Empty;
    public int? SpeakerId { get; init; }
    public IReadOnlyList<TranscriptWord> Words { get; init; } = [];
}

public sealed class TranscriptWord
{
    public long BeginTimeMs { get; init; }
    public long EndTimeMs { get; init; }
    public string Text { get; init; } = string.Empty;
    public string Punctuation { get; init; } = string.Empty;
}

/// <summary>一次转写子任务的完整输出：任务状态 + 解析后的转写结果。</summary>
public sealed record FileTranscriptionOutput(FileTranscriptionSubtask Subtask, TranscriptionFile Transcription);
