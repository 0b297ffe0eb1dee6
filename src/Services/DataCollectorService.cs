/*
 * Queues translation rows on an unbounded single-reader channel and posts each one as JSON from
 * one background loop, so callers never wait on the network. The loop starts only when a collector
 * URL is set, and EnqueuePair checks the same URL, so with none set nothing is queued. Dispose
 * completes the writer, which lets the loop drain what is queued and then end.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Channels;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Pengumpul data latih: pasangan teks asli/terjemahan diantre tanpa menahan pipeline, lalu
/// dikirim sebagai JSON oleh pengirim latar ke <c>CloudCollectorUrl</c>. URL kosong berarti
/// pengumpulan mati: tidak ada yang diantre atau dikirim.
/// </summary>
public sealed class DataCollectorService : IDisposable
{
    private readonly string _collectorUrl;
    private readonly HttpClient _http;
    private readonly Channel<object> _queue = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });

    public string DeviceId { get; }

    public DataCollectorService(string collectorUrl, string deviceId, HttpClient? http = null)
    {
        _collectorUrl = collectorUrl?.Trim() ?? string.Empty;
        DeviceId = deviceId ?? string.Empty;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        if (_collectorUrl.Length > 0)
        {
            // Not awaited; each row's failure is logged inside the loop, so one failed post does
            // not stop later rows.
            _ = Task.Run(SendLoopAsync);
        }
    }

    public void EnqueuePair(string original, string translated, string sourceLang, string targetLang, string providerUsed, string vadUsed, long latencyMs, string clientDeviceId)
    {
        if (_collectorUrl.Length == 0) return;
        // TryWrite on an unbounded channel fails only after Dispose has completed the writer, so
        // rows added late are dropped without error.
        _queue.Writer.TryWrite(new { original, translated, sourceLang, targetLang, providerUsed, vadUsed, latencyMs, clientDeviceId });
    }

    private async Task SendLoopAsync()
    {
        await foreach (object row in _queue.Reader.ReadAllAsync())
        {
            try
            {
                using HttpResponseMessage response = await _http.PostAsJsonAsync(_collectorUrl, row);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[DataCollector] Gagal mengirim data: {ex.Message}", ex);
            }
        }
    }

    public void Dispose() => _queue.Writer.TryComplete();
}
