// Stand-in for DashScope's service, for local runs and tests: the session protocol of
// /api-ws/v1/realtime, with stand-in speech and replies that say back what they got.
using System.Text;
using System.Text.Json.Nodes;

namespace DashScopeStandIn;

/// <summary>One realtime session; the model chooses the dialect.</summary>
public static class RealtimeSession
{
    public static async Task RunAsync(Ws ws, string model)
    {
        Dialect? dialect = Dialect.For(ws, model);
        if (dialect is null)
        {
            // The error comes instead of session.created.
            await new RealtimeDialect(ws).ErrorAsync("ModelNotFound", $"Model '{model}' is not served on the realtime path.");
            await ws.CloseAsync();
            return;
        }
        await ws.SendAsync(new JsonObject
        {
            ["event_id"] = "event_" + Guid.NewGuid().ToString("N"),
            ["type"] = "session.created",
            ["session"] = new JsonObject { ["id"] = "sess_" + Guid.NewGuid().ToString("N"), ["model"] = model },
        });
        while (await ws.ReceiveAsync() is { } message)
        {
            JsonObject? frame = null;
            try
            {
                frame = message.Text is null ? null : JsonNode.Parse(message.Text) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
            }
            string? type = frame?["type"] is JsonValue v && v.TryGetValue(out string? t) ? t : null;
            if (frame is null || type is null)
            {
                await dialect.ErrorAsync("invalid_json", "The event is not a JSON object with a type.");
            }
            else if (await dialect.HandleAsync(type, frame))
            {
                break;
            }
        }
        await ws.CloseAsync();
    }
}

/// <summary>What every dialect shares: sending events, errors, tokens and tools.</summary>
public abstract class Dialect(Ws ws)
{
    /// <summary>Sample rate of the audio that the stand-in speaks.</summary>
    protected const int OutputRate = 24000;

    protected readonly Ws Ws = ws;
    private int _counter;

    /// <summary>The session's settings, as the last session.update left them.</summary>
    protected JsonObject Session { get; private set; } = new();

    public static Dialect? For(Ws ws, string model)
    {
        if (model.StartsWith("qwen", StringComparison.Ordinal) && model.Contains("-livetranslate-", StringComparison.Ordinal)
            && model.Contains("realtime", StringComparison.Ordinal))
        {
            return new TranslateDialect(ws);
        }
        if (model.StartsWith("qwen-audio-", StringComparison.Ordinal) && model.Contains("-live", StringComparison.Ordinal))
        {
            return new LiveDialect(ws);
        }
        bool realtime = (model.StartsWith("qwen-audio-", StringComparison.Ordinal) && model.Contains("-realtime", StringComparison.Ordinal))
            || (model.StartsWith("qwen", StringComparison.Ordinal) && model.Contains("-omni-", StringComparison.Ordinal)
                && (model.Contains("realtime", StringComparison.Ordinal) || model.Contains("latest", StringComparison.Ordinal)))
            || (model.StartsWith("qwen", StringComparison.Ordinal) && model.Contains("-asr-", StringComparison.Ordinal)
                && model.Contains("realtime", StringComparison.Ordinal));
        return realtime ? new RealtimeDialect(ws) : null;
    }

    /// <summary>Hears the session's input audio; a session.update starts a new one.</summary>
    protected SpeechListener? Listener { get; set; }

    /// <summary>Handles a client event; true once the session has ended.</summary>
    public async Task<bool> HandleAsync(string type, JsonObject frame)
    {
        if (type == "session.update")
        {
            await UpdateSessionAsync(frame);
            Listener = null;
            return false;
        }
        if (await HandleDialectAsync(type, frame) is { } done)
        {
            return done;
        }
        await ErrorAsync("invalid_event", $"Event type '{type}' is not known here.");
        return false;
    }

    /// <summary>Handles an event of the dialect: true once the session has ended, null for an unknown type.</summary>
    protected abstract Task<bool?> HandleDialectAsync(string type, JsonObject frame);

    protected string NextId(string prefix) => prefix + "_" + Interlocked.Increment(ref _counter);

    protected Task SendAsync(string type, JsonObject body)
    {
        var frame = new JsonObject { ["event_id"] = NextId("event"), ["type"] = type };
        foreach (var (key, value) in body)
        {
            frame[key] = value?.DeepClone();
        }
        return Ws.SendAsync(frame);
    }

