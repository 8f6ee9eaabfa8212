// Stand-in for DashScope's service, for local runs and tests: not the real service. It speaks the
// service's protocols on loopback and computes every answer from the request, with no real speech
// work. Start: dotnet run --project stubs/DashScopeStandIn -- --urls http://127.0.0.1:8089 --ApiKey <key>
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using DashScopeStandIn;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

// Runs a loopback web server that answers with the service's protocols. Paths that FileTasks
// serves as transcriptions are answered before any key check. Every other request needs "Bearer
// <ApiKey>", and the server refuses to start without that key. WebSocket requests whose path ends
// in the inference or realtime route go to their session classes, FileTasks gets the rest, and
// anything left gets a JSON 404 with a fresh request id. Each bound address is printed, and
// callers read that line to learn the port.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
string apiKey = app.Configuration["ApiKey"]
    ?? throw new InvalidOperationException("Set the key that the stand-in accepts: --ApiKey <key>.");
var files = new FileTasks();

app.UseWebSockets();
// The service's paths are served under any prefix, so a URL such as
// ws://127.0.0.1:8089/dashscope/api-ws/v1/inference is accepted.
app.Run(async context =>
{
    string path = context.Request.Path.Value ?? string.Empty;
    if (files.TryServeTranscription(context, path, out var served))
    {
        await served;
        return;
    }
    string? auth = context.Request.Headers.Authorization;
    if (auth is null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..] != apiKey)
    {
        await Http.Error(context, 401, "InvalidApiKey", "Invalid API-key provided.");
        return;
    }
    if (path.EndsWith("/api-ws/v1/inference", StringComparison.Ordinal) && context.WebSockets.IsWebSocketRequest)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await new InferenceSession(new Ws(socket)).RunAsync();
    }
    else if (path.EndsWith("/api-ws/v1/realtime", StringComparison.Ordinal) && context.WebSockets.IsWebSocketRequest)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await RealtimeSession.RunAsync(new Ws(socket), context.Request.Query["model"].ToString());
    }
    else if (!await files.TryHandleAsync(context, path))
    {
        await Http.Error(context, 404, "NotFound", "No such path: " + path);
    }
});

app.Start();
foreach (string address in app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses)
{
    Console.WriteLine("Stand-in listening on: " + address);
}
app.WaitForShutdown();

namespace DashScopeStandIn
{
    /// <summary>Stand-in helpers for HTTP answers.</summary>
    public static class Http
    {
        public static Task Json(HttpContext context, int status, JsonNode body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(body.ToJsonString());
        }

        public static Task Error(HttpContext context, int status, string code, string message) =>
            Json(context, status, new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["request_id"] = Guid.NewGuid().ToString(),
            });
    }

    /// <summary>Stand-in helper: one WebSocket, read a message at a time, written by one loop.</summary>
    public sealed class Ws(WebSocket socket)
    {
        public bool IsOpen => socket.State == WebSocketState.Open;

        /// <summary>The next message: text, or binary bytes; null once the peer has closed.</summary>
        public async Task<(string? Text, byte[]? Binary)?> ReceiveAsync()
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                try
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                    return null;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return result.MessageType == WebSocketMessageType.Text
                ? (Encoding.UTF8.GetString(message.ToArray()), null)
                : (null, message.ToArray());
        }

        public Task SendAsync(JsonNode frame) => Send(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text);

        public Task SendBinaryAsync(byte[] data) => Send(data, WebSocketMessageType.Binary);

        private async Task Send(byte[] data, WebSocketMessageType type)
        {
            if (IsOpen)
            {
                await socket.SendAsync(data, type, true, CancellationToken.None);
            }
        }

        public async Task CloseAsync()
        {
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
                // The peer has gone already.
            }
        }
    }
}
