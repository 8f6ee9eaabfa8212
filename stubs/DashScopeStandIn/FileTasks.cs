// Stand-in for DashScope's service, for local runs and tests: file transcription over HTTP (async
// tasks and flash), hearing stand-in speech only.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace DashScopeStandIn;

/// <summary>Async transcription tasks, their results, and flash transcription.</summary>
public sealed class FileTasks
{
    private const string TranscriptionPath = "/transcriptions/";

    private readonly ConcurrentDictionary<string, FileTask> _tasks = new();
    private readonly ConcurrentDictionary<string, JsonObject> _transcriptions = new();

    private sealed class FileTask
    {
        public required JsonObject Request { get; init; }
        public string Status { get; set; } = "PENDING";
        public string SubmitTime { get; } = Now();
        public string? ScheduledTime { get; set; }
        public string? EndTime { get; set; }
        public JsonArray? Results { get; set; }
        public long DurationSeconds { get; set; }
    }

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

    /// <summary>Serves a stored transcription; these URLs need no key.</summary>
    public bool TryServeTranscription(HttpContext context, string path, out Task served)
    {
        int at = path.IndexOf(TranscriptionPath, StringComparison.Ordinal);
        served = Task.CompletedTask;
        if (at < 0 || context.Request.Method != "GET")
        {
            return false;
        }
        string id = path[(at + TranscriptionPath.Length)..];
        served = _transcriptions.TryGetValue(id, out var body)
            ? Http.Json(context, 200, body)
            : Http.Error(context, 404, "NotFound", "No transcription " + id);
        return true;
    }

