/*
 * Exercises QwenRealtimeConversation against StandIn.Realtime. It covers a spoken turn under
 * server VAD, push-to-talk with text-only output, a function-call round trip, connect failures and
 * the three finish modes. Handlers are attached before ConnectAsync, and completion is signalled
 * through TaskCompletionSource objects awaited with a ten-second cap. The tests fix the call order
 * each mode needs. With server VAD the audio alone drives a turn, while push-to-talk needs
 * CommitAudioAsync and then CreateResponseAsync, and a function call needs
 * SendFunctionCallOutputAsync followed by another CreateResponseAsync.
 */
using System.Text.Json.Nodes;
using DashScope.Qwen;

namespace DashScope.Tests;

/// <summary>QwenRealtimeConversation against the stand-in.</summary>
public class RealtimeConversationTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Returns a fresh object each time, so a test may change modes or the model without affecting
    /// others.
    /// </summary>
    private static QwenRealtimeConversationOptions Options() => new()
    {
        Url = StandIn.Realtime, ApiKey = StandIn.ApiKey, VadSilenceMs = 300,
    };

    [Fact]
    public async Task A_spoken_turn_is_heard_and_answered_in_text_and_audio()
    {
        await using var conversation = new QwenRealtimeConversation(Options());
        var seen = new List<string>();
        var done = new TaskCompletionSource<QwenResponseSummary>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? heard = null, answered = null;
        int audioBytes = 0;
        // Speech start and stop carry audio positions in milliseconds, so the expected list fixes
        // both the order of events and their times.
        conversation.UserSpeechStarted += (_, e) => seen.Add("started@" + e.AudioMs);
        conversation.UserSpeechStopped += (_, e) => seen.Add("stopped@" + e.AudioMs);
        conversation.UserTranscriptCompleted += (_, e) => heard = e.Text;
        conversation.AssistantTextDelta += (_, e) => seen.Add("delta:" + e.Delta);
        conversation.AssistantTextCompleted += (_, e) => answered = e.Text;
        conversation.AssistantAudioChunk += (_, e) => audioBytes += e.Pcm.Length;
        conversation.ResponseCompleted += (_, e) => done.TrySetResult(e);

        await conversation.ConnectAsync();
        await conversation.AppendAudioAsync(StandIn.Speech(16000, "Good morning."));
        var summary = await done.Task.WaitAsync(Wait);

        // The expected order is speech start, speech stop, then the reply text in two deltas; the
        // transcript and the audio are tracked separately.
        Assert.Equal(["started@0", "stopped@130", "delta:Good ", "delta:morning."], seen);
        Assert.Equal("Good morning.", heard);
        Assert.Equal("Good morning.", answered);
        Assert.True(audioBytes > 0);
        Assert.Equal("completed", summary.Status);
        // Total must be the sum of input and output tokens, and both audio counts must be positive
        // because the turn was spoken and answered in audio.
        Assert.Equal(summary.InputTokens + summary.OutputTokens, summary.TotalTokens);
        Assert.True(summary.AudioInputTokens > 0 && summary.AudioOutputTokens > 0);
        await conversation.FinishAsync();
    }

    [Fact]
    public async Task Push_to_talk_waits_for_the_commit_and_the_response_request()
    {
        var options = Options();
        // With push-to-talk no speech-start event is expected, and nothing happens until the
        // client commits.
        options.TurnDetectionMode = QwenTurnDetectionMode.PushToTalk;
        // With text-only output the reply is expected to carry no audio chunks.
        options.Modalities = ["text"];
        await using var conversation = new QwenRealtimeConversation(options);
        var heard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var answered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool vad = false, audio = false;
        conversation.UserSpeechStarted += (_, _) => vad = true;
        conversation.AssistantAudioChunk += (_, _) => audio = true;
        conversation.UserTranscriptCompleted += (_, e) => heard.TrySetResult(e.Text);
        conversation.AssistantTextCompleted += (_, e) => answered.TrySetResult(e.Text);

        await conversation.ConnectAsync();
        await conversation.AppendAudioAsync(StandIn.Speech(16000, "One.", "Two."));
        // The commit closes the input, and the transcript covers both sentences joined as
        // "One.Two.".
        await conversation.CommitAudioAsync();
        Assert.Equal("One.Two.", await heard.Task.WaitAsync(Wait));
        // The response is requested only after the transcript, explicitly rather than by VAD.
        await conversation.CreateResponseAsync();

        Assert.Equal("One.Two.", await answered.Task.WaitAsync(Wait));
        Assert.False(vad);
        Assert.False(audio);
    }

    [Fact]
    public async Task A_function_call_round_trip_answers_with_the_output()
    {
        var options = Options();
        // The tool has an object parameters schema; the call the server returns carries the user's
        // text under "text" in its arguments.
        options.ToolsJson = """[{"type":"function","name":"get_weather","parameters":{"type":"object"}}]""";
        await using var conversation = new QwenRealtimeConversation(options);
        var call = new TaskCompletionSource<QwenFunctionCallEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        var answered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        conversation.FunctionCallReceived += (_, e) => call.TrySetResult(e);
        conversation.AssistantTextCompleted += (_, e) => answered.TrySetResult(e.Text);

        await conversation.ConnectAsync();
        await conversation.SendItemAsync(new JsonObject
        {
            ["type"] = "message", ["role"] = "user",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "input_text", ["text"] = "please get_weather for Hangzhou" }),
        });
        // SendItemAsync only adds the message; this call starts the turn that issues the function
        // call.
        await conversation.CreateResponseAsync();
        var received = await call.Task.WaitAsync(Wait);
        // The output goes back under the call's CallId, and the final answer is expected to repeat
        // it verbatim.
        await conversation.SendFunctionCallOutputAsync(received.CallId, """{"temperature":21}""");
        // A second response is requested after the output to get the answer.
        await conversation.CreateResponseAsync();

        Assert.Equal("get_weather", received.Name);
        Assert.Contains("Hangzhou", JsonNode.Parse(received.ArgumentsJson)!["text"]!.GetValue<string>());
        Assert.Equal("""{"temperature":21}""", await answered.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task An_unknown_model_fails_the_connect_with_the_server_code()
    {
        var options = Options();
        options.Model = "qwen-audio-3.1-chat";
        await using var conversation = new QwenRealtimeConversation(options);

        var error = await Assert.ThrowsAsync<DashScopeException>(() => conversation.ConnectAsync());

        Assert.Equal(DashScopeErrorCode.ServerError, error.Code);
        // ConnectAsync keeps the server's ModelNotFound code in ServerErrorCode alongside the
        // general ServerError code.
        Assert.Equal("ModelNotFound", error.ServerErrorCode);
    }

    [Fact]
    public async Task Connecting_twice_is_refused()
    {
        await using var conversation = new QwenRealtimeConversation(Options());
        await conversation.ConnectAsync();

        // A second ConnectAsync on an open conversation throws StateInvalid instead of opening
        // another connection.
        var error = await Assert.ThrowsAsync<DashScopeException>(() => conversation.ConnectAsync());

        Assert.Equal(DashScopeErrorCode.StateInvalid, error.Code);
    }

    [Theory]
    [InlineData(QwenRealtimeFinishMode.FinishAndWait)]
    [InlineData(QwenRealtimeFinishMode.FinishWithoutWait)]
    [InlineData(QwenRealtimeFinishMode.CloseOnly)]
    public async Task FinishAsync_waits_only_in_FinishAndWait_and_later_sends_fail(QwenRealtimeFinishMode mode)
    {
        var options = Options();
        options.FinishMode = mode;
        await using var conversation = new QwenRealtimeConversation(options);
        bool finished = false;
        // Becomes true only if session.finished arrives, and |= keeps it true once set.
        conversation.RawServerEvent += (_, e) => finished |= e.Type == "session.finished";
        await conversation.ConnectAsync();

        await conversation.FinishAsync().WaitAsync(Wait);

        // FinishAndWait must have seen session.finished before FinishAsync returns, while
        // CloseOnly must not have seen it. FinishWithoutWait may not have received it yet, so it
        // is not checked.
        if (mode == QwenRealtimeFinishMode.FinishAndWait)
        {
            Assert.True(finished);
        }
        else if (mode == QwenRealtimeFinishMode.CloseOnly)
        {
            Assert.False(finished);
        }
        // 640 bytes is 20 ms at 32000 bytes per second; in every finish mode, sending after
        // FinishAsync must throw.
        await Assert.ThrowsAsync<DashScopeException>(() => conversation.AppendAudioAsync(new byte[640]).WaitAsync(Wait));
    }
}
