// Stand-in for DashScope's service, for local runs and tests: the Live dialect of
// /api-ws/v1/realtime (session.input_audio.*, delegation, response.event), with stand-in speech.
using System.Text.Json.Nodes;

namespace DashScopeStandIn;

/// <summary>
/// The Live dialect: a front model hears the user and speaks; a turn is answered by the front
/// itself (delegation none), by the client's instructions (client) or by a backend turn (responses).
/// </summary>
public sealed class LiveDialect(Ws ws) : Dialect(ws)
{
    private const int InputRate = 16000;

    /// <summary>Conversation size at which the context window counts as full.</summary>
    private const double ContextChars = 2000;

    private bool _muted;
    private long _receivedBytes;
    private long _spokenMs;
    private int _conversationChars;
    private readonly HashSet<string> _delegations = [];
    private readonly List<string> _backendItems = [];

    protected override async Task<bool?> HandleDialectAsync(string type, JsonObject frame)
    {
        switch (type)
        {
            case "session.input_audio.append":
                await AppendAsync(Base64(frame, "audio"));
                return false;
            case "session.input_audio.mute":
            case "session.input_audio.unmute":
                _muted = type.EndsWith(".mute", StringComparison.Ordinal);
                await SendAsync(_muted ? "session.input_audio.muted" : "session.input_audio.unmuted", new JsonObject());
                return false;
            case "session.item.create":
                await CreateItemAsync(frame["item"] as JsonObject);
                return false;
            case "session.instruction.append":
            case "session.thinking.append":
            case "session.commentary.append":
                await AppendDelegatedAsync(type, frame);
                return false;
            case "response.item.create":
                _backendItems.Add(TextOf(frame["item"]));
                return false;
            case "response.create":
                await SpeakTurnAsync(await BackendTurnAsync(_backendItems.LastOrDefault() ?? string.Empty));
                return false;
            case "session.close":
                await SendAsync("session.closed", new JsonObject
                {
                    ["reason"] = "client_closed",
                    ["usage"] = new JsonObject { ["seconds"] = Seconds },
                });
                return true;
            default:
                return null;
        }
    }

    private double Seconds => Math.Round(_receivedBytes / 2.0 / InputRate, 3);

    private static string TextOf(JsonNode? item) =>
        string.Concat((item?["content"] as JsonArray ?? []).Select(c => c?["text"]?.GetValue<string>()));

    private async Task AppendAsync(byte[] audio)
    {
        if (_muted)
        {
            // Audio sent while muted is not heard.
            return;
        }
        _receivedBytes += audio.Length;
        bool vad = Session["turn_detection"]?["type"]?.GetValue<string>() == "server_vad";
        Listener ??= new SpeechListener(InputRate, vad ? SilenceMs(800) : StandInSpeech.DefaultSilenceMs);
        foreach (var e in Listener.Feed(audio).Where(e => e.Kind == HeardKind.End))
        {
            await SendAsync("session.input_transcript.delta", new JsonObject
            {
                ["delta"] = e.Sentence.Text,
                ["start_ms"] = e.Sentence.BeginMs,
                ["end_ms"] = e.Sentence.EndMs,
            });
            await UserTurnAsync(e.Sentence.Text);
        }
    }

    private async Task CreateItemAsync(JsonObject? item)
    {
        switch (item?["type"]?.GetValue<string>())
        {
            case "function_call_output":
                await SpeakTurnAsync(item["output"]?.GetValue<string>() ?? string.Empty);
                break;
            case "message" when item["role"]?.GetValue<string>() == "user":
                await UserTurnAsync(TextOf(item));
                break;
            default:
                await ErrorAsync("invalid_value", "Only a user message or a function_call_output can be created.");
                break;
        }
    }

