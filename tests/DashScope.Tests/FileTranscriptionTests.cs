using DashScope.Speech;
using DashScope.Transcription;

namespace DashScope.Tests;

/// <summary>Async and flash file transcription against the stand-in.</summary>
public class FileTranscriptionTests
{
    /// <summary>
    /// A Chinese sentence and an English one: the tests expect the transcript to split into exactly
    /// these two sentences and, with diarization on, to give them speakers 0 and 1.
    /// </summary>
    private const string Spoken = "第一句话。The second one.";

    /// <summary>
    /// A 20 ms poll interval keeps the waits in TranscribeAsync and WaitForCompletionAsync short in
    /// these tests.
    /// </summary>
    private static readonly FileTranscriberOptions Options = new()
    {
        Url = StandIn.Http + "/api/v1/services/audio/asr/transcription",
        ApiKey = StandIn.ApiKey,
        PollInterval = TimeSpan.FromMilliseconds(20),
    };

    private static FunAsrFlashFileTranscriber Flash() => new(new FlashFileTranscriberOptions
    {
        Url = StandIn.Http + "/api/v1/services/aigc/multimodal-generation/generation",
        ApiKey = StandIn.ApiKey,
    });

    /// <summary>A WAV file on disk, synthesized by the stand-in.</summary>
    private static async Task<string> WavFileAsync()
    {
        await using var sambert = new SambertSpeechSynthesizer(new SambertSynthesizerOptions
        {
            Url = StandIn.Inference, ApiKey = StandIn.ApiKey, Format = "wav",
        });
        // A fresh Guid name gives each call its own file, so tests running side by side never
        // overwrite each other's audio.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        await File.WriteAllBytesAsync(path, await sambert.SynthesizeAsync(Spoken));
        return path;
    }

    /// <summary>
    /// Points at a fresh temp name that nothing writes, so fetching this URL fails; tests use it as
    /// the file that is meant to fail.
    /// </summary>
    private static string Missing() => new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav")).AbsoluteUri;

    /// <summary>
    /// Adds each report to the list in the order it comes, so a test can assert the exact sequence
    /// of task states.
    /// </summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Seen { get; } = [];

