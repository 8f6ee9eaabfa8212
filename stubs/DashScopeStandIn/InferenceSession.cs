// Stand-in for DashScope's service, for local runs and tests: the task protocol of
// /api-ws/v1/inference (run-task, continue-task, finish-task), with stand-in speech only.
using System.Text;
using System.Text.Json.Nodes;

namespace DashScopeStandIn;

/// <summary>One task over one WebSocket: speech synthesis or realtime recognition.</summary>
public sealed class InferenceSession(Ws ws)
{
    private enum Kind
    {
        Sambert,
        Duplex,
        Recognition,
    }

    private string _taskId = string.Empty;
    private Kind _kind;
    private string _format = "pcm";
    private int _sampleRate = 16000;
    private bool _wordTimestamps;
    private bool _intermediate = true;
    private bool _tokenUsage;
    private string _pending = string.Empty;
    private int _sentenceIndex;
    private int _characters;
    private long _audioBytes;
    private bool _wavHeaderSent;
    private SpeechListener? _listener;
    private byte[] _wavHead = [];
    private bool _wavHeadRead;
    private int _textBytes;

    public async Task RunAsync()
    {
        while (await ws.ReceiveAsync() is { } message)
        {
            bool done;
            if (message.Binary is { } audio)
            {
                done = await OnAudioAsync(audio);
            }
            else
            {
                done = await OnFrameAsync(message.Text!);
            }
            if (done)
            {
                break;
            }
        }
        await ws.CloseAsync();
    }