    public Task ErrorAsync(string code, string message) =>
        SendAsync("error", new JsonObject
        {
            ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message },
        });

    /// <summary>session.update: the given settings replace the kept ones; answered with the whole set.</summary>
    private Task UpdateSessionAsync(JsonObject frame)
    {
        if (frame["session"] is JsonObject update)
        {
            foreach (var (key, value) in update)
            {
                Session[key] = value?.DeepClone();
            }
        }
        return SendAsync("session.updated", new JsonObject { ["session"] = Session.DeepClone() });
    }

    protected bool Speaks => Session["modalities"] is not JsonArray m || m.Any(x => x?.GetValue<string>() == "audio");

    /// <summary>Silence that ends a turn: turn_detection.silence_duration_ms, else the given default.</summary>
    protected int SilenceMs(int fallback) => Session["turn_detection"]?["silence_duration_ms"]?.GetValue<int>() ?? fallback;

    protected static byte[] Base64(JsonObject frame, string name)
    {
        try
        {
            return Convert.FromBase64String(frame[name]?.GetValue<string>() ?? string.Empty);
        }
        catch (FormatException)
        {
            return [];
        }
    }

    /// <summary>
    /// Says the text: transcript deltas a word at a time with stand-in speech when modalities ask
    /// for audio, else text deltas. Returns how long the speech is, in milliseconds.
    /// </summary>
    protected async Task<long> SayAsync(string itemId, string text)
    {
        string prefix = Speaks ? "response.audio_transcript" : "response.text";
        string[] words = text.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            await SendAsync(prefix + ".delta", new JsonObject { ["item_id"] = itemId, ["delta"] = i < words.Length - 1 ? words[i] + " " : words[i] });
        }
        long spokenMs = 0;
        if (Speaks)
        {
            byte[] audio = StandInSpeech.Synthesize(text, OutputRate);
            spokenMs = StandInSpeech.DurationMs(audio.Length, OutputRate);
            await SendAsync("response.audio.delta", new JsonObject { ["item_id"] = itemId, ["delta"] = Convert.ToBase64String(audio) });
            await SendAsync("response.audio.done", new JsonObject { ["item_id"] = itemId });
        }
        await SendAsync(prefix + ".done", new JsonObject { ["item_id"] = itemId, [Speaks ? "transcript" : "text"] = text });
        return spokenMs;
    }

    /// <summary>A token per 4 bytes of text.</summary>
    protected static int TextTokens(string text) => (Encoding.UTF8.GetByteCount(text) + 3) / 4;

    /// <summary>A token per 40 ms of audio.</summary>
    protected static int AudioTokens(long ms) => (int)(ms / 40);

    /// <summary>A declared function whose name appears in the words, as a function_call item; else null.</summary>
    protected JsonObject? FunctionCalled(string words)
    {
        foreach (var tool in Session["tools"] as JsonArray ?? [])
        {
            string? name = (tool?["name"] ?? tool?["function"]?["name"])?.GetValue<string>();
            if (!string.IsNullOrEmpty(name) && words.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return new JsonObject
                {
                    ["type"] = "function_call",
                    ["call_id"] = NextId("call"),
                    ["name"] = name,
                    ["arguments"] = new JsonObject { ["text"] = words }.ToJsonString(),
                };
            }
        }
        return null;
    }
}

/// <summary>The realtime dialect: input_audio_buffer.*, conversation.item.create, response.*.</summary>
public sealed class RealtimeDialect(Ws ws) : Dialect(ws)
{
    private const int InputRate = 16000;
    private readonly MemoryStream _buffer = new();
    private string? _itemId;
    private string? _input;
    private string? _functionOutput;
    private long _heardMs;

    private bool ServerTurns => Session["turn_detection"] is JsonObject || !Session.ContainsKey("turn_detection");

    protected override async Task<bool?> HandleDialectAsync(string type, JsonObject frame)
    {
        switch (type)
        {
            case "input_audio_buffer.append":
                await AppendAsync(Base64(frame, "audio"));
                return false;
            case "input_audio_buffer.commit":
                await CommitAsync();
                return false;
            case "conversation.item.create":
                await CreateItemAsync(frame["item"] as JsonObject);
                return false;
            case "response.create":
                await RespondAsync();
                return false;
            case "session.finish":
                await SendAsync("session.finished", new JsonObject());
                return true;
            default:
                return null;
        }
    }