    /// <summary>The user's turn, answered as the session's delegation says.</summary>
    private async Task UserTurnAsync(string words)
    {
        _conversationChars += words.Length;
        if (FunctionCalled(words) is { } call)
        {
            await SendAsync("session.event", new JsonObject
            {
                ["event"] = new JsonObject { ["type"] = "response.output_item.done", ["item"] = call },
            });
            await UsageAsync();
            return;
        }
        switch (Session["delegation"]?["type"]?.GetValue<string>())
        {
            case "client":
                string id = NextId("dlg");
                _delegations.Add(id);
                await SendAsync("session.delegation.created", new JsonObject
                {
                    ["delegation_id"] = id,
                    ["task_id"] = NextId("task"),
                    ["summary"] = words,
                    ["offset_ms"] = Listener?.PositionMs ?? 0,
                });
                await UsageAsync();
                break;
            case "responses":
                _backendItems.Add(words);
                await SpeakTurnAsync(await BackendTurnAsync(words));
                break;
            default:
                // With no delegation, the front model speaks the user's words straight back
                // instead of answering them.
                await SpeakTurnAsync(words);
                break;
        }
    }

    /// <summary>A backend turn over the given input, shown as response.event frames; its text is the input said back.</summary>
    private async Task<string> BackendTurnAsync(string input)
    {
        // No backend model runs here: the response events carry the input itself as output_text,
        // whatever model the session names.
        string id = NextId("resp");
        string model = Session["delegation"]?["responses"]?["model"]?.GetValue<string>() ?? "backend";
        await SendAsync("response.event", new JsonObject
        {
            ["event"] = new JsonObject { ["type"] = "response.created", ["response"] = new JsonObject { ["id"] = id, ["model"] = model, ["status"] = "in_progress" } },
        });
        await SendAsync("response.event", new JsonObject
        {
            ["event"] = new JsonObject { ["type"] = "response.output_text.delta", ["delta"] = input },
        });
        await SendAsync("response.event", new JsonObject
        {
            ["event"] = new JsonObject
            {
                ["type"] = "response.completed",
                ["response"] = new JsonObject { ["id"] = id, ["model"] = model, ["status"] = "completed", ["output_text"] = input },
            },
        });
        return input;
    }

    private async Task AppendDelegatedAsync(string type, JsonObject frame)
    {
        string? id = frame["delegation_id"]?.GetValue<string>();
        if (id is null || !_delegations.Contains(id))
        {
            await ErrorAsync("invalid_delegation_id", $"No delegation '{id}' in this session.");
        }
        else if (type == "session.instruction.append")
        {
            await SpeakTurnAsync(frame["content"]?.GetValue<string>() ?? string.Empty);
        }
    }

    /// <summary>The front speaks: a transcript and an audio delta per sentence, as modalities say; then usage.</summary>
    private async Task SpeakTurnAsync(string text)
    {
        _conversationChars += text.Length;
        var sentences = StandInSpeech.SplitSentences(text, out string rest);
        if (rest.Trim().Length > 0)
        {
            sentences.Add(rest.Trim());
        }
        foreach (string sentence in sentences)
        {
            byte[] audio = StandInSpeech.Synthesize(sentence, OutputRate);
            long endMs = _spokenMs + StandInSpeech.DurationMs(audio.Length, OutputRate);
            var times = new JsonObject { ["start_ms"] = _spokenMs, ["end_ms"] = endMs };
            if (Session["modalities"] is not JsonArray m || m.Any(x => x?.GetValue<string>() == "text"))
            {
                var delta = times.DeepClone().AsObject();
                delta["delta"] = sentence;
                await SendAsync("session.output_transcript.delta", delta);
            }
            if (Speaks)
            {
                times["delta"] = Convert.ToBase64String(audio);
                await SendAsync("session.output_audio.delta", times);
            }
            _spokenMs = endMs;
        }
        await UsageAsync();
    }

    private Task UsageAsync() =>
        SendAsync("session.usage.updated", new JsonObject
        {
            ["usage"] = new JsonObject { ["seconds"] = Seconds },
            ["context_window"] = new JsonObject { ["usage_ratio"] = Math.Round(Math.Min(1, _conversationChars / ContextChars), 6) },
        });
}
