// Stand-in for the cloud services SpeechTranslatorHUD talks to: Groq speech-to-text and chat, GLM
// chat, Google web translate, Edge read-aloud TTS, the training-data collector and the lead
// registration endpoint. It is not those services: speech-to-text is handed to Debian's
// pocketsphinx, speech to espeak-ng, and "translation" only marks the text it was given, since no
// served package translates. Start: dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:5080
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

WebApplication app = WebApplication.Create(args);
app.UseWebSockets();

static string Mark(string text) => $"[stand-in] {text}";

// Groq speech-to-text (OpenAI shape): multipart "file", answers {"text": ...}.
app.MapPost("/openai/v1/audio/transcriptions", async (HttpRequest request) =>
{
    IFormFile? file = (await request.ReadFormAsync()).Files["file"];
    if (file is null) return Results.BadRequest(new { error = "file missing" });
    string path = Path.GetTempFileName();
    try
    {
        await using (FileStream stream = File.Create(path)) await file.CopyToAsync(stream);
        string heard = Encoding.UTF8.GetString(await RunAsync("pocketsphinx_continuous", "-infile", path));
        return Results.Json(new { text = string.Join(' ', heard.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) });
    }
    finally
    {
        File.Delete(path);
    }
});

// OpenAI-style chat under any prefix (groq, glm): the user message comes back marked.
app.MapPost("/{**path}", async (HttpRequest request, string path) =>
{
    if (!path.EndsWith("chat/completions", StringComparison.Ordinal)) return Results.NotFound();
    JsonNode body = (await JsonNode.ParseAsync(request.Body))!;
    string text = body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!.GetValue<string>();
    return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = Mark(text) } } } });
});

// Google web translate: [[[translation, original]], null, source].
app.MapGet("/translate_a/single", (string q) => Results.Json(new object?[] { new[] { new[] { Mark(q), q } }, null, "auto" }));

app.MapPost("/collect", (HttpRequest request) => KeepAsync(request, "collect.jsonl"));
app.MapPost("/register", (HttpRequest request) => KeepAsync(request, "register.jsonl"));

// Edge read-aloud TTS: reads the SSML, speaks it with espeak-ng and answers in the protocol's frames.
app.Map("/consumer/speech/synthesize/readaloud/edge/v1", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    string? message;
    do message = await ReceiveTextAsync(socket);
    while (message is not null && !message.Contains("Path:ssml"));
    if (message is null) return;

    XElement voice = XElement.Parse(message[message.IndexOf("<speak", StringComparison.Ordinal)..]).Descendants().First(e => e.Name.LocalName == "voice");
    string language = string.Join('-', ((string?)voice.Attribute("name") ?? "en-US").Split('-').Take(2)).ToLowerInvariant();
    byte[] wav = await RunAsync("espeak-ng", "--stdout", "-v", language, voice.Value);
    // espeak-ng streams with placeholder sizes; write the real ones.
    BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), wav.Length - 8);
    BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), wav.Length - 44);

    string requestId = Regex.Match(message, @"X-RequestId:(\w+)").Groups[1].Value;
    byte[] header = Encoding.ASCII.GetBytes($"X-RequestId:{requestId}\r\nContent-Type:audio/x-wav\r\nPath:audio\r\n");
    foreach (byte[] part in wav.Chunk(8192))
    {
        byte[] frame = [(byte)(header.Length >> 8), (byte)header.Length, .. header, .. part];
        await socket.SendAsync(frame, WebSocketMessageType.Binary, true, context.RequestAborted);
    }

    await socket.SendAsync(Encoding.ASCII.GetBytes($"X-RequestId:{requestId}\r\nPath:turn.end\r\n\r\n{{}}"), WebSocketMessageType.Text, true, context.RequestAborted);
    while (await ReceiveTextAsync(socket) is not null) { }
});

app.Run();

async Task<IResult> KeepAsync(HttpRequest request, string file)
{
    using var reader = new StreamReader(request.Body);
    string json = (await reader.ReadToEndAsync()).ReplaceLineEndings(" ");
    await File.AppendAllTextAsync(file, json + "\n");
    app.Logger.LogInformation("{File}: {Json}", file, json);
    return Results.Ok();
}

static async Task<string?> ReceiveTextAsync(WebSocket socket)
{
    using var message = new MemoryStream();
    var buffer = new byte[16 * 1024];
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, result.Count);
    }
    while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(message.ToArray());
}

static async Task<byte[]> RunAsync(string program, params string[] arguments)
{
    var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (string argument in arguments) start.ArgumentList.Add(argument);
    using Process process = Process.Start(start)!;
    using var output = new MemoryStream();
    Task copy = process.StandardOutput.BaseStream.CopyToAsync(output);
    Task<string> errors = process.StandardError.ReadToEndAsync();
    await process.WaitForExitAsync();
    await copy;
    if (process.ExitCode != 0) throw new InvalidOperationException($"{program}: {await errors}");
    return output.ToArray();
}