        public void Report(T value) => Seen.Add(value);
    }

    [Fact]
    public async Task TranscribeAsync_transcribes_the_readable_file_and_reports_each_state()
    {
        using var transcriber = new FunAsrFileTranscriber(Options);
        var progress = new Recorder<FileTranscriptionResult>();
        string wav = new Uri(await WavFileAsync()).AbsoluteUri;

        var outputs = await transcriber.TranscribeAsync(
            new FileTranscriptionRequest { Model = "fun-asr", FileUrls = [wav, Missing()], DiarizationEnabled = true }, progress);

        // Only the readable file gives an output. The missing one shows up only in the progress
        // results, as the failed subtask at index 1.
        var file = Assert.Single(outputs).Transcription;
        Assert.Equal(wav, file.FileUrl);
        Assert.Equal(16000, file.Properties!.OriginalSamplingRate);
        Assert.Equal(Spoken, file.Transcripts[0].Text);
        Assert.Equal(["第一句话。", "The second one."], file.Transcripts[0].Sentences.Select(s => s.Text));
        // A null speaker id becomes -1, so the ids compare as plain ints and a missing id fails
        // the check.
        Assert.Equal([0, 1], file.Transcripts[0].Sentences.Select(s => s.SpeakerId ?? -1));
        Assert.Equal(
            [FunAsrTaskStatus.Pending, FunAsrTaskStatus.Running, FunAsrTaskStatus.Succeeded],
            progress.Seen.Select(r => r.TaskStatus));
        // Seen[^1] is the final, succeeded report, and Results[1] matches the second URL, the one
        // from Missing().
        Assert.Equal(FunAsrTaskStatus.Failed, progress.Seen[^1].Results[1].SubtaskStatus);
    }

    [Fact]
    public async Task A_pending_task_can_be_canceled_but_a_finished_one_cannot()
    {
        using var transcriber = new FunAsrFileTranscriber(Options);
        var request = new FileTranscriptionRequest { FileUrls = [Missing()] };

        var pending = await transcriber.SubmitAsync(request);
        // The cancel is sent straight after SubmitAsync, before any polling, so it is expected to
        // reach the task while it is still pending.
        await transcriber.CancelTaskAsync(pending.TaskId);
        Assert.Equal(FunAsrTaskStatus.Canceled, (await transcriber.QueryAsync(pending.TaskId)).TaskStatus);

        var finished = await transcriber.SubmitAsync(request);
        // Waiting for completion first means the later cancel reaches a finished task, which must
        // fail with UnsupportedOperation.
        await transcriber.WaitForCompletionAsync(finished.TaskId);
        var error = await Assert.ThrowsAsync<DashScopeException>(() => transcriber.CancelTaskAsync(finished.TaskId));
        Assert.Equal("UnsupportedOperation", error.ServerErrorCode);
    }

    [Fact]
    public async Task A_task_whose_files_all_fail_throws_the_first_subtask_error()
    {
        using var transcriber = new FunAsrFileTranscriber(Options);

        var error = await Assert.ThrowsAsync<DashScopeException>(() => transcriber.TranscribeAsync(
            new FileTranscriptionRequest { FileUrls = [Missing(), "ftp://nowhere/a.wav"] }));

        Assert.Equal("InvalidFile.DownloadFailed", error.ServerErrorCode);
    }

    [Fact]
    public async Task A_wrong_key_fails_authentication()
    {
        // The URL is the same as in Options, and only the key differs, so SubmitAsync alone is
        // enough to show AuthFailed.
        using var transcriber = new FunAsrFileTranscriber(new FileTranscriberOptions { Url = Options.Url, ApiKey = "sk-wrong" });

        var error = await Assert.ThrowsAsync<DashScopeException>(
            () => transcriber.SubmitAsync(new FileTranscriptionRequest { FileUrls = [Missing()] }));

        Assert.Equal(DashScopeErrorCode.AuthFailed, error.Code);
    }

    [Fact]
    public async Task Flash_transcribes_a_local_wav_sent_as_a_data_uri()
    {
        using var flash = Flash();

        var result = await flash.TranscribeAsync(new FlashTranscriptionRequest { Audio = await WavFileAsync() });

        Assert.Equal(Spoken, result.Text);
        Assert.True(result.Sentence.SentenceEnd);
        // The synthesized WAV of Spoken is expected to be billed as 2 seconds.
        Assert.Equal(2, result.UsageDurationSeconds);
    }

    [Fact]
    public async Task Flash_streaming_yields_growing_text_then_the_sentence_end()
    {
        using var flash = Flash();
        var results = new List<FlashTranscriptionResult>();

        await foreach (var r in flash.TranscribeStreamingAsync(new FlashTranscriptionRequest { Audio = await WavFileAsync(), Model = "fun-asr-flash" }))
        {
            results.Add(r);
        }

        Assert.True(results.Count > 2);
        // Zip with Skip(1) pairs each result with the next one, and every text must begin with the
        // one before it, so the text only grows.
        Assert.All(results.Zip(results.Skip(1)), p => Assert.StartsWith(p.First.Text, p.Second.Text));
        // results[..^1] is every result except the last, and none of them may mark the sentence as
        // ended.
        Assert.All(results[..^1], r => Assert.False(r.Sentence.SentenceEnd));
        Assert.True(results[^1].Sentence.SentenceEnd);
        Assert.Equal(Spoken, results[^1].Text);
    }

    [Fact]
    public async Task Flash_refuses_a_model_that_is_not_a_flash_model()
    {
        using var flash = Flash();

        var error = await Assert.ThrowsAsync<DashScopeException>(() => flash.TranscribeAsync(
            new FlashTranscriptionRequest { Audio = "https://example.com/a.wav", Model = "fun-asr" }));

        Assert.Equal(DashScopeErrorCode.IllegalParam, error.Code);
    }
}
