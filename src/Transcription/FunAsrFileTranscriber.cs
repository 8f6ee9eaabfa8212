/*
 * Runs file transcription as an asynchronous task. SubmitAsync posts the request with the async
 * header and returns the task id. QueryAsync reads one status snapshot from the tasks endpoint,
 * WaitForCompletionAsync repeats that query until a terminal status or a deadline, and
 * DownloadTranscriptionAsync fetches and parses a subtask's result JSON. TranscribeAsync chains
 * these steps in order. All calls share one DashScopeHttp instance and a tasks base URL derived
 * once in the constructor, and Dispose releases the HTTP instance.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DashScope.Internal;

namespace DashScope.Transcription;

/// <summary>
/// Fun-ASR 录音文件识别（异步任务协议）的 .NET 客户端。
/// </summary>
/// <remarks>
/// <para>
/// 协议流程：
/// </para>
/// <list type="number">
///   <item><see cref="SubmitAsync"/> 提交异步任务，立即返回 <c>task_id</c>。</item>
///   <item><see cref="QueryAsync"/> / <see cref="WaitForCompletionAsync"/> 轮询任务状态，
///   直到任务进入终结状态。</item>
///   <item><see cref="DownloadTranscriptionAsync"/> 拿到 <c>transcription_url</c>
///   后再下载真正的转写 JSON。</item>
/// </list>
/// </remarks>
public sealed class FunAsrFileTranscriber : IDisposable
{
    private readonly FileTranscriberOptions _options;
    private readonly string _apiKey;
    private readonly Uri _submitUri;
    /// <summary>
    /// Query and cancel URLs are built from this base, so they go to the same host as submission.
    /// </summary>
    private readonly string _tasksBase;
    private readonly DashScopeHttp _http;

    public FunAsrFileTranscriber(FileTranscriberOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // The URL is checked before the key is resolved, so a bad endpoint fails at construction
        // rather than on the first request.
        DashScopeAuth.EnsureDashScopeUrl(options.Url);
        _apiKey = DashScopeAuth.ResolveApiKey(options.ApiKey);

        _submitUri = new Uri(options.Url);
        _tasksBase = _submitUri.Scheme + "://" + _submitUri.Authority + "/api/v1/tasks";
        // Created with the configured timeout, owned by this instance and released in Dispose.
        _http = new DashScopeHttp(options.HttpTimeout);
    }

    /// <summary>提交文件转写异步任务, 只返回排队结果不阻塞等完成。</summary>
    public async Task<FileTranscriptionSubmission> SubmitAsync(FileTranscriptionRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // All request checks run before any network call, so invalid input throws IllegalParam
        // without contacting the service.
        if (string.IsNullOrEmpty(request.Model))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam, "缺少 model。");
        }
        if (request.FileUrls.Count == 0)
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam, "缺少 file_urls。");
        }

        // 模型匹配先于 HTTP 调用；Flash 模型走单次同步协议，不适用本客户端。
        if (FunAsrModelRouting.IsFlashFileTransModel(request.Model))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam,
                $"模型 {request.Model} 属于 Flash 单次同步协议，请使用 FunAsrFlashFileTranscriber。");
        }
        // A realtime model name is rejected only when it does not also match the async
        // file-transcription pattern.
        if (ModelRouting.IsRealtimeTranscriptionModel(request.Model)
            && !FunAsrModelRouting.IsAsyncFileTransModel(request.Model))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam,
                $"模型 {request.Model} 只在实时语音识别（task 双工协议）上存在，不做录音文件转写："
                + "本客户端请把 model 换成 qwen-audio-<版本>-asr-flash-filetrans 或 fun-asr / paraformer-v2，边说边出字改用 FunAsrSpeechTranscriber。");
        }

        var body = BuildSubmitBody(request);
        var httpRequest = _http.NewRequest(HttpMethod.Post, _submitUri, _apiKey, _options.WorkspaceId);
        // The async header makes the service queue the task and answer with a task id instead of a
        // transcription.
        httpRequest.Headers.TryAddWithoutValidation("X-DashScope-Async", "enable");
        httpRequest.Content = DashScopeHttp.JsonContent(body);

        var text = await _http.SendAsStringAsync(httpRequest, ct, "提交转写任务").ConfigureAwait(false);
        // A body that does not parse as JSON becomes an invalid-response error carrying the raw
        // text.
        var node = DashScopeHttp.ParseJson(text) ?? throw DashScopeHttp.InvalidResponse("提交转写任务", text);
        var output = JsonRead.Prop(node, "output");
        var taskId = JsonRead.AsString(JsonRead.Prop(output, "task_id"));
        var requestId = JsonRead.AsString(JsonRead.Prop(node, "request_id"));

        // Without output.task_id the task could never be polled, so the reply is rejected even
        // though the HTTP call succeeded.
        if (output == null || string.IsNullOrEmpty(taskId))
        {
            throw DashScopeHttp.InvalidResponse("提交转写任务（缺少 output.task_id）", text);
        }

        // A missing request_id is stored as an empty string. The submit-time task_status goes
        // through the same parser used for query replies.
        return new FileTranscriptionSubmission
        {
            RequestId = requestId ?? string.Empty,
            TaskId = taskId,
            TaskStatus = FunAsrTaskStatusParser.Parse(JsonRead.AsString(JsonRead.Prop(output, "task_status"))),
            Raw = node as JsonObject,
        };
    }

    /// <summary>轮询一次任务状态。长时间阻塞请使用 <see cref="WaitForCompletionAsync"/>。</summary>
    public async Task<FileTranscriptionResult> QueryAsync(string taskId, CancellationToken ct = default)
    {
        // The task id is escaped so characters such as / or ? cannot alter the request path.
        var httpRequest = _http.NewRequest(HttpMethod.Get, new Uri(_tasksBase + "/" + Uri.EscapeDataString(taskId)), _apiKey, _options.WorkspaceId);
        var text = await _http.SendAsStringAsync(httpRequest, ct, $"查询任务 {taskId}").ConfigureAwait(false);
        // The passed id is used as a fallback when the reply omits task_id.
        return ParseQueryResponse(text, taskId);
    }

    /// <summary>
    /// 每隔 <paramref name="pollInterval"/> 轮询一次任务状态, 直到进入终结状态
    /// 或超过 <paramref name="timeout"/>。每次轮询结果
    /// 通过 <paramref name="status"/> 回传。超时会抛出 <see cref="DashScopeException"/>。
    /// </summary>
    public async Task<FileTranscriptionResult> WaitForCompletionAsync(
        string taskId,
        IProgress<FileTranscriptionResult>? status = null,
        TimeSpan? timeout = null,
        TimeSpan? pollInterval = null,
        CancellationToken ct = default)
    {
        // Explicit arguments take precedence, and the option values apply only when an argument is
        // null.
        var effectiveTimeout = timeout ?? _options.CompletionTimeout;
        var interval = pollInterval ?? _options.PollInterval;
        // The linked source cancels on either the caller's token or the deadline, and it is
        // disposed when the method exits.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(effectiveTimeout);

        while (true)
        {
            FileTranscriptionResult result;
            try
            {
                // The query runs under the linked token, so a deadline that expires mid-request
                // aborts the request itself.
                result = await QueryAsync(taskId, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter separates the two cancellations. If the caller's token is not
                // cancelled, only the deadline can have fired, so a StopTimeout exception with the
                // task id replaces the cancellation. A caller cancellation propagates unchanged.
                throw new DashScopeException(
                    DashScopeErrorCode.StopTimeout,
                    $"等待任务终结超时（{effectiveTimeout.TotalSeconds:0.#}s），TaskId={taskId}",
                    taskId: taskId);
            }

            // Progress receives every snapshot, including the terminal one, before it is returned.
            status?.Report(result);
            if (result.IsTerminal)
            {
                return result;
            }

            try
            {
                // The delay also observes the deadline. With a 10 s timeout and a 3 s interval,
                // queries start near 0, 3, 6 and 9 s plus request time, and the delay after the
                // fourth query is cut at 10 s, which raises StopTimeout.
                await Task.Delay(interval, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new DashScopeException(
                    DashScopeErrorCode.StopTimeout,
                    $"等待任务终结超时（{effectiveTimeout.TotalSeconds:0.#}s），TaskId={taskId}",
                    taskId: taskId);
            }
        }
    }

    /// <summary>下载某个子任务返回的 <c>transcription_url</c> 指向的转写 JSON。</summary>
    public async Task<TranscriptionFile> DownloadTranscriptionAsync(string transcriptionUrl, CancellationToken ct = default)
    {
        // No API key or workspace is attached; the transcription URL is fetched exactly as given.
        var httpRequest = _http.NewRequest(HttpMethod.Get, new Uri(transcriptionUrl), null, null);
        var text = await _http.SendAsStringAsync(httpRequest, ct, "下载转写结果").ConfigureAwait(false);
        var node = DashScopeHttp.ParseJson(text) ?? throw DashScopeHttp.InvalidResponse("下载转写结果", text);
        return ParseTranscriptionFile(node);
    }

    /// <summary>
    /// 提交任务→轮询至终结→下载并解析所有子任务转写结果的便捷入口。
    /// <para>
    /// 本方法逐个下载成功子任务的 transcription_url；若没有任何子任务成功, 抛出
    /// <see cref="DashScopeException"/>, 包含第一个失败子任务的错误信息。
    /// 需要细粒度处理请直接用 <see cref="WaitForCompletionAsync"/>。
    /// </para>
    /// <para>
    /// 进度回调 <paramref name="status"/> 在每次轮询后调用一次。
    /// </para>
    /// </summary>
    public async Task<IReadOnlyList<FileTranscriptionOutput>> TranscribeAsync(
        FileTranscriptionRequest request,
        IProgress<FileTranscriptionResult>? status = null,
        CancellationToken ct = default)
    {
        var submission = await SubmitAsync(request, ct).ConfigureAwait(false);
        // No timeout or interval is passed, so the option defaults apply, and a deadline surfaces
        // as StopTimeout.
        var result = await WaitForCompletionAsync(submission.TaskId, status, ct: ct).ConfigureAwait(false);

        // Any terminal status other than Succeeded throws with the server's code and message
        // attached.
        if (result.TaskStatus != FunAsrTaskStatus.Succeeded)
        {
            throw new DashScopeException(
                DashScopeErrorCode.HttpServerError,
                $"转写任务未成功：{result.TaskStatus} {result.Message}",
                serverErrorCode: result.Code,
                serverErrorMessage: result.Message,
                taskId: result.TaskId);
        }

        var outputs = new List<FileTranscriptionOutput>();
        DashScopeException? firstError = null;
        // Subtasks are handled one at a time in reply order. A download that throws ends the
        // method, and outputs gathered so far are lost.
        foreach (var subtask in result.Results)
        {
            // A succeeded subtask without a transcription URL is treated as a failure.
            if (subtask.SubtaskStatus == FunAsrTaskStatus.Succeeded && subtask.TranscriptionUrl != null)
            {
                var transcription = await DownloadTranscriptionAsync(subtask.TranscriptionUrl, ct).ConfigureAwait(false);
                outputs.Add(new FileTranscriptionOutput(subtask, transcription));
            }
            else if (firstError == null)
            {
                // Only the first failure is kept. Its text prefers the server message, then the
                // code, then the status name.
                firstError = new DashScopeException(
                    DashScopeErrorCode.HttpServerError,
                    "子任务失败: " + (subtask.Message ?? subtask.Code ?? subtask.SubtaskStatus.ToString()),
                    subtask.Code,
                    subtask.Message,
                    taskId: result.TaskId);
            }
        }

        // On partial success the successful outputs are returned and the failures are dropped. The
        // stored failure is thrown only when nothing succeeded, and an empty results list gives
        // the generic error.
        if (outputs.Count == 0)
        {
            throw firstError ?? new DashScopeException(
                DashScopeErrorCode.HttpServerError,
                "任务成功但没有任何子任务结果。",
                taskId: result.TaskId);
        }

        return outputs;
    }

    /// <summary>取消一个任务。</summary>
    public async Task CancelTaskAsync(string taskId, CancellationToken ct = default)
    {
        // Posts to tasks/<escaped id>/cancel on the same base, and the returned text is discarded.
        var httpRequest = _http.NewRequest(HttpMethod.Post, new Uri(_tasksBase + "/" + Uri.EscapeDataString(taskId) + "/cancel"), _apiKey, _options.WorkspaceId);
        await _http.SendAsStringAsync(httpRequest, ct, $"取消任务 {taskId}").ConfigureAwait(false);
    }

    /// <summary>
    /// Produces an object with model, an input holding file_urls and optional context, and a
    /// parameters object. The extra JSON is merged last inside parameters.
    /// </summary>
    internal static string BuildSubmitBody(FileTranscriptionRequest r)
    {
        return JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteString("model", r.Model);
            w.WriteStartObject("input");
            JsonBuilder.StrArray(w, "file_urls", r.FileUrls);
            // Each context entry's Json is written as a raw value. Because skipInputValidation is
            // false, the writer rejects text that is not a single valid JSON value.
            if (r.Context is { Count: > 0 })
            {
                w.WritePropertyName("context");
                w.WriteStartArray();
                foreach (var ctx in r.Context)
                {
                    w.WriteRawValue(ctx.Json, skipInputValidation: false);
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();

            w.WriteStartObject("parameters");
            // When ChannelId is null the request asks for channel 0 only.
            JsonBuilder.NumArray(w, "channel_id", r.ChannelId ?? [0]);
            JsonBuilder.Str(w, "vocabulary_id", r.VocabularyId);
            JsonBuilder.WeightMap(w, "vocabulary", r.Vocabulary);
            JsonBuilder.StrArray(w, "language_hints", r.LanguageHints);
            JsonBuilder.Str(w, "special_word_filter", r.SpecialWordFilter);
            JsonBuilder.Bool(w, "diarization_enabled", r.DiarizationEnabled);
            // speaker_count is written only when it is at least 2. For example, null or 1 leaves
            // it out and 3 is written.
            if (r.SpeakerCount is { } sc and >= 2)
            {
                w.WriteNumber("speaker_count", sc);
            }
            JsonBuilder.Bool(w, "keep_dialect", r.KeepDialect);
            JsonBuilder.MergeRawObject(w, r.ExtraParametersJson);
            w.WriteEndObject();

            w.WriteEndObject();
        });
    }

    /// <summary>
    /// Turns a task query body into a FileTranscriptionResult. A non-JSON body or a missing output
    /// throws, while a missing results array simply gives no subtasks.
    /// </summary>
    internal static FileTranscriptionResult ParseQueryResponse(string body, string fallbackTaskId)
    {
        var node = DashScopeHttp.ParseJson(body) ?? throw DashScopeHttp.InvalidResponse($"查询任务 {fallbackTaskId}", body);
        var output = JsonRead.Prop(node, "output")
            ?? throw new DashScopeException(DashScopeErrorCode.HttpServerError, $"查询任务缺少 output 节点，TaskId={fallbackTaskId}", taskId: fallbackTaskId);

        var subtasks = new List<FileTranscriptionSubtask>();
        if (JsonRead.Prop(output, "results") is JsonArray rs)
        {
            foreach (var item in rs)
            {
                // Each results entry becomes a subtask, and a missing file_url is stored as empty
                // text.
                subtasks.Add(new FileTranscriptionSubtask
                {
                    FileUrl = JsonRead.AsString(JsonRead.Prop(item, "file_url")) ?? string.Empty,
                    SubtaskStatus = FunAsrTaskStatusParser.Parse(JsonRead.AsString(JsonRead.Prop(item, "subtask_status"))),
                    TranscriptionUrl = JsonRead.AsString(JsonRead.Prop(item, "transcription_url")),
                    Code = JsonRead.AsString(JsonRead.Prop(item, "code")),
                    Message = JsonRead.AsString(JsonRead.Prop(item, "message")),
                });
            }
        }

        // Usage is read from the top level of the reply, not from output, and the submit,
        // scheduled and end times are kept as the server's strings.
        var usage = JsonRead.Prop(node, "usage");
        return new FileTranscriptionResult
        {
            RequestId = JsonRead.AsString(JsonRead.Prop(node, "request_id")),
            TaskId = JsonRead.AsString(JsonRead.Prop(output, "task_id")) ?? fallbackTaskId,
            TaskStatus = FunAsrTaskStatusParser.Parse(JsonRead.AsString(JsonRead.Prop(output, "task_status"))),
            Code = JsonRead.AsString(JsonRead.Prop(output, "code")),
            Message = JsonRead.AsString(JsonRead.Prop(output, "message")),
            SubmitTime = JsonRead.AsString(JsonRead.Prop(output, "submit_time")),
            ScheduledTime = JsonRead.AsString(JsonRead.Prop(output, "scheduled_time")),
            EndTime = JsonRead.AsString(JsonRead.Prop(output, "end_time")),
            UsageDurationSeconds = JsonRead.AsLong(JsonRead.Prop(usage, "duration")),
            Results = subtasks,
            Raw = node as JsonObject,
        };
    }

    /// <summary>
    /// Maps a downloaded transcription. Properties supply format, channel list, original rate and
    /// duration, and transcripts supply per-channel text, sentences and words. Missing numbers
    /// become 0, except SpeakerId, sampling rate and original duration, which stay null.
    /// </summary>
    internal static TranscriptionFile ParseTranscriptionFile(JsonNode node)
    {
        var properties = JsonRead.Prop(node, "properties");
        var channels = new List<int>();
        if (JsonRead.Prop(properties, "channels") is JsonArray chs)
        {
            foreach (var ch in chs)
            {
                // An entry read as null is recorded as 0, so the list keeps the same length as the
                // JSON array.
                channels.Add(JsonRead.AsInt(ch) ?? 0);
            }
        }

        var transcripts = new List<TranscriptChannel>();
        if (JsonRead.Prop(node, "transcripts") is JsonArray tss)
        {
            foreach (var ts in tss)
            {
                var sentences = new List<TranscriptSentence>();
                if (JsonRead.Prop(ts, "sentences") is JsonArray sls)
                {
                    foreach (var s in sls)
                    {
                        var words = new List<TranscriptWord>();
                        if (JsonRead.Prop(s, "words") is JsonArray wls)
                        {
                            foreach (var w in wls)
                            {
                                words.Add(new TranscriptWord
                                {
                                    BeginTimeMs = JsonRead.AsLong(JsonRead.Prop(w, "begin_time")) ?? 0,
                                    EndTimeMs = JsonRead.AsLong(JsonRead.Prop(w, "end_time")) ?? 0,
                                    Text = JsonRead.AsString(JsonRead.Prop(w, "text")) ?? string.Empty,
                                    Punctuation = JsonRead.AsString(JsonRead.Prop(w, "punctuation")) ?? string.Empty,
                                });
                            }
                        }
                        // Unlike the times and the id, SpeakerId stays null when absent, so "no
                        // speaker" remains distinct from speaker 0.
                        sentences.Add(new TranscriptSentence
                        {
                            BeginTimeMs = JsonRead.AsLong(JsonRead.Prop(s, "begin_time")) ?? 0,
                            EndTimeMs = JsonRead.AsLong(JsonRead.Prop(s, "end_time")) ?? 0,
                            Text = JsonRead.AsString(JsonRead.Prop(s, "text")) ?? string.Empty,
                            SentenceId = JsonRead.AsInt(JsonRead.Prop(s, "sentence_id")) ?? 0,
                            SpeakerId = JsonRead.AsInt(JsonRead.Prop(s, "speaker_id")),
                            Words = words,
                        });
                    }
                }
                transcripts.Add(new TranscriptChannel
                {
                    ChannelId = JsonRead.AsInt(JsonRead.Prop(ts, "channel_id")) ?? 0,
                    ContentDurationMs = JsonRead.AsLong(JsonRead.Prop(ts, "content_duration_in_milliseconds")) ?? 0,
                    Text = JsonRead.AsString(JsonRead.Prop(ts, "text")) ?? string.Empty,
                    Sentences = sentences,
                });
            }
        }

        return new TranscriptionFile
        {
            FileUrl = JsonRead.AsString(JsonRead.Prop(node, "file_url")) ?? string.Empty,
            Properties = new TranscriptionAudioProperties
            {
                AudioFormat = JsonRead.AsString(JsonRead.Prop(properties, "audio_format")),
                Channels = channels,
                OriginalSamplingRate = JsonRead.AsInt(JsonRead.Prop(properties, "original_sampling_rate")),
                OriginalDurationMs = JsonRead.AsLong(JsonRead.Prop(properties, "original_duration_in_milliseconds")),
            },
            Transcripts = transcripts,
            Raw = node as JsonObject,
        };
    }

    /// <summary>
    /// Releases the shared HTTP helper; the instance should not be used afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
