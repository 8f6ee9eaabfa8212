/*
 * Checks the validation each client runs before any network traffic. A URL on a foreign host is
 * refused with IllegalParam and a missing key with ConfigInvalid, while a blank key falls back to
 * DASHSCOPE_API_KEY. The two conversation types also refuse models of the other dialect.
 * CreateAsync builds each client by name and disposes it at once, so refusals raised in
 * constructors surface there. Because the tests rewrite a process-wide environment variable, they
 * restore it in finally blocks and run in a collection that is never run in parallel.
 */
using DashScope.Qwen;
using DashScope.Speech;
using DashScope.Transcription;

namespace DashScope.Tests;

/// <summary>
/// DisableParallelization keeps these tests from running alongside any other collection while
/// DASHSCOPE_API_KEY is changed for the whole process.
/// </summary>
[CollectionDefinition("ApiKeyEnvironment", DisableParallelization = true)]
public class ApiKeyEnvironmentCollection
{
}

/// <summary>Checks that every client makes before it opens a connection.</summary>
[Collection("ApiKeyEnvironment")]
public class SetupTests
{
    /// <summary>
    /// One case per client; "translator" is handled by the default branch of CreateAsync.
    /// </summary>
    public static TheoryData<string> Clients => new()
    {
        "sambert", "cosyvoice", "funasr", "file", "flash", "realtime", "live", "translator",
    };

    /// <summary>Builds the named client and, for Sambert, which resolves its key on start, starts it.</summary>
    private static async Task CreateAsync(string client, string url, string? apiKey)
    {
        switch (client)
        {
            case "sambert":
                await using (var s = new SambertSpeechSynthesizer(new SambertSynthesizerOptions { Url = url, ApiKey = apiKey }))
                {
                    // The token is already cancelled. The key or URL check must therefore throw
                    // DashScopeException before cancellation is observed, since ThrowsAsync
                    // requires that exact type.
                    await s.StartAsync("你好", new CancellationToken(true));
                }
                break;
            case "cosyvoice":
                await new CosyVoiceSpeechSynthesizer(new CosyVoiceSynthesizerOptions { Url = url, ApiKey = apiKey }).DisposeAsync();
                break;
            case "funasr":
                await new FunAsrSpeechTranscriber(new FunAsrTranscriberOptions { Url = url, ApiKey = apiKey }).DisposeAsync();
                break;
            case "file":
                // The file and flash transcribers are disposed synchronously with Dispose.
                new FunAsrFileTranscriber(new FileTranscriberOptions { Url = url, ApiKey = apiKey }).Dispose();
                break;
            case "flash":
                new FunAsrFlashFileTranscriber(new FlashFileTranscriberOptions { Url = url, ApiKey = apiKey }).Dispose();
                break;
            case "realtime":
                await new QwenRealtimeConversation(new QwenRealtimeConversationOptions { Url = url, ApiKey = apiKey }).DisposeAsync();
                break;
            case "live":
                await new QwenLiveConversation(new QwenLiveConversationOptions { Url = url, ApiKey = apiKey }).DisposeAsync();
                break;
            default:
                await new QwenLiveTranslator(new QwenLiveTranslateOptions { Url = url, ApiKey = apiKey }).DisposeAsync();
                break;
        }
    }

    [Theory]
    [MemberData(nameof(Clients))]
    public async Task Each_client_refuses_a_foreign_url_and_a_missing_key(string client)
    {
        var foreign = await Assert.ThrowsAsync<DashScopeException>(
            () => CreateAsync(client, "wss://speech.example.com/ws/v1", "sk-test"));
        // A host outside the accepted set gets IllegalParam even when a key is given.
        Assert.Equal(DashScopeErrorCode.IllegalParam, foreign.Code);

        string? saved = Environment.GetEnvironmentVariable("DASHSCOPE_API_KEY");
        // With the variable cleared there is no fallback, so a null key must be reported as
        // ConfigInvalid.
        Environment.SetEnvironmentVariable("DASHSCOPE_API_KEY", null);
        try
        {
            var missing = await Assert.ThrowsAsync<DashScopeException>(
                () => CreateAsync(client, "wss://dashscope.aliyuncs.com/api-ws/v1/inference", null));
            Assert.Equal(DashScopeErrorCode.ConfigInvalid, missing.Code);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DASHSCOPE_API_KEY", saved);
        }
    }

    [Fact]
    public async Task A_blank_key_falls_back_to_the_environment()
    {
        string? saved = Environment.GetEnvironmentVariable("DASHSCOPE_API_KEY");
        Environment.SetEnvironmentVariable("DASHSCOPE_API_KEY", StandIn.ApiKey);
        try
        {
            // The stand-in accepts only its own key, so the start succeeds only with the variable's.
            await using var cosy = new CosyVoiceSpeechSynthesizer(new CosyVoiceSynthesizerOptions { Url = StandIn.Inference, ApiKey = "  " });
            // StartAsync connects, so a blank key that was not replaced from the environment would
            // fail here.
            await cosy.StartAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("DASHSCOPE_API_KEY", saved);
        }
    }

    [Fact]
    public void Conversations_refuse_models_of_the_other_dialect()
    {
        // The live conversation refuses a model of the realtime dialect, and
        // QwenRealtimeConversation refuses a live one; both fail in the constructor, before any
        // connection.
        var notLive = Assert.Throws<DashScopeException>(() => new QwenLiveConversation(
            new QwenLiveConversationOptions { Model = "qwen-audio-3.1-realtime-plus", ApiKey = "sk-test" }));
        Assert.Equal(DashScopeErrorCode.IllegalParam, notLive.Code);

        // Responses delegation without a ResponsesModel is refused; the live tests always set one.
        var noBackend = Assert.Throws<DashScopeException>(() => new QwenLiveConversation(
            new QwenLiveConversationOptions { Delegation = QwenLiveDelegationMode.Responses, ApiKey = "sk-test" }));
        Assert.Equal(DashScopeErrorCode.IllegalParam, noBackend.Code);

        var live = Assert.Throws<DashScopeException>(() => new QwenRealtimeConversation(
            new QwenRealtimeConversationOptions { Model = "qwen-audio-3.1-live", ApiKey = "sk-test" }));
        Assert.Equal(DashScopeErrorCode.IllegalParam, live.Code);
    }
}
