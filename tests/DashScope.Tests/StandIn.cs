using System.Diagnostics;
using System.Text;

namespace DashScope.Tests;

/// <summary>
/// The stand-in DashScope server (stubs/DashScopeStandIn), started once for the test run in its
/// own process on a free loopback port.
/// </summary>
public static class StandIn
{
    public const string ApiKey = "sk-stand-in-tests";

    private static readonly Lazy<string> Address = new(Start);

    /// <summary>http://127.0.0.1:port/dashscope, so that every URL names DashScope.</summary>
    public static string Http => Address.Value + "/dashscope";

    public static string Ws => "ws" + Http[4..];

    public static string Inference => Ws + "/api-ws/v1/inference";

    public static string Realtime => Ws + "/api-ws/v1/realtime";

    private static string Start()
    {
        string dll = Path.Combine(AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "DashScope.Tests", "bin"), Path.Combine("stubs", "DashScopeStandIn", "bin")),
            "DashScopeStandIn.dll");
        var process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", "http://127.0.0.1:0", "--ApiKey", ApiKey },
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();
        const string marker = "Stand-in listening on: ";
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith(marker, StringComparison.Ordinal))
        {
        }
        return line?[marker.Length..] ?? throw new InvalidOperationException("The stand-in did not start: " + dll);
    }

    /// <summary>Stand-in speech, as the stand-in synthesizes it: a tone per UTF-8 byte, 500 ms of silence after each sentence.</summary>
    public static byte[] Speech(int sampleRate, params string[] sentences)
    {
        using var pcm = new MemoryStream();
        int toneSamples = sampleRate / 100;
        foreach (string sentence in sentences)
        {
            foreach (byte b in Encoding.UTF8.GetBytes(sentence))
            {
                short level = (short)((b + 1) * 100);
                for (int i = 0; i < toneSamples; i++)
                {
                    pcm.Write(BitConverter.GetBytes(i % 2 == 0 ? level : (short)-level));
                }
            }
            pcm.Write(new byte[sampleRate]);
        }
        return pcm.ToArray();
    }
}
