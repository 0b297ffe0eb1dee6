/*
 * Deterministic fakes for the cloud services: Speech encodes words as audio that FakeCloud's
 * transcription route reads back, FakeCloud answers HTTP requests by path and records what it saw,
 * and FakeTtsServer serves the read-aloud WebSocket protocol on a loopback port. Every answer is
 * derived from its request, so tests can trace text through transcription, translation and speech.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using SpeechTranslatorHUD.Services;

namespace SpeechTranslatorHUD.Tests;

/// <summary>
/// Test "speech": each word fills a 100 ms block of PCM with its ASCII text padded by spaces, so
/// the fake speech-to-text can read the words back from whatever audio reaches it.
/// </summary>
public static class Speech
{
    /// <summary>
    /// 3200 bytes is 100 ms at 32000 bytes per second, so block n starts at n × 0.1 s; a cut at
    /// 29.8 s is 953600 bytes, exactly 298 blocks.
    /// </summary>
    public const int BlockBytes = 3200;

    public static byte[] Wav(params string[] words)
        => WavCodec.BuildWavFile(words.SelectMany(w => Encoding.ASCII.GetBytes(w.PadRight(BlockBytes))).ToArray());

    /// <summary>
    /// Splits the PCM back into blocks and trims the padding, so audio cut on block boundaries
    /// reads back as whole words.
    /// </summary>
    public static string Read(byte[] wav)
        => string.Join(' ', WavCodec.ExtractPcm(wav).Chunk(BlockBytes).Select(b => Encoding.ASCII.GetString(b).Trim()));
}

/// <summary>
/// Fake Groq / GLM / Google web translate / collector endpoints; every answer is computed from the
/// request. Hosts in <see cref="FailingHosts"/> answer 500.
/// </summary>
public sealed class FakeCloud : HttpMessageHandler
{
    /// <summary>
    /// Hosts and Transcribed are filled under a lock, since requests can overlap.
    /// </summary>
    public List<string> Hosts { get; } = new();
    public List<string> Transcribed { get; } = new();
    public HashSet<string> FailingHosts { get; } = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the waiting test from running inside SendAsync;
    /// TrySetResult keeps only the first collected body.
    /// </summary>
    public TaskCompletionSource<string> Collected { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Uri uri = request.RequestUri!;
        lock (Hosts) Hosts.Add(uri.Host);
        // The failure check comes before every route, so a failing host fails for any path.
        if (FailingHosts.Contains(uri.Host)) return new HttpResponseMessage(HttpStatusCode.InternalServerError);

        // The collector and translate routes are answered before the authorization check, so they
        // need no key.
        if (uri.AbsolutePath == "/collect")
        {
            Collected.TrySetResult(await request.Content!.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        if (uri.AbsolutePath == "/translate_a/single")
        {
            var query = HttpUtility.ParseQueryString(uri.Query);
            // Two segments whose first strings join to "[tl] q", e.g. "[en] selamat pagi".
            return Answer(new[] { new[] { new[] { $"[{query["tl"]}] ", "" }, new[] { query["q"], "" } } });
        }

        // Every remaining route needs a bearer parameter.
        if (string.IsNullOrEmpty(request.Headers.Authorization?.Parameter)) return new HttpResponseMessage(HttpStatusCode.Unauthorized);

        if (uri.AbsolutePath.EndsWith("/audio/transcriptions"))
        {
            var form = (MultipartFormDataContent)request.Content!;
            // Content-Disposition names may be quoted, so the quotes are trimmed before comparing.
            HttpContent file = form.First(part => part.Headers.ContentDisposition!.Name!.Trim('"') == "file");
            string text = Speech.Read(await file.ReadAsByteArrayAsync(cancellationToken));
            lock (Transcribed) Transcribed.Add(text);
            return Answer(new { text });
        }

        using JsonDocument chat = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
        JsonElement messages = chat.RootElement.GetProperty("messages");
        // The language is the word after "into" in the first message and the text is the second
        // message, so the service must send its prompt first and the text second.
        string language = Regex.Match(messages[0].GetProperty("content").GetString()!, @"into (\w+)").Groups[1].Value;
        string content = $"[{language}] {messages[1].GetProperty("content").GetString()}";
        return Answer(new { choices = new[] { new { message = new { content } } } });
    }

    private static HttpResponseMessage Answer(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };
}

/// <summary>
/// Loopback WebSocket listener in the read-aloud protocol: speaks the SSML's text back as its
/// UTF-8 bytes, split over two audio frames, then ends the turn.
/// </summary>
public sealed class FakeTtsServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public List<string> Ssml { get; } = new();
    public string Endpoint { get; }

    public FakeTtsServer()
    {
        // Binding port 0 gets a free port from the OS, which is released at once for HttpListener
        // to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Endpoint = $"ws://127.0.0.1:{port}/tts?TrustedClientToken=test";
        // The serve loop runs in the background, one connection at a time.
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context = await _listener.GetContextAsync();
            using WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // The first text message is discarded; the second is the SSML.
            await ReceiveTextAsync(socket);
            string ssml = await ReceiveTextAsync(socket);
            lock (Ssml) Ssml.Add(ssml);
            // The spoken text is all text content from "<speak" on.
            byte[] audio = Encoding.UTF8.GetBytes(XElement.Parse(ssml[ssml.IndexOf("<speak")..]).Value);
            byte[] header = Encoding.ASCII.GetBytes("Content-Type:audio/mpeg\r\nPath:audio\r\n");
            foreach (byte[] part in new[] { audio[..(audio.Length / 2)], audio[(audio.Length / 2)..] })
            {
                // Each frame is a 2-byte big-endian header length, the header, then the audio
                // part.
                byte[] frame = [(byte)(header.Length >> 8), (byte)header.Length, .. header, .. part];
                await socket.SendAsync(frame, WebSocketMessageType.Binary, true, default);
            }

            await socket.SendAsync(Encoding.ASCII.GetBytes("Path:turn.end\r\n\r\n{}"), WebSocketMessageType.Text, true, default);
        }
    }

    private static async Task<string> ReceiveTextAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        // A single receive of up to 64 KiB is taken as the whole message.
        WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, default);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    public void Dispose() => _listener.Close();
}
