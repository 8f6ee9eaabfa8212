// Quickstart: synthesizes two sentences as 16 kHz PCM, then hears that audio back.
// Usage: dotnet run --project examples/Quickstart -- [url] [api-key]
// The key falls back to DASHSCOPE_API_KEY; the URL to DashScope's task endpoint.
using DashScope.Speech;

string url = args.Length > 0 ? args[0] : "wss://dashscope.aliyuncs.com/api-ws/v1/inference";
string? apiKey = args.Length > 1 ? args[1] : null;

await using var synthesizer = new CosyVoiceSpeechSynthesizer(new CosyVoiceSynthesizerOptions
{
    Url = url, ApiKey = apiKey, Format = "pcm", SampleRate = 16000,
});
byte[] pcm = await synthesizer.SynthesizeAsync(["今天天气很好。", "我们去公园吧。"]);
Console.WriteLine($"Synthesized {pcm.Length} bytes of PCM; usage: {synthesizer.Usage}");

await using var transcriber = new FunAsrSpeechTranscriber(new FunAsrTranscriberOptions
{
    Url = url, ApiKey = apiKey, SampleRate = 16000,
});
transcriber.Completed += (_, e) => Console.WriteLine($"Recognized {e.UsageDurationSeconds} s of audio");
foreach (var sentence in await transcriber.TranscribePcmStreamAsync(new MemoryStream(pcm)))
{
    Console.WriteLine($"[{sentence.BeginTimeMs}-{sentence.EndTimeMs} ms] {sentence.Text}");
}
