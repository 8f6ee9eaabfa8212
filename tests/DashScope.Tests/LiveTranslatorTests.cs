/*
 * Runs QwenLiveTranslator against StandIn.Realtime with target language "en" and a corpus phrase
 * map. The first test speaks two Chinese sentences and checks that each comes back as a source
 * transcript, translated text and translated audio, with usage per response. Handlers feed
 * concurrent queues, and a TaskCompletionSource is released on the second ResponseCompleted, so
 * both sentences are done before FinishAsync. The second test shows that a model the server
 * refuses makes ConnectAsync itself throw.
 */
using System.Collections.Concurrent;
using DashScope.Qwen;

namespace DashScope.Tests;

/// <summary>QwenLiveTranslator against the stand-in.</summary>
public class LiveTranslatorTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds fresh options per call, so one test's Model change cannot leak into another.
    /// CorpusPhrases maps a source phrase to a fixed rendering, which appears in the first expected
    /// translation.
    /// </summary>
    private static QwenLiveTranslateOptions Options() => new()
    {
        Url = StandIn.Realtime, ApiKey = StandIn.ApiKey, VadSilenceMs = 300, TargetLanguage = "en",
        CorpusPhrases = new Dictionary<string, string> { ["阿里云"] = "Alibaba Cloud" },
    };

    [Fact]
    public async Task Spoken_sentences_come_back_transcribed_and_translated()
    {
        await using var translator = new QwenLiveTranslator(Options());
        var partial = new ConcurrentQueue<string>();
        var sources = new ConcurrentQueue<string>();
        var deltas = new ConcurrentQueue<string>();
        var translations = new ConcurrentQueue<string>();
        var summaries = new ConcurrentQueue<QwenResponseSummary>();
        int audioBytes = 0, audioDone = 0;
        bool finished = false;
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        translator.SourceTranscriptUpdated += (_, e) => partial.Enqueue(e.Text);
        translator.SourceTranscriptCompleted += (_, e) => sources.Enqueue(e.Text);
        translator.TranslationTextDelta += (_, e) => deltas.Enqueue(e.Delta);
        translator.TranslationCompleted += (_, e) => translations.Enqueue(e.Text);
        translator.TranslatedAudioChunk += (_, e) => audioBytes += e.Pcm.Length;
        translator.TranslatedAudioCompleted += (_, _) => audioDone++;
        translator.ResponseCompleted += (_, e) =>
        {
            summaries.Enqueue(e);
            // Count is read after Enqueue, so the second summary releases the wait; any later one
            // is ignored by TrySetResult.
            if (summaries.Count == 2)
            {
                second.TrySetResult();
            }
        };
        translator.RawServerEvent += (_, e) => finished |= e.Type == "session.finished";

        await translator.ConnectAsync();
        // Sends a 2048-byte zero image ahead of the audio. The asserts below expect the first
        // response's input to exceed its audio input by 3 tokens and the second response's input
        // to have no extra tokens.
        await translator.AppendImageAsync(Convert.ToBase64String(new byte[2048]));
        await translator.AppendAudioAsync(StandIn.Speech(16000, "我在阿里云工作。", "你好。"));
        await second.Task.WaitAsync(Wait);
        await translator.FinishAsync();

        Assert.Contains("我在阿里", partial);
        Assert.Equal(["我在阿里云工作。", "你好。"], sources);
        Assert.Equal(["[en] 我在Alibaba Cloud工作。", "[en] 你好。"], translations);
        // The streamed deltas joined together must equal the completed translations joined
        // together, so no delta is lost or repeated.
        Assert.Equal(string.Concat(translations), string.Concat(deltas));
        Assert.True(audioBytes > 0);
        // One audio-completed event is expected per translated sentence.
        Assert.Equal(2, audioDone);
        var (first, next) = (summaries.First(), summaries.Last());
        Assert.Equal(first.AudioInputTokens + 3, first.InputTokens);
        Assert.Equal(next.AudioInputTokens, next.InputTokens);
        Assert.True(next.AudioOutputTokens > 0);
        Assert.True(finished);
    }

    [Fact]
    public async Task An_unknown_model_fails_the_connect()
    {
        var options = Options();
        // The server refuses this name, so ConnectAsync throws with code ServerError.
        options.Model = "qwen3-livetranslate-flash";
        await using var translator = new QwenLiveTranslator(options);

        var error = await Assert.ThrowsAsync<DashScopeException>(() => translator.ConnectAsync());

        Assert.Equal(DashScopeErrorCode.ServerError, error.Code);
    }
}
