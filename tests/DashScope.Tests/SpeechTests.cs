/*
 * Covers Sambert and CosyVoice synthesis and FunAsr realtime recognition against
 * StandIn.Inference. The synthesis tests check sentence events, timestamps and usage, and that the
 * received audio matches what StandIn.Speech produces for the same sentences, which pins how
 * streamed text is split into sentences. The other tests check failure paths: a wrong key, an
 * unknown model reported exactly once through both the exception and the Failed event, and sends
 * before StartAsync refused with StateInvalid.
 */
using DashScope.Speech;

namespace DashScope.Tests;

/// <summary>Speech synthesis and realtime recognition against the stand-in.</summary>
public class SpeechTests
{
    /// <summary>
    /// SampleRate 16000 makes the received audio comparable byte for byte with
    /// StandIn.Speech(16000, …).
    /// </summary>
    private static CosyVoiceSynthesizerOptions CosyVoice(string model = "cosyvoice-v3-flash") =>
        new() { Url = StandIn.Inference, ApiKey = StandIn.ApiKey, Model = model, SampleRate = 16000 };

    [Fact]
    public async Task Sambert_synthesizes_text_with_sentence_timestamps_and_usage()
    {
        const string text = "今天天气很好。我们去公园吧。";
        await using var sambert = new SambertSpeechSynthesizer(new SambertSynthesizerOptions
        {
            Url = StandIn.Inference, ApiKey = StandIn.ApiKey, WordTimestampEnabled = true,
        });
        var sentences = new List<SambertSentenceEventArgs>();
        sambert.SentenceTimestamps += (_, e) => sentences.Add(e);

        byte[] audio = await sambert.SynthesizeAsync(text);

        // "RIFF" begins a WAV file, so SynthesizeAsync returns a whole file rather than raw PCM.
        Assert.Equal("RIFF"u8.ToArray(), audio[..4]);
        Assert.Equal(2, sentences.Count);
        Assert.Equal(0, sentences[0].BeginTimeMs);
        // The second sentence begins after the first ends, so timestamps run on across sentences
        // instead of restarting.
        Assert.True(sentences[1].BeginTimeMs > sentences[0].EndTimeMs);
        // Seven word entries are expected, one per character of 今天天气很好。 including the full stop.
        Assert.Equal(7, sentences[0].Words!.AsArray().Count);
        // Usage counts every character of the text: 7 plus 7, so 14 including both full stops.
        Assert.Equal(text.Length, sambert.Usage!.Characters);
    }

    [Fact]
    public async Task CosyVoice_streams_sentences_split_across_frames()
    {
        await using var cosy = new CosyVoiceSpeechSynthesizer(CosyVoice());
        var phases = new List<(SynthesisSentencePhase Phase, int Index, string Text)>();
        long audioBytes = 0;
        cosy.SentenceProgress += (_, e) => phases.Add((e.Phase, e.SentenceIndex, e.OriginalText));
        // Interlocked.Add is used because audio may arrive on another thread while the test thread
        // awaits.
        cosy.AudioReceived += (_, a) => Interlocked.Add(ref audioBytes, a.Length);

        await cosy.StartAsync();
        // The first sentence ends inside this chunk, while "How " continues into the next send, so
        // sentence 1 is put together across two sends.
        await cosy.SendTextAsync("Hello there. How ");
        await cosy.SendTextAsync("are you?");
        await cosy.StopAsync();

        Assert.Equal(
            [
                (SynthesisSentencePhase.Begin, 0, "Hello there."), (SynthesisSentencePhase.Synthesis, 0, "Hello there."),
                (SynthesisSentencePhase.End, 0, "Hello there."), (SynthesisSentencePhase.Begin, 1, "How are you?"),
                (SynthesisSentencePhase.Synthesis, 1, "How are you?"), (SynthesisSentencePhase.End, 1, "How are you?"),
            ],
            phases);
        // Characters are counted over the sentence texts without the space between them: 12 plus
        // 12, so 24.
        Assert.Equal("Hello there.How are you?".Length, cosy.Usage!.Characters);
        // A byte-exact length match with StandIn.Speech for both sentences shows each sentence's
        // audio is received exactly once.
        Assert.Equal(StandIn.Speech(16000, "Hello there.", "How are you?").Length, audioBytes);
    }

    [Fact]
    public async Task CosyVoice_StreamAudioAsync_yields_the_audio_of_every_segment_with_token_usage()
    {
        await using var cosy = new CosyVoiceSpeechSynthesizer(CosyVoice("qwen-audio-3.1-tts-flash"));

        // Three fragments sent with no delay between them; "第二" and "句。" must be joined into a
        // single sentence.
        byte[] audio = await cosy.SynthesizeAsync(["第一句。", "第二", "句。"], TimeSpan.Zero);

        Assert.Equal(StandIn.Speech(16000, "第一句。", "第二句。"), audio);
        // 8 is 第一句。 plus 第二句。, four characters each.
        Assert.Equal(8, cosy.Usage!.Characters);
        // For this qwen-audio model, usage also carries token counts, and the total must be input
        // plus output.
        Assert.Equal(cosy.Usage.InputTokens + cosy.Usage.OutputTokens, cosy.Usage.TotalTokens);
        Assert.True(cosy.Usage.OutputTokens > 0);
    }

