/*
 * Drives QwenLiveConversation over the socket at StandIn.Realtime. It covers one scenario per
 * delegation mode (Client, None, Responses), plus muting, function calls, an unknown delegation id
 * and use after dispose. Each test wires its event handlers to TaskCompletionSource or Channel
 * objects before ConnectAsync, so no server event can arrive before something listens, and then
 * awaits them with a ten-second cap. Replies turns text-delta and usage events into one string per
 * turn. That lets a test assert turn by turn, including the empty turn that comes before a
 * delegated or function-call answer.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DashScope.Qwen;

namespace DashScope.Tests;

/// <summary>QwenLiveConversation against the stand-in.</summary>
public class LiveConversationTests
{
    /// <summary>
    /// Upper bound for every await on a server-driven event; if an event never arrives, the test
    /// fails with a TimeoutException after this long instead of hanging.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// ResponsesModel is always set, so Responses delegation has a backend model, while tools stay
    /// off unless a JSON array is passed in.
    /// </summary>
    private static QwenLiveConversation Live(QwenLiveDelegationMode delegation, string? tools = null) => new(new QwenLiveConversationOptions
    {
        Url = StandIn.Realtime, ApiKey = StandIn.ApiKey, Delegation = delegation, ResponsesModel = "qwen4-max", ToolsJson = tools,
    });

    /// <summary>The assistant's words, completed by the usage update that ends each turn.</summary>
    private static Channel<string> Replies(QwenLiveConversation live)
    {
        // Unbounded, so TryWrite in the usage handler never fails or blocks, however slowly the
        // test reads.
        var replies = Channel.CreateUnbounded<string>();
        // Accumulator shared by the two handlers below; the usage event marks where one turn ends.
        string said = string.Empty;
        live.AssistantTextDelta += (_, e) => said += e.Text;
        // Each usage update publishes what was said since the previous one and then resets, so a
        // turn with no text deltas yields an empty string.
        live.UsageUpdated += (_, _) =>
        {
            replies.Writer.TryWrite(said);
            said = string.Empty;
        };
        return replies;
    }

    /// <summary>
    /// Returns the next completed turn, or throws TimeoutException if none arrives within Wait.
    /// </summary>
    private static Task<string> Next(Channel<string> replies) => replies.Reader.ReadAsync().AsTask().WaitAsync(Wait);

    [Fact]
    public async Task A_spoken_turn_with_client_delegation_is_answered_with_the_instruction()
    {
        await using var live = Live(QwenLiveDelegationMode.Client);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises the event.
        var heard = new TaskCompletionSource<QwenLiveDeltaEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        var delegated = new TaskCompletionSource<QwenLiveDelegationSummary>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource<QwenLiveClosedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        int audioBytes = 0;
        // TrySetResult keeps only the first transcript delta; later ones are ignored rather than
        // throwing.
        live.UserTranscriptDelta += (_, e) => heard.TrySetResult(e);
        live.DelegationCreated += (_, e) => delegated.TrySetResult(e);
        live.AssistantAudioChunk += (_, e) => audioBytes += e.Pcm.Length;
        live.Closed += (_, e) => closed.TrySetResult(e);
        var replies = Replies(live);
        byte[] speech = StandIn.Speech(16000, "Book a table.");

        await live.ConnectAsync();
        await live.AppendAudioAsync(speech);
        var transcript = await heard.Task.WaitAsync(Wait);
        var delegation = await delegated.Task.WaitAsync(Wait);
        // The turn that hands the request to the client carries no assistant text, so its usage
        // update publishes an empty string.
        Assert.Equal(string.Empty, await Next(replies));
        // The id from DelegationCreated ties the instruction to the pending delegation; the
        // unknown-id test shows that an id never issued is rejected with a server error.
        await live.SendInstructionAsync(delegation.DelegationId!, "Your table is booked.");

        // One tuple assert checks the text and both timestamps; each ! throws
        // InvalidOperationException if the server sent no timestamp.
        Assert.Equal(("Book a table.", 0L, 130L), (transcript.Text, transcript.StartMs!.Value, transcript.EndMs!.Value));
        Assert.Equal("Book a table.", delegation.Summary);
        Assert.Equal("Your table is booked.", await Next(replies));
        Assert.True(audioBytes > 0);
        Assert.True(live.Usage!.ContextUsageRatio > 0);
        await live.FinishAsync();
        var end = await closed.Task.WaitAsync(Wait);
        // Billed seconds must equal the audio length at 32000 bytes per second, which is 16000
        // two-byte samples. For example, a 64000-byte clip must report 2.000, checked to three
        // decimal places.
        Assert.Equal(speech.Length / 32000.0, end.Usage!.Seconds!.Value, 3);
    }

    [Fact]
    public async Task Without_delegation_the_front_answers_the_user_text()
    {
        await using var live = Live(QwenLiveDelegationMode.None);
        var replies = Replies(live);

        await live.ConnectAsync();
        // With no delegation the front model answers the text itself; the test expects that answer
        // to equal the text sent.
        await live.SendUserTextAsync("Hello front.");

        Assert.Equal("Hello front.", await Next(replies));
    }

    [Fact]
    public async Task Responses_delegation_runs_backend_turns_and_speaks_their_result()
    {
        await using var live = Live(QwenLiveDelegationMode.Responses);
        var backend = new ConcurrentQueue<string>();
        // Records backend event types in arrival order for the asserts below; ConcurrentQueue is
        // used because the handler may run on another thread.
        live.BackendEvent += (_, e) => backend.Enqueue(e.Type);
        var replies = Replies(live);

        await live.ConnectAsync();
        await live.SendUserTextAsync("Plan my trip.");
        // The first backend turn is started by the user text alone, and its result is spoken as
        // the next reply.
        Assert.Equal("Plan my trip.", await Next(replies));
        await live.AppendBackendItemAsync(new JsonObject
        {
            ["type"] = "message", ["role"] = "user",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "input_text", ["text"] = "Add a museum." }),
        });
        // Appending the item starts nothing by itself; this call runs a second backend turn over
        // the appended message.
        await live.CreateBackendResponseAsync();

        Assert.Equal("Add a museum.", await Next(replies));
        // Two completions are expected: one for the turn started by SendUserTextAsync and one for
        // CreateBackendResponseAsync.
        Assert.Equal(2, backend.Count(t => t == "response.completed"));
        // Take(3) pins only the opening of the first backend turn: created, then a single text
        // delta, then completed.
        Assert.Equal(["response.created", "response.output_text.delta", "response.completed"], backend.Take(3));
    }

    [Fact]
    public async Task Audio_sent_while_muted_is_not_heard()
    {
        await using var live = Live(QwenLiveDelegationMode.None);
        var heard = Channel.CreateUnbounded<string>();
        var acknowledged = new ConcurrentQueue<string>();
        live.UserTranscriptDelta += (_, e) => heard.Writer.TryWrite(e.Text);
        // Raw events are logged so the test can check that the server acknowledged both mute and
        // unmute.
        live.RawServerEvent += (_, e) => acknowledged.Enqueue(e.Type);

        await live.ConnectAsync();
        await live.MuteInputAsync();
        // Sent while muted; if it were heard, the first transcript read below would be "Muted."
        // instead of "Heard.".
        await live.AppendAudioAsync(StandIn.Speech(16000, "Muted."));
        await live.UnmuteInputAsync();
        await live.AppendAudioAsync(StandIn.Speech(16000, "Heard."));

        Assert.Equal("Heard.", await heard.Reader.ReadAsync().AsTask().WaitAsync(Wait));
        // Contains("muted") also matches "unmuted", so the filter keeps both acknowledgements in
        // their order.
        Assert.Equal(["session.input_audio.muted", "session.input_audio.unmuted"], acknowledged.Where(t => t.Contains("muted")));
    }

    [Fact]
    public async Task A_function_call_is_answered_by_speaking_its_output()
    {
        // Declares one tool by name only; ToolsJson passes it to the server as given.
        await using var live = Live(QwenLiveDelegationMode.None, """[{"type":"function","name":"lookup_order"}]""");
        var call = new TaskCompletionSource<QwenFunctionCallEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        live.FunctionCall += (_, e) => call.TrySetResult(e);
        var replies = Replies(live);

        await live.ConnectAsync();
        await live.SendUserTextAsync("Please lookup_order 42.");
        var received = await call.Task.WaitAsync(Wait);
        // The turn that issues the function call carries no spoken text, hence the empty reply.
        Assert.Equal(string.Empty, await Next(replies));
        // CallId links the output to the call, and the next turn speaks that output.
        await live.SendFunctionCallOutputAsync(received.CallId, "Order 42 has shipped.");

        Assert.Equal("lookup_order", received.Name);
        Assert.Equal("Order 42 has shipped.", await Next(replies));
    }

    [Fact]
    public async Task An_instruction_for_an_unknown_delegation_is_an_error()
    {
        await using var live = Live(QwenLiveDelegationMode.Client);
        var error = new TaskCompletionSource<DashScopeErrorEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        live.ErrorOccurred += (_, e) => error.TrySetResult(e);

        await live.ConnectAsync();
        // "dlg_missing" was never issued through DelegationCreated. The refusal comes back later
        // through ErrorOccurred, not as an exception from this call.
        await live.SendInstructionAsync("dlg_missing", "Nobody asked.");

        var reported = await error.Task.WaitAsync(Wait);
        // The error is classed as ServerError, with the server's own code kept in ServerErrorCode.
        Assert.Equal(DashScopeErrorCode.ServerError, reported.Code);
        Assert.Equal("invalid_delegation_id", reported.ServerErrorCode);
    }

    [Fact]
    public async Task Connecting_after_dispose_is_refused()
    {
        // Not declared with await using, because the test disposes the instance itself and then
        // checks that it refuses reuse.
        var live = Live(QwenLiveDelegationMode.None);
        await live.DisposeAsync();

        // Disposal is final: ConnectAsync throws StateInvalid rather than reopening.
        var error = await Assert.ThrowsAsync<DashScopeException>(() => live.ConnectAsync());

        Assert.Equal(DashScopeErrorCode.StateInvalid, error.Code);
    }
}