    private async Task AppendAsync(byte[] audio)
    {
        _heardMs += StandInSpeech.DurationMs(audio.Length, InputRate);
        if (!ServerTurns)
        {
            // The client ends the turn: audio waits in the buffer for input_audio_buffer.commit.
            _buffer.Write(audio);
            return;
        }
        Listener ??= new SpeechListener(InputRate, SilenceMs(800));
        foreach (var e in Listener.Feed(audio))
        {
            switch (e.Kind)
            {
                case HeardKind.Begin:
                    _itemId = NextId("item");
                    await SendAsync("input_audio_buffer.speech_started", new JsonObject { ["audio_start_ms"] = e.Sentence.BeginMs, ["item_id"] = _itemId });
                    break;
                case HeardKind.Partial:
                    await SendAsync("conversation.item.input_audio_transcription.text", new JsonObject { ["item_id"] = _itemId, ["text"] = e.Sentence.Text });
                    break;
                default:
                    await SendAsync("input_audio_buffer.speech_stopped", new JsonObject { ["audio_end_ms"] = e.Sentence.EndMs, ["item_id"] = _itemId });
                    await TranscribedAsync(e.Sentence.Text);
                    await RespondAsync();
                    break;
            }
        }
    }

    private async Task CommitAsync()
    {
        _itemId = NextId("item");
        // Committed audio is transcribed by StandInSpeech.Recognize, not by a speech model.
        var heard = StandInSpeech.Recognize(_buffer.ToArray(), InputRate);
        _buffer.SetLength(0);
        await TranscribedAsync(string.Concat(heard.Select(s => s.Text)));
    }

    private async Task TranscribedAsync(string transcript)
    {
        await SendAsync("input_audio_buffer.committed", new JsonObject { ["item_id"] = _itemId });
        await SendAsync("conversation.item.input_audio_transcription.completed",
            new JsonObject { ["item_id"] = _itemId, ["content_index"] = 0, ["transcript"] = transcript });
        _input = transcript;
    }

    private async Task CreateItemAsync(JsonObject? item)
    {
        string? itemType = item?["type"]?.GetValue<string>();
        if (itemType == "function_call_output")
        {
            _functionOutput = item!["output"]?.GetValue<string>() ?? string.Empty;
        }
        else if (itemType == "message" && item!["content"] is JsonArray content)
        {
            _input = string.Concat(content.Where(c => c?["type"]?.GetValue<string>() == "input_text").Select(c => c!["text"]?.GetValue<string>()));
        }
        else
        {
            await ErrorAsync("invalid_value", $"Item type '{itemType}' can't be created here.");
            return;
        }
        item!["id"] = NextId("item");
        await SendAsync("conversation.item.created", new JsonObject { ["item"] = item.DeepClone() });
    }

    /// <summary>A reply to the last input: the function's output if one came, else the user's words.</summary>
    private async Task RespondAsync()
    {
        string responseId = NextId("resp");
        string input = _input ?? string.Empty;
        string? functionOutput = _functionOutput;
        long heardMs = _heardMs;
        _input = null;
        _functionOutput = null;
        _heardMs = 0;
        await SendAsync("response.created", new JsonObject
        {
            ["response"] = new JsonObject { ["id"] = responseId, ["status"] = "in_progress", ["output"] = new JsonArray() },
        });
        // A call is chosen only when a declared tool's name appears in the input text, whereas a
        // real model decides on calls itself; otherwise the reply repeats the input or the
        // function output instead of a generated answer.
        var call = functionOutput is null ? FunctionCalled(input) : null;
        string reply = functionOutput ?? input;
        long spokenMs = 0;
        JsonObject content;
        if (call is not null)
        {
            reply = string.Empty;
            content = call;
        }
        else
        {
            spokenMs = await SayAsync(NextId("item"), reply);
            content = new JsonObject
            {
                ["type"] = "message",
                ["role"] = "assistant",
                ["content"] = new JsonArray(Speaks
                    ? new JsonObject { ["type"] = "audio", ["transcript"] = reply }
                    : new JsonObject { ["type"] = "text", ["text"] = reply }),
            };
        }
        // Text tokens follow the four-bytes rule rather than a model tokenizer, so these counts
        // may differ from what DashScope's realtime models report.
        int inText = TextTokens(input + functionOutput), inAudio = AudioTokens(heardMs);
        int outText = TextTokens(reply + call?["arguments"]), outAudio = AudioTokens(spokenMs);
        await SendAsync("response.done", new JsonObject
        {
            ["response"] = new JsonObject
            {
                ["id"] = responseId,
                ["status"] = "completed",
                ["output"] = new JsonArray(content),
                ["usage"] = new JsonObject
                {
                    ["total_tokens"] = inText + inAudio + outText + outAudio,
                    ["input_tokens"] = inText + inAudio,
                    ["output_tokens"] = outText + outAudio,
                    ["input_tokens_details"] = new JsonObject { ["text_tokens"] = inText, ["audio_tokens"] = inAudio },
                    ["output_tokens_details"] = new JsonObject { ["text_tokens"] = outText, ["audio_tokens"] = outAudio },
                },
            },
        });
    }
}