    /// <summary>Handles a text frame; true once the task has ended.</summary>
    private async Task<bool> OnFrameAsync(string text)
    {
        JsonNode? frame;
        try
        {
            frame = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            return await FailAsync("InvalidParameter", "The frame is not JSON.");
        }
        string? action = frame?["header"]?["action"]?.GetValue<string>();
        var payload = frame?["payload"];
        if (action == "run-task")
        {
            if (_taskId.Length > 0)
            {
                return await FailAsync("InvalidParameter", "run-task was already received.");
            }
            _taskId = frame?["header"]?["task_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
            return await StartAsync(payload);
        }
        if (_taskId.Length == 0)
        {
            return await FailAsync("InvalidParameter", $"'{action}' came before run-task.");
        }
        switch (action)
        {
            case "continue-task" when _kind == Kind.Duplex:
                _pending += payload?["input"]?["text"]?.GetValue<string>() ?? string.Empty;
                var sentences = StandInSpeech.SplitSentences(_pending, out _pending);
                foreach (string sentence in sentences)
                {
                    await SpeakSentenceAsync(sentence);
                }
                return false;
            case "continue-task" when _kind == Kind.Recognition:
                // A context for recognition is accepted; stand-in recognition does not use it.
                return false;
            case "finish-task":
                return await FinishAsync(payload?["input"]?["directive"]?.GetValue<string>());
            default:
                return await FailAsync("InvalidParameter", $"'{action}' is not expected now.");
        }
    }

    private async Task<bool> StartAsync(JsonNode? payload)
    {
        string task = payload?["task"]?.GetValue<string>() ?? string.Empty;
        string model = payload?["model"]?.GetValue<string>() ?? string.Empty;
        var parameters = payload?["parameters"];
        if (task == "tts" && model.StartsWith("sambert-", StringComparison.Ordinal) && model.EndsWith("-v1", StringComparison.Ordinal))
        {
            _kind = Kind.Sambert;
        }
        else if (task == "tts" && (model.StartsWith("cosyvoice-", StringComparison.Ordinal) || IsQwenAudio(model, "-tts")))
        {
            _kind = Kind.Duplex;
            _tokenUsage = model.StartsWith("qwen-audio-", StringComparison.Ordinal);
        }
        else if (task == "asr" && (model.StartsWith("fun-asr-realtime", StringComparison.Ordinal)
                 || IsQwenAudio(model, "-asr-flash-streaming") || IsQwenAudio(model, "-asr-flash-message")))
        {
            _kind = Kind.Recognition;
        }
        else
        {
            return await FailAsync("ModelNotFound", $"Model '{model}' is not served for task '{task}'.");
        }

        // Only the format, sample rate, word timestamps, intermediate results and sentence silence
        // are read here; voice, volume, rate and pitch are ignored, whereas DashScope's synthesis
        // speaks the text in the requested voice.
        _format = parameters?["format"]?.GetValue<string>() ?? "pcm";
        // Any format other than pcm or wav ends the task with task-failed here, while DashScope's
        // synthesis also serves mp3.
        if (_format is not ("pcm" or "wav"))
        {
            return await FailAsync("InvalidParameter", $"Format '{_format}' is not supported; use pcm or wav.");
        }
        _sampleRate = parameters?["sample_rate"]?.GetValue<int>() ?? 16000;
        _wordTimestamps = parameters?["word_timestamp_enabled"]?.GetValue<bool>() ?? false;
        _intermediate = parameters?["intermediate_result_enabled"]?.GetValue<bool>() ?? true;
        _listener = new SpeechListener(_sampleRate,
            parameters?["max_sentence_silence"]?.GetValue<int>() ?? StandInSpeech.DefaultSilenceMs);
        await SendEventAsync("task-started", new JsonObject());

        if (_kind == Kind.Sambert)
        {
            // One shot: the whole text is synthesized at once, then the task ends.
            string text = payload?["input"]?["text"]?.GetValue<string>() ?? string.Empty;
            var sentences = StandInSpeech.SplitSentences(text, out string rest);
            if (rest.Trim().Length > 0)
            {
                sentences.Add(rest.Trim());
            }
            // The bytes come from StandInSpeech.Synthesize rather than from a voice model, so they
            // carry no real speech of the text.
            var audio = sentences.Select(s => StandInSpeech.Synthesize(s, _sampleRate)).ToList();
            if (_format == "wav")
            {
                await ws.SendBinaryAsync(StandInSpeech.WavHeader(_sampleRate, audio.Sum(a => a.Length)));
            }
            for (int i = 0; i < sentences.Count; i++)
            {
                long beginMs = StandInSpeech.DurationMs(_audioBytes, _sampleRate);
                await SendAudioAsync(audio[i]);
                _characters += sentences[i].Length;
                var sentence = new JsonObject
                {
                    ["index"] = i,
                    ["begin_time"] = beginMs,
                    ["end_time"] = beginMs + StandInSpeech.DurationMs(audio[i].Length, _sampleRate) - StandInSpeech.SentenceGapMs,
                };
                if (_wordTimestamps)
                {
                    sentence["words"] = StandInSpeech.WordsJson(StandInSpeech.Recognize(audio[i], _sampleRate), beginMs);
                }
                await SendEventAsync("result-generated", new JsonObject
                {
                    ["output"] = new JsonObject { ["sentence"] = sentence },
                    ["usage"] = new JsonObject { ["characters"] = _characters },
                });
            }
            await SendEventAsync("task-finished", new JsonObject { ["output"] = new JsonObject(), ["usage"] = Usage() });
            return true;
        }
        return false;
    }

    private static bool IsQwenAudio(string model, string stage) =>
        model.StartsWith("qwen-audio-", StringComparison.Ordinal) && model.Contains(stage, StringComparison.Ordinal);

    private async Task<bool> OnAudioAsync(byte[] audio)
    {
        if (_kind != Kind.Recognition || _listener is null)
        {
            return await FailAsync("InvalidParameter", "Binary audio is expected only in a recognition task.");
        }
        if (_format == "wav" && !_wavHeadRead)
        {
            // The RIFF header is read off the start of the stream before any sample is heard.
            _wavHead = [.. _wavHead, .. audio];
            if (!StandInSpeech.TryReadWav(_wavHead, out _, out _, out int offset))
            {
                return false;
            }
            audio = _wavHead[offset..];
            _wavHeadRead = true;
        }
        _audioBytes += audio.Length;
        // Sentences come from the stub's SpeechListener, not from a speech recognition model as in
        // DashScope's recognition task.
        await SendHeardAsync(_listener.Feed(audio));
        return false;
    }

    private async Task SendHeardAsync(List<HeardEvent> events)
    {
        foreach (var e in events)
        {
            if (e.Kind == HeardKind.Partial && !_intermediate)
            {
                continue;
            }
            var s = e.Sentence;
            await SendEventAsync("result-generated", new JsonObject
            {
                ["output"] = new JsonObject
                {
                    ["sentence"] = new JsonObject
                    {
                        ["sentence_id"] = s.Index,
                        ["begin_time"] = s.BeginMs,
                        ["end_time"] = s.EndMs,
                        ["text"] = s.Text,
                        ["words"] = StandInSpeech.WordsJson([s]),
                        ["sentence_begin"] = e.Kind == HeardKind.Begin,
                        ["sentence_end"] = e.Kind == HeardKind.End,
                    },
                },
                ["usage"] = e.Kind == HeardKind.End ? Usage() : null,
            });
        }
    }

    /// <summary>One sentence of duplex synthesis: begin, audio, synthesis, end.</summary>
    private async Task SpeakSentenceAsync(string sentence)
    {
        var output = new JsonObject
        {
            ["sentence"] = new JsonObject { ["index"] = _sentenceIndex, ["words"] = new JsonArray() },
            ["original_text"] = sentence,
            ["normalized_text"] = sentence,
        };
        await SendSentenceAsync("sentence-begin", output, null);
        byte[] audio = StandInSpeech.Synthesize(sentence, _sampleRate);
        if (_format == "wav" && !_wavHeaderSent)
        {
            // Duplex audio has no known length: the header announces the largest size.
            _wavHeaderSent = true;
            await ws.SendBinaryAsync(StandInSpeech.WavHeader(_sampleRate, int.MaxValue - 36));
        }
        await SendAudioAsync(audio);
        _characters += sentence.Length;
        _textBytes += Encoding.UTF8.GetByteCount(sentence);
        await SendSentenceAsync("sentence-synthesis", output, null);
        await SendSentenceAsync("sentence-end", output, new JsonObject { ["characters"] = _characters });
        _sentenceIndex++;
    }

    private Task SendSentenceAsync(string type, JsonObject output, JsonObject? usage)
    {
        var copy = output.DeepClone().AsObject();
        copy["type"] = type;
        return SendEventAsync("result-generated", new JsonObject { ["output"] = copy, ["usage"] = usage });
    }

    private async Task SendAudioAsync(byte[] audio)
    {
        // Audio goes out in frames of about 100 ms.
        int frame = Math.Max(2, _sampleRate / 10 * 2);
        for (int offset = 0; offset < audio.Length; offset += frame)
        {
            await ws.SendBinaryAsync(audio[offset..Math.Min(audio.Length, offset + frame)]);
        }
        _audioBytes += audio.Length;
    }

    private async Task<bool> FinishAsync(string? directive)
    {
        if (_kind == Kind.Duplex)
        {
            if (directive == "cancel")
            {
                // What is not yet synthesized is dropped.
                _pending = string.Empty;
            }
            else if (_pending.Trim().Length > 0)
            {
                await SpeakSentenceAsync(_pending.Trim());
                _pending = string.Empty;
            }
        }
        else if (_listener is not null)
        {
            await SendHeardAsync(_listener.Flush());
        }
        await SendEventAsync("task-finished", new JsonObject { ["output"] = new JsonObject(), ["usage"] = Usage() });
        return true;
    }

    private JsonObject Usage()
    {
        if (_kind == Kind.Recognition)
        {
            return new JsonObject { ["duration"] = Math.Round(_audioBytes / 2.0 / _sampleRate, 3) };
        }
        var usage = new JsonObject { ["characters"] = _characters };
        if (_tokenUsage)
        {
            // Token counts: a token per 4 bytes of text in, a token per 40 ms of audio out.
            int input = (_textBytes + 3) / 4;
            int output = (int)(StandInSpeech.DurationMs(_audioBytes, _sampleRate) / 40);
            usage["input_tokens"] = input;
            usage["output_tokens"] = output;
            usage["total_tokens"] = input + output;
        }
        return usage;
    }

    private Task SendEventAsync(string name, JsonObject payload) =>
        ws.SendAsync(new JsonObject
        {
            ["header"] = new JsonObject { ["task_id"] = _taskId, ["event"] = name, ["attributes"] = new JsonObject() },
            ["payload"] = payload,
        });

    /// <summary>task-failed, after which the socket is closed.</summary>
    private async Task<bool> FailAsync(string code, string message)
    {
        await ws.SendAsync(new JsonObject
        {
            ["header"] = new JsonObject
            {
                ["task_id"] = _taskId,
                ["event"] = "task-failed",
                ["error_code"] = code,
                ["error_message"] = message,
                ["attributes"] = new JsonObject(),
            },
            ["payload"] = new JsonObject(),
        });
        return true;
    }
}
