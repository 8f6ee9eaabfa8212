// Stand-in for DashScope's service, for local runs and tests: the live translation dialect of
// /api-ws/v1/realtime. Its "translation" marks each heard sentence with the target language and
// applies the session's corpus phrases; no real translation is done.
using System.Text.Json.Nodes;

namespace DashScopeStandIn;

/// <summary>The translation dialect: heard sentences come back transcribed, then translated.</summary>
public sealed class TranslateDialect(Ws ws) : Dialect(ws)
{
    private long _heardMs;
    private int _imageTokens;
    private string? _itemId;

    private int InputRate => Session["sample_rate"]?.GetValue<int>() ?? 16000;

    protected override async Task<bool?> HandleDialectAsync(string type, JsonObject frame)
    {
        switch (type)
        {
            case "input_audio_buffer.append":
                await AppendAsync(Base64(frame, "audio"));
                return false;
            case "input_image_buffer.append":
                // An image counts a token per KiB in the next response's input.
                _imageTokens += Base64(frame, "image").Length / 1024 + 1;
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
        Listener ??= new SpeechListener(InputRate, SilenceMs(StandInSpeech.DefaultSilenceMs));
        foreach (var e in Listener.Feed(audio))
        {
            switch (e.Kind)
            {
                case HeardKind.Begin:
                    _itemId = NextId("item");
                    break;
                case HeardKind.Partial:
                    await SendAsync("conversation.item.input_audio_transcription.text", new JsonObject { ["item_id"] = _itemId, ["text"] = e.Sentence.Text });
                    break;
                default:
                    await SendAsync("conversation.item.input_audio_transcription.completed", new JsonObject { ["item_id"] = _itemId, ["transcript"] = e.Sentence.Text });
                    await TranslateAsync(e.Sentence.Text);
                    break;
            }
        }
    }

    /// <summary>The sentence with each corpus phrase replaced by its translation, marked with the target language.</summary>
    private string Translation(string sentence)
    {
        foreach (var (phrase, translation) in Session["translation"]?["corpus"]?["phrases"] as JsonObject ?? [])
        {
            sentence = sentence.Replace(phrase, translation?.GetValue<string>() ?? string.Empty, StringComparison.Ordinal);
        }
        return $"[{Session["translation"]?["language"]?.GetValue<string>() ?? "en"}] {sentence}";
    }

    private async Task TranslateAsync(string sentence)
    {
        string responseId = NextId("resp");
        string translation = Translation(sentence);
        await SendAsync("response.created", new JsonObject { ["response"] = new JsonObject { ["id"] = responseId, ["status"] = "in_progress" } });
        long spokenMs = await SayAsync(NextId("item"), translation);
        int inAudio = AudioTokens(_heardMs), outAudio = AudioTokens(spokenMs), outText = TextTokens(translation);
        int input = inAudio + _imageTokens;
        await SendAsync("response.done", new JsonObject
        {
            ["response"] = new JsonObject
            {
                ["id"] = responseId,
                ["status"] = "completed",
                ["usage"] = new JsonObject
                {
                    ["total_tokens"] = input + outText + outAudio,
                    ["input_tokens"] = input,
                    ["output_tokens"] = outText + outAudio,
                    ["input_tokens_details"] = new JsonObject { ["audio_tokens"] = inAudio, ["image_tokens"] = _imageTokens },
                    ["output_tokens_details"] = new JsonObject { ["text_tokens"] = outText, ["audio_tokens"] = outAudio },
                },
            },
        });
        _heardMs = 0;
        _imageTokens = 0;
    }
}
