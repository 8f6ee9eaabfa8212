/*
 * Table tests for the model-name predicates in ModelRouting and FunAsrModelRouting, which pick a
 * client family and finish behaviour from the name alone. The cases fix the parsing rules. A base
 * alias may be followed only by a dated tail, and a qwen-audio version must be digits joined by
 * single dots, followed by a hyphen. Variant tails allow only letters, digits and hyphens, and
 * stage words such as realtime count only as whole hyphen-separated segments.
 */
using DashScope.Transcription;

namespace DashScope.Tests;

public class ModelRoutingTests
{
    /// <summary>
    /// "fun-asr-flash" fails because flash is not a date. "fun-asr-" fails on its empty tail, and
    /// "fun-asrx-2025" fails because the alias must end at a hyphen.
    /// </summary>
    [Theory]
    [InlineData("fun-asr", "fun-asr", true)]
    [InlineData("fun-asr-2025-08-25", "fun-asr", true)]
    [InlineData("fun-asr-flash", "fun-asr", false)]
    [InlineData("fun-asr-", "fun-asr", false)]
    [InlineData("fun-asrx-2025", "fun-asr", false)]
    public void MatchWithDate_accepts_only_the_alias_or_a_dated_tail(string model, string basis, bool expected)
    {
        Assert.Equal(expected, ModelRouting.MatchWithDate(model, basis));
    }

    /// <summary>
    /// A version is required, must begin and end with a digit with no doubled dot, and must be
    /// followed by a hyphen before the given suffix.
    /// </summary>
    [Theory]
    [InlineData("qwen-audio-3.1-asr-flash", true)]
    [InlineData("qwen-audio-3-asr-flash-2025-09-01", true)]
    [InlineData("qwen-audio-3.-asr-flash", false)]
    [InlineData("qwen-audio-3..1-asr-flash", false)]
    [InlineData("qwen-audio-asr-flash", false)]
    [InlineData("qwen-audio-3.1asr-flash", false)]
    public void MatchQwenAudio_parses_the_version_after_the_prefix(string model, bool expected)
    {
        Assert.Equal(expected, ModelRouting.MatchQwenAudio(model, "asr-flash"));
    }

    /// <summary>
    /// A trailing hyphen, an underscore in the tail, or letters glued onto the suffix all fail.
    /// </summary>
    [Theory]
    [InlineData("qwen-audio-3.1-tts", true)]
    [InlineData("qwen-audio-3.1-tts-plus-2025", true)]
    [InlineData("qwen-audio-3.1-tts-", false)]
    [InlineData("qwen-audio-3.1-tts-a_b", false)]
    [InlineData("qwen-audio-3.1-ttsx", false)]
    public void Variant_tails_take_letters_digits_and_hyphens(string model, bool expected)
    {
        Assert.Equal(expected, ModelRouting.IsQwenAudioTtsModel(model));
    }

    [Fact]
    public void Stages_count_only_as_whole_segments()
    {
        Assert.True(ModelRouting.IsQwenOmniRealtimeModel("qwen3-omni-flash-realtime"));
        // Accepted even though no segment is realtime.
        Assert.True(ModelRouting.IsQwenOmniRealtimeModel("qwen-omni-turbo-latest"));
        // Passes because one whole segment is exactly realtime; realtimex alone does not count, as
        // the next line shows.
        Assert.True(ModelRouting.IsQwenOmniRealtimeModel("qwen3-omni-x-realtimex-realtime"));
        Assert.False(ModelRouting.IsQwenOmniRealtimeModel("qwen3-omni-flash-realtimex"));
        Assert.True(ModelRouting.IsQwenAsrRealtimeModel("qwen3-asr-flash-realtime-2025-10-27"));
        Assert.True(ModelRouting.IsQwenAsrRealtimeModel("qwen3.5-asr-plus-realtime"));
        // Has no realtime segment, so it is not a realtime ASR model.
        Assert.False(ModelRouting.IsQwenAsrRealtimeModel("qwen3-asr-flash"));
        Assert.True(ModelRouting.IsQwenLiveTranslateRealtimeModel("qwen3-livetranslate-flash-realtime"));
        Assert.False(ModelRouting.IsQwenLiveTranslateRealtimeModel("qwen3-livetranslate-flash-realtimes"));
    }

    [Fact]
    public void File_transcription_families_are_told_apart()
    {
        // Both the dated fun-asr-mtl name and a qwen-audio name ending in filetrans count as
        // asynchronous file transcription, while fun-asr-flash belongs to the flash family checked
        // next.
        Assert.True(FunAsrModelRouting.IsAsyncFileTransModel("fun-asr-mtl-2025-08-25"));
        Assert.True(FunAsrModelRouting.IsAsyncFileTransModel("qwen-audio-3.1-asr-flash-filetrans"));
        Assert.False(FunAsrModelRouting.IsAsyncFileTransModel("fun-asr-flash"));
        Assert.True(FunAsrModelRouting.IsFlashFileTransModel("fun-asr-flash-2025-08-25"));
        Assert.False(FunAsrModelRouting.IsFlashFileTransModel("qwen-audio-3.1-asr-flash-filetrans"));
        Assert.True(ModelRouting.IsRealtimeTranscriptionModel("fun-asr-realtime-2025-09-15"));
    }

    /// <summary>
    /// Each family maps to its own finish mode; the conversation tests show what each mode does in
    /// FinishAsync.
    /// </summary>
    [Theory]
    [InlineData("qwen-audio-3.1-realtime-plus", QwenRealtimeFinishMode.FinishWithoutWait)]
    [InlineData("qwen3-omni-flash-realtime", QwenRealtimeFinishMode.CloseOnly)]
    [InlineData("qwen3-livetranslate-flash-realtime", QwenRealtimeFinishMode.FinishAndWait)]
    public void GetRealtimeFinishMode_follows_the_family(string model, QwenRealtimeFinishMode expected)
    {
        Assert.Equal(expected, ModelRouting.GetRealtimeFinishMode(model));
    }
}