    [Fact]
    public async Task CosyVoice_cancel_drops_unsynthesized_text()
    {
        await using var cosy = new CosyVoiceSpeechSynthesizer(CosyVoice());
        int sentences = 0, completed = 0;
        cosy.SentenceProgress += (_, _) => Interlocked.Increment(ref sentences);
        cosy.SynthesisCompleted += (_, _) => Interlocked.Increment(ref completed);

        await cosy.StartAsync();
        await cosy.SendTextAsync("A sentence that never ends");
        // Cancels while a sentence is still open: no sentence event fires, SynthesisCompleted
        // fires once, and no characters are billed.
        await cosy.CancelSynthesisKeepConnectionAsync();

        Assert.Equal(0, sentences);
        Assert.Equal(1, completed);
        Assert.Equal(0, cosy.Usage!.Characters);
    }

    [Fact]
    public async Task FunAsr_hears_two_sentences_of_stand_in_speech()
    {
        await using var asr = new FunAsrSpeechTranscriber(new FunAsrTranscriberOptions
        {
            Url = StandIn.Inference, ApiKey = StandIn.ApiKey, Model = "fun-asr-realtime",
        });
        int begins = 0, partials = 0;
        float? duration = null;
        asr.SentenceBegin += (_, _) => begins++;
        asr.PartialResult += (_, _) => partials++;
        asr.Completed += (_, e) => duration = e.UsageDurationSeconds;
        byte[] pcm = StandIn.Speech(16000, "Hello world.", "你好。");

        // Sends the whole stream and returns the final sentences.
        var sentences = await asr.TranscribePcmStreamAsync(new MemoryStream(pcm));

        Assert.Equal(["Hello world.", "你好。"], sentences.Select(s => s.Text));
        Assert.Equal([0L, 620L], sentences.Select(s => s.BeginTimeMs));
        Assert.Equal(120, sentences[0].EndTimeMs);
        Assert.Equal(["Hello", "world."], sentences[0].Words.Select(w => w.Text));
        Assert.Equal(2, begins);
        Assert.True(partials >= 2);
        // At 32000 bytes per second (16 kHz, two bytes per sample), the reported duration must
        // match the PCM length to three decimals.
        Assert.Equal(pcm.Length / 32000f, duration!.Value, 3);
    }

    [Fact]
    public async Task A_wrong_key_fails_authentication()
    {
        await using var cosy = new CosyVoiceSpeechSynthesizer(new CosyVoiceSynthesizerOptions
        {
            Url = StandIn.Inference, ApiKey = "sk-wrong",
        });

        var error = await Assert.ThrowsAsync<DashScopeException>(() => cosy.StartAsync());

        // A wrong key is reported as AuthFailed rather than ServerError.
        Assert.Equal(DashScopeErrorCode.AuthFailed, error.Code);
    }

    [Fact]
    public async Task An_unknown_model_fails_the_start_with_the_server_code_once()
    {
        await using var asr = new FunAsrSpeechTranscriber(new FunAsrTranscriberOptions
        {
            Url = StandIn.Inference, ApiKey = StandIn.ApiKey, Model = "paraformer-realtime-v9",
        });
        int failed = 0;
        asr.Failed += (_, _) => Interlocked.Increment(ref failed);

        var error = await Assert.ThrowsAsync<DashScopeException>(() => asr.StartAsync());
        // The short pause gives any late duplicate Failed event time to arrive before the count is
        // checked.
        await Task.Delay(200);

        Assert.Equal(DashScopeErrorCode.ServerError, error.Code);
        Assert.Equal("ModelNotFound", error.ServerErrorCode);
        Assert.Equal(1, failed);
    }

    [Fact]
    public async Task Sending_before_start_is_refused()
    {
        await using var cosy = new CosyVoiceSpeechSynthesizer(CosyVoice());
        await using var asr = new FunAsrSpeechTranscriber(new FunAsrTranscriberOptions
        {
            Url = StandIn.Inference, ApiKey = StandIn.ApiKey,
        });

        var text = await Assert.ThrowsAsync<DashScopeException>(() => cosy.SendTextAsync("Hi."));
        // 640 bytes of audio before StartAsync is refused with StateInvalid, just like text sent
        // to a synthesizer that has not started.
        var audio = await Assert.ThrowsAsync<DashScopeException>(() => asr.SendAudioAsync(new byte[640]));

        Assert.Equal(DashScopeErrorCode.StateInvalid, text.Code);
        Assert.Equal(DashScopeErrorCode.StateInvalid, audio.Code);
    }
}