    /// <summary>Handles the transcription paths; false when the path is none of them.</summary>
    public async Task<bool> TryHandleAsync(HttpContext context, string path)
    {
        string method = context.Request.Method;
        int tasksAt = path.IndexOf("/api/v1/tasks/", StringComparison.Ordinal);
        if (method == "POST" && path.EndsWith("/api/v1/services/audio/asr/transcription", StringComparison.Ordinal))
        {
            await SubmitAsync(context);
        }
        else if (method == "POST" && path.EndsWith("/api/v1/services/aigc/multimodal-generation/generation", StringComparison.Ordinal))
        {
            await FlashAsync(context);
        }
        else if (tasksAt >= 0)
        {
            string rest = path[(tasksAt + "/api/v1/tasks/".Length)..];
            bool cancel = method == "POST" && rest.EndsWith("/cancel", StringComparison.Ordinal);
            string id = Uri.UnescapeDataString(cancel ? rest[..^"/cancel".Length] : rest);
            if (!_tasks.TryGetValue(id, out var task))
            {
                await Http.Error(context, 404, "ResourceNotFound", "No task " + id);
            }
            else if (cancel)
            {
                await CancelAsync(context, id, task);
            }
            else if (method == "GET")
            {
                await QueryAsync(context, id, task);
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
        return true;
    }

    private static async Task<JsonObject?> ReadBodyAsync(HttpContext context)
    {
        try
        {
            return JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The alias itself, or the alias with a dated tail of digits and hyphens.</summary>
    private static bool Dated(string model, string alias) =>
        model == alias || (model.StartsWith(alias + "-", StringComparison.Ordinal) && model.Length > alias.Length + 1
            && model[(alias.Length + 1)..].All(c => c == '-' || char.IsAsciiDigit(c)));

    /// <summary>qwen-audio-&lt;version&gt;-&lt;stage&gt; and its dated snapshots.</summary>
    private static bool QwenAudio(string model, string stage)
    {
        if (!model.StartsWith("qwen-audio-", StringComparison.Ordinal))
        {
            return false;
        }
        int at = model.IndexOf("-" + stage, "qwen-audio-".Length, StringComparison.Ordinal);
        return at > "qwen-audio-".Length && model[..at].Split('-')[2].All(c => c == '.' || char.IsAsciiDigit(c))
            && Dated(model, model[..(at + stage.Length + 1)]);
    }

    private async Task SubmitAsync(HttpContext context)
    {
        var body = await ReadBodyAsync(context);
        string model = body?["model"]?.GetValue<string>() ?? string.Empty;
        var urls = body?["input"]?["file_urls"] as JsonArray;
        if (context.Request.Headers["X-DashScope-Async"] != "enable")
        {
            await Http.Error(context, 400, "InvalidParameter", "This path takes only async tasks (X-DashScope-Async: enable).");
        }
        else if (!(Dated(model, "fun-asr") || Dated(model, "fun-asr-mtl") || QwenAudio(model, "asr-flash-filetrans")))
        {
            await Http.Error(context, 400, "ModelNotFound", $"Model '{model}' does not transcribe files.");
        }
        else if (urls is null || urls.Count == 0)
        {
            await Http.Error(context, 400, "InvalidParameter", "input.file_urls is empty.");
        }
        else
        {
            string id = Guid.NewGuid().ToString();
            _tasks[id] = new FileTask { Request = body! };
            await Http.Json(context, 200, new JsonObject
            {
                ["request_id"] = Guid.NewGuid().ToString(),
                ["output"] = new JsonObject { ["task_id"] = id, ["task_status"] = "PENDING" },
            });
        }
    }

    private async Task QueryAsync(HttpContext context, string id, FileTask task)
    {
        JsonObject output;
        // Whereas the real service advances a task on its own, here the status moves only when the
        // task is queried. The first GET reports PENDING, and the second reports RUNNING and
        // transcribes every file inside the lock. Only the third GET shows SUCCEEDED with results.
        lock (task)
        {
            output = Describe(id, task);
            // One state per query: PENDING, then RUNNING, then the end once each file is tried.
            if (task.Status == "PENDING")
            {
                task.Status = "RUNNING";
                task.ScheduledTime = Now();
            }
            else if (task.Status == "RUNNING")
            {
                task.Results = Transcribe(id, task, $"{context.Request.Scheme}://{context.Request.Host}");
                task.Status = "SUCCEEDED";
                task.EndTime = Now();
            }
        }
        await Http.Json(context, 200, new JsonObject
        {
            ["request_id"] = Guid.NewGuid().ToString(),
            ["output"] = output,
            ["usage"] = output["results"] is null ? null : new JsonObject { ["duration"] = task.DurationSeconds },
        });
    }

    private static JsonObject Describe(string id, FileTask task) => new()
    {
        ["task_id"] = id,
        ["task_status"] = task.Status,
        ["submit_time"] = task.SubmitTime,
        ["scheduled_time"] = task.ScheduledTime,
        ["end_time"] = task.EndTime,
        ["results"] = task.Results?.DeepClone(),
    };

    private static async Task CancelAsync(HttpContext context, string id, FileTask task)
    {
        bool canceled;
        lock (task)
        {
            canceled = task.Status == "PENDING";
            if (canceled)
            {
                task.Status = "CANCELED";
                task.EndTime = Now();
            }
        }
        if (!canceled)
        {
            await Http.Error(context, 400, "UnsupportedOperation", $"Task {id} is {task.Status}; only a PENDING task can be canceled.");
            return;
        }
        await Http.Json(context, 200, new JsonObject
        {
            ["request_id"] = Guid.NewGuid().ToString(),
            ["output"] = new JsonObject { ["task_id"] = id, ["task_status"] = "CANCELED" },
        });
    }

    /// <summary>Tries each file: a subtask with a transcription URL, or FAILED with a code and message.</summary>
    private JsonArray Transcribe(string id, FileTask task, string host)
    {
        var parameters = task.Request["parameters"];
        var channelIds = (parameters?["channel_id"] as JsonArray)?.Select(c => c!.GetValue<int>()).ToList() ?? [0];
        bool diarization = parameters?["diarization_enabled"]?.GetValue<bool>() ?? false;
        // Real diarization tells speakers apart by their voices. Here speaker_id only cycles with
        // the sentence index: with the default of 2, sentences 0, 1 and 2 get speakers 0, 1 and 0,
        // and a speaker_count of 0 or less counts as 1.
        int speakers = parameters?["speaker_count"]?.GetValue<int>() ?? 2;
        var results = new JsonArray();
        int n = 0;
        foreach (string url in task.Request["input"]!["file_urls"]!.AsArray().Select(u => u!.GetValue<string>()))
        {
            var subtask = new JsonObject { ["file_url"] = url };
            try
            {
                var audio = Audio.Load(url, null).GetAwaiter().GetResult();
                var transcripts = new JsonArray();
                foreach (int channel in channelIds)
                {
                    if (channel < 0 || channel >= audio.Channels)
                    {
                        throw new AudioException("InvalidParameter", $"The file has no channel {channel}.");
                    }
                    byte[] pcm = StandInSpeech.PickChannel(audio.Pcm, audio.Channels, channel);
                    var sentences = StandInSpeech.Recognize(pcm, audio.SampleRate);
                    transcripts.Add(new JsonObject
                    {
                        ["channel_id"] = channel,
                        ["content_duration_in_milliseconds"] = sentences.Sum(s => s.EndMs!.Value - s.BeginMs),
                        ["text"] = string.Concat(sentences.Select(s => s.Text)),
                        ["sentences"] = new JsonArray(sentences.Select(s => (JsonNode)new JsonObject
                        {
                            ["begin_time"] = s.BeginMs,
                            ["end_time"] = s.EndMs,
                            ["text"] = s.Text,
                            ["sentence_id"] = s.Index,
                            ["speaker_id"] = diarization ? s.Index % Math.Max(1, speakers) : null,
                            ["words"] = StandInSpeech.WordsJson([s]),
                        }).ToArray()),
                    });
                }
                long durationMs = StandInSpeech.DurationMs(audio.Pcm.Length / audio.Channels, audio.SampleRate);
                task.DurationSeconds += (durationMs + 999) / 1000;
                string name = $"{id}-{n++}.json";
                _transcriptions[name] = new JsonObject
                {
                    ["file_url"] = url,
                    ["properties"] = new JsonObject
                    {
                        ["audio_format"] = audio.Format,
                        ["channels"] = new JsonArray(Enumerable.Range(0, audio.Channels).Select(c => (JsonNode)c).ToArray()),
                        ["original_sampling_rate"] = audio.SampleRate,
                        ["original_duration_in_milliseconds"] = durationMs,
                    },
                    ["transcripts"] = transcripts,
                };
                subtask["subtask_status"] = "SUCCEEDED";
                subtask["transcription_url"] = host + TranscriptionPath + name;
            }
            catch (AudioException e)
            {
                subtask["subtask_status"] = "FAILED";
                subtask["code"] = e.Code;
                subtask["message"] = e.Message;
            }
            results.Add(subtask);
        }
        return results;
    }

    /// <summary>Flash: the last user message's audio, heard at once (one JSON) or as it grows (SSE).</summary>
    private static async Task FlashAsync(HttpContext context)
    {
        var body = await ReadBodyAsync(context);
        string model = body?["model"]?.GetValue<string>() ?? string.Empty;
        if (!(Dated(model, "fun-asr-flash") || QwenAudio(model, "asr-flash")))
        {
            await Http.Error(context, 400, "ModelNotFound", $"Model '{model}' is not a flash transcription model.");
            return;
        }
        string? source = (body?["input"]?["messages"] as JsonArray)?
            .LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.AsArray()
            .FirstOrDefault(c => c?["type"]?.GetValue<string>() == "input_audio")?["input_audio"]?["data"]?.GetValue<string>();
        Audio audio;
        try
        {
            string? rate = body?["parameters"]?["sample_rate"]?.GetValue<string>();
            audio = await Audio.Load(source ?? throw new AudioException("InvalidParameter", "No input_audio in the last user message."),
                rate is null ? null : int.Parse(rate));
        }
        catch (AudioException e)
        {
            await Http.Error(context, 400, e.Code, e.Message);
            return;
        }
        byte[] pcm = StandInSpeech.PickChannel(audio.Pcm, audio.Channels, 0);
        string requestId = Guid.NewGuid().ToString();
        long seconds = (StandInSpeech.DurationMs(pcm.Length, audio.SampleRate) + 999) / 1000;
        if (context.Request.Headers["X-DashScope-SSE"] != "enable")
        {
            await Http.Json(context, 200, FlashResult(requestId, StandInSpeech.Recognize(pcm, audio.SampleRate), true, seconds));
            return;
        }

        context.Response.ContentType = "text/event-stream";
        var listener = new SpeechListener(audio.SampleRate, StandInSpeech.DefaultSilenceMs);
        var heard = new List<HeardSentence>();
        string text = string.Empty;
        int events = 0;
        int step = audio.SampleRate / 10 * 2;
        for (int offset = 0; offset < pcm.Length; offset += step)
        {
            // Audio is heard 100 ms at a time; an event goes out each time the text grows.
            foreach (var e in listener.Feed(pcm.AsSpan(offset, Math.Min(step, pcm.Length - offset))))
            {
                if (e.Kind == HeardKind.End)
                {
                    heard.Add(e.Sentence);
                }
                string grown = string.Concat(heard.Select(s => s.Text)) + (e.Kind == HeardKind.Partial ? e.Sentence.Text : string.Empty);
                if (grown.Length > text.Length)
                {
                    text = grown;
                    await Sse(context, ++events, FlashResult(requestId, [.. heard, .. e.Kind == HeardKind.Partial ? [e.Sentence] : Array.Empty<HeardSentence>()], false, seconds));
                }
            }
        }
        heard.AddRange(listener.Flush().Select(e => e.Sentence));
        await Sse(context, ++events, FlashResult(requestId, heard, true, seconds));
    }

    private static async Task Sse(HttpContext context, int id, JsonObject data)
    {
        await context.Response.WriteAsync($"id:{id}\nevent:result\ndata:{data.ToJsonString()}\n\n");
        await context.Response.Body.FlushAsync();
    }

    private static JsonObject FlashResult(string requestId, List<HeardSentence> sentences, bool end, long seconds)
    {
        string text = string.Concat(sentences.Select(s => s.Text));
        return new JsonObject
        {
            ["request_id"] = requestId,
            ["output"] = new JsonObject
            {
                ["text"] = text,
                ["sentence"] = new JsonObject
                {
                    ["sentence_id"] = 0,
                    ["text"] = text,
                    ["begin_time"] = sentences.Count > 0 ? sentences[0].BeginMs : 0,
                    ["end_time"] = end && sentences.Count > 0 ? sentences[^1].EndMs : null,
                    ["sentence_end"] = end,
                    ["channel_id"] = 0,
                    ["words"] = StandInSpeech.WordsJson(sentences),
                },
            },
            ["usage"] = end ? new JsonObject { ["duration"] = seconds } : null,
        };
    }
}

/// <summary>A file that can't be fetched or read.</summary>
public sealed class AudioException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>Audio read from a URL, a file or a data: URI: WAV (its header gives rate and channels) or raw PCM.</summary>
public sealed record Audio(byte[] Pcm, int SampleRate, int Channels, string Format)
{
    private static readonly HttpClient Fetcher = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<Audio> Load(string source, int? rawSampleRate)
    {
        byte[] data;
        try
        {
            if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                data = Convert.FromBase64String(source[(source.IndexOf(',') + 1)..]);
            }
            else if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                data = await Fetcher.GetByteArrayAsync(source);
            }
            else if (source.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                data = await File.ReadAllBytesAsync(new Uri(source).LocalPath);
            }
            else
            {
                throw new AudioException("InvalidFile.URL", $"'{source}' is neither a URL nor a data: URI.");
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or FormatException or UriFormatException or TaskCanceledException)
        {
            throw new AudioException("InvalidFile.DownloadFailed", $"The file could not be read: {e.Message}");
        }
        if (StandInSpeech.TryReadWav(data, out int rate, out int channels, out int offset))
        {
            return new Audio(data[offset..], rate, Math.Max(1, channels), "wav");
        }
        if (Encoding.ASCII.GetString(data, 0, Math.Min(4, data.Length)) == "RIFF" || data.Length % 2 != 0)
        {
            throw new AudioException("InvalidFile.DecodeFailed", "The file is neither WAV nor 16-bit PCM.");
        }
        return new Audio(data, rawSampleRate ?? 16000, 1, "pcm");
    }
}
