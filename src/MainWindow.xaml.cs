/*
 * Builds every service from the loaded configuration and wires their events to the HUD controls.
 * It is then driven by two inputs: the listen button with the mode box, and a 30 ms timer that
 * polls the push-to-talk key. ApplyRunState matches loopback capture and any open take to the
 * running flag and the mode. UpdateTracking then runs the trial clock only while capture or a take
 * is active. Loopback events fire on the capture thread, so handlers that touch controls go
 * through OnUi, which queues work on the dispatcher. Trial expiry, whether it comes from the trial
 * service or from the pipeline, clears the running flag and goes through the same ApplyRunState
 * path.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SpeechTranslatorHUD.Services;

namespace SpeechTranslatorHUD;

/// <summary>
/// The HUD window: creates every service from appsettings.json and joins them. Loopback audio
/// feeds the subtitle pipeline; the held push-to-talk key feeds the outbound interpreter. The
/// 5-minute trial gates both directions.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Virtual-key code of the push-to-talk key (F8).</summary>
    private const int PushToTalkVirtualKey = 0x77;

    private readonly AppConfig _config;
    private readonly TrialLicenseService _trial;
    private readonly IVadDetector _vad;
    private readonly DataCollectorService _collector;
    /// <summary>
    /// Shared by the subtitle pipeline, the outbound interpreter and the exporter, and read back in
    /// ShowSubtitle to rebuild the history list.
    /// </summary>
    private readonly SessionHistoryService _history = new();
    private readonly SubtitlePipelineService _pipeline;
    private readonly LoopbackCaptureService _loopback;
    private readonly PushToTalkMicrophoneService _mic;
    private readonly VirtualMicInjectorService _virtualMic;
    private readonly OutboundInterpreterService _outbound;
    private readonly SessionExportService _export;
    private readonly IKeyStateProvider _keys = new Win32KeyStateProvider();
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so key changes are seen only in 30 ms steps and
    /// the tick handler may touch controls directly.
    /// </summary>
    private readonly DispatcherTimer _pttTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Used only for the lead registration POST; a request that runs past 15 seconds throws and
    /// ends up in the catch in Register_Click.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private TranslationHudMode _mode = TranslationHudMode.DualMode;
    private IslandState _state = IslandState.CompactPill;
    private bool _running;
    private bool _talking;
    /// <summary>
    /// Key state from the previous tick; the timer handler acts only when the polled state differs
    /// from it, so a held key starts one take, not one per tick.
    /// </summary>
    private bool _keyWasDown;

    public MainWindow()
    {
        InitializeComponent();
        _config = AppConfig.Load();
        // Resolved once here; the same keys serve both directions through the single AI service
        // built below.
        ResolvedApiKeys keys = ApiKeyResolver.Resolve(_config.GroqApiKey, _config.GeminiApiKey);

        _trial = new TrialLicenseService();
        _trial.OnTimeTick += remaining => TrialText.Text = FormatRemaining(remaining);
        _trial.OnTrialExpired += OnTrialExpired;

        _vad = VadDetectorFactory.Create(_config.VadMode, _config.VadSpeechThreshold, _config.RmsThreshold);
        var ai = new GroqAiService(_config, keys);
        _collector = new DataCollectorService(_config.CloudCollectorUrl, _trial.DeviceId);
        // The pipeline reads the trial state and the VAD name through delegates, so it sees their
        // current values at each call, not values captured now.
        _pipeline = new SubtitlePipelineService(ai, _collector, _history)
        {
            SourceLanguage = _config.SourceLanguage,
            TargetLanguage = _config.TargetLanguage,
            GetVadName = () => _vad.Name,
            IsExpired = () => _trial.IsExpired,
        };
        // Pipeline events are marshalled with OnUi because utterances reach the pipeline from the
        // loopback capture thread.
        _pipeline.OnProcessingStarted += () => OnUi(() => ShowActivity(IslandState.ActiveSpeech));
        _pipeline.OnIdle += () => OnUi(() => ShowActivity(IslandState.CompactPill));
        _pipeline.OnTranslated += result => OnUi(() => ShowSubtitle(result.TranslatedText));
        // ShowError marshals through ShowStatus, so it needs no OnUi wrapper here.
        _pipeline.OnError += ShowError;
        _pipeline.OnTrialExpired += () => OnUi(OnTrialExpired);

        _mic = new PushToTalkMicrophoneService(ShowStatus);
        _loopback = new LoopbackCaptureService(_vad, _config);
        // The returned task is discarded, so the capture callback does not wait for transcription
        // and translation to finish.
        _loopback.OnUtterance += wav => _ = _pipeline.ProcessAsync(wav);
        _loopback.OnSpeechActivityChanged += active => _mic.IsLoopbackAudioActive = active;
        _loopback.OnStatusChanged += ShowStatus;

        _virtualMic = new VirtualMicInjectorService();
        _outbound = new OutboundInterpreterService(ai, new EdgeTtsService(_config.EdgeTtsUrl), _virtualMic, _history);
        _mic.OnMicVolumeLevel += level => OnUi(() => MicLevelBar.Value = level);
        _mic.OnAudioRecorded += (wav, duration) =>
        {
            // Checked again when the recording ends because the trial can expire during a take
            // that started before expiry.
            if (!_trial.IsExpired) _ = _outbound.ProcessAsync(wav, duration);
        };
        _virtualMic.OnStatusChanged += ShowStatus;
        _virtualMic.OnInjectionStarted += device => ShowStatus($"🔊 Memutar suara Inggris ke: {device}");
        _virtualMic.OnInjectionCompleted += duration => ShowStatus($"✅ Suara Inggris selesai diputar ({duration.TotalSeconds:F1} dtk).");
        _outbound.OnStageChanged += ShowStatus;
        _outbound.OnTranslated += result => OnUi(() => ShowSubtitle($"{result.EnglishText}  ({result.IndonesianText})"));
        _outbound.OnError += ShowError;
        _outbound.OnCancelled += () => ShowStatus("⚡ Tidak ada ucapan yang dikenali.");

        _export = new SessionExportService(_history, status: ShowStatus);

        BadgeText.Text = AppConfig.FormatLanguageBadge(_config.SourceLanguage, _config.TargetLanguage);
        TrialText.Text = FormatRemaining(_trial.RemainingSeconds);
        StatusText.Text = $"Siap. VAD: {_vad.Name}. Output dubbing: {_virtualMic.ActiveDeviceName}.";
        // Casts the enum to an index here, and ModeBox_SelectionChanged casts it back, so the
        // combo items must follow the order of the TranslationHudMode values.
        ModeBox.SelectedIndex = (int)_mode;
        SetState(IslandState.CompactPill);

        // The timer starts last, so the first poll already finds every service created and wired.
        _pttTimer.Tick += PttTimer_Tick;
        _pttTimer.Start();
    }

    private void ListenButton_Click(object sender, RoutedEventArgs e)
    {
        // Only starting is blocked after expiry; stopping stays allowed. A blocked start goes
        // through OnTrialExpired so the expiry message is shown.
        if (!_running && _trial.IsExpired)
        {
            OnTrialExpired();
            return;
        }

        _running = !_running;
        ApplyRunState();
    }

    private void ModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A mode change while running applies at once: DubbingOnly stops capture, and
        // SubtitlesOnly ends any open take.
        _mode = (TranslationHudMode)ModeBox.SelectedIndex;
        ApplyRunState();
    }

    /// <summary>Starts or stops loopback capture and push-to-talk to match the running flag and the mode.</summary>
    private void ApplyRunState()
    {
        // Loopback runs in every mode except DubbingOnly, and only while running.
        bool listen = _running && _mode != TranslationHudMode.DubbingOnly;
        if (listen && !_loopback.IsCapturing)
        {
            // Reset runs only on the change from not capturing to capturing, so a mode change
            // while capture is already on keeps the pipeline state.
            _pipeline.Reset();
            _loopback.Start();
        }
        else if (!listen && _loopback.IsCapturing)
        {
            _loopback.Stop();
        }

        // A take ends here only when running stops or the mode drops outbound speech; otherwise
        // releasing the key ends it in PttTimer_Tick.
        if (_talking && (!_running || _mode == TranslationHudMode.SubtitlesOnly))
        {
            EndTalk();
        }

        ListenButton.Content = _running ? "⏹ Berhenti" : "▶ Mulai";
        // Called last so trial tracking reflects the capture and take state just applied.
        UpdateTracking();
    }

    /// <summary>Trial time runs while listening or talking, and only then.</summary>
    private void UpdateTracking()
    {
        if (_loopback.IsCapturing || _talking) _trial.StartTracking();
        else _trial.StopTracking();
    }

    private void PttTimer_Tick(object? sender, EventArgs e)
    {
        // GetAsyncKeyState reads the key globally, so push-to-talk works while another window has
        // focus.
        bool down = _keys.IsKeyDown(PushToTalkVirtualKey);
        if (down == _keyWasDown) return;
        _keyWasDown = down;

        // A press counts only while running, in a mode with outbound speech, and before expiry. A
        // refused press is still recorded in _keyWasDown, so a key held through a later start
        // begins no take until it is pressed again. _talking takes the result of StartTalk, so a
        // mic that fails to start leaves no take open.
        if (down && _running && _mode != TranslationHudMode.SubtitlesOnly && !_trial.IsExpired)
        {
            _talking = _mic.StartTalk();
        }
        else if (!down && _talking)
        {
            EndTalk();
        }

        // Runs on every edge, including refused presses, so tracking follows _talking as soon as a
        // take starts or ends.
        UpdateTracking();
    }

    /// <summary>Ends the take; the level bar is reset after any level update still queued.</summary>
    private void EndTalk()
    {
        _talking = false;
        _mic.StopTalk();
        OnUi(() => MicLevelBar.Value = 0);
    }

    private void OnTrialExpired()
    {
        // Clearing _running sends expiry through ApplyRunState, which stops capture and ends any
        // take; UpdateTracking then stops the trial clock.
        _running = false;
        ApplyRunState();
        StatusText.Text = "⏰ Masa trial 5 menit telah habis. Daftarkan diri Anda untuk lisensi penuh.";
    }

    /// <summary>
    /// Closing the sheet always returns to the pill, even mid-speech, until the next pipeline event
    /// reopens it.
    /// </summary>
    private void ExpandButton_Click(object sender, RoutedEventArgs e)
        => SetState(_state == IslandState.ExpandedSheet ? IslandState.CompactPill : IslandState.ExpandedSheet);

    /// <summary>
    /// The out result is discarded; the exporter was built with ShowStatus as its status callback.
    /// </summary>
    private void ExportTxt_Click(object sender, RoutedEventArgs e) => _export.ExportText(out _);

    private void ExportSrt_Click(object sender, RoutedEventArgs e) => _export.ExportSrt(out _);

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        string name = LeadNameBox.Text.Trim();
        string contact = LeadContactBox.Text.Trim();
        // Both fields are checked after trimming, so whitespace-only input counts as empty.
        if (name.Length == 0 || contact.Length == 0)
        {
            StatusText.Text = "⚠️ Nama dan kontak wajib diisi.";
            return;
        }

        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(_config.RegisterUrl, new { name, contact, deviceId = _trial.DeviceId });
            // A non-success status throws, so the lead is stored locally and the panel is hidden
            // only after the server accepts the post.
            response.EnsureSuccessStatusCode();
            _trial.RegisterLead(name, contact);
            LeadPanel.Visibility = Visibility.Collapsed;
            StatusText.Text = "✅ Terima kasih, pendaftaran Anda terkirim.";
        }
        catch (Exception ex)
        {
            // On any failure, including the 15-second timeout, the panel stays visible so the user
            // can submit again.
            AppLogger.Warn($"[Register] Gagal mengirim pendaftaran: {ex.Message}", ex);
            StatusText.Text = $"❌ Gagal mendaftar: {ex.Message}";
        }
    }

    /// <summary>Pipeline activity changes the island only while the sheet is closed.</summary>
    private void ShowActivity(IslandState state)
    {
        if (_state != IslandState.ExpandedSheet) SetState(state);
    }

    private void SetState(IslandState state)
    {
        _state = state;
        // CompactPill hides the subtitle, ActiveSpeech shows only the subtitle, and ExpandedSheet
        // shows both the subtitle and the sheet.
        SubtitleText.Visibility = state == IslandState.CompactPill ? Visibility.Collapsed : Visibility.Visible;
        SheetPanel.Visibility = state == IslandState.ExpandedSheet ? Visibility.Visible : Visibility.Collapsed;
        // Follows IsRegistered on every state change, whatever the island state is.
        LeadPanel.Visibility = _trial.IsRegistered ? Visibility.Collapsed : Visibility.Visible;
        ExpandButton.Content = state == IslandState.ExpandedSheet ? "▴" : "▾";
    }

    private void ShowSubtitle(string text)
    {
        SubtitleText.Text = text;
        // The whole list is rebuilt on each subtitle from the shared history, with the translation
        // first and the original in parentheses.
        HistoryList.ItemsSource = _history.Items.Select(item => $"{item.TranslatedText}  ({item.OriginalText})").ToList();
        ShowActivity(IslandState.ActiveSpeech);
    }

    private void ShowStatus(string message) => OnUi(() => StatusText.Text = message);

    private void ShowError(string message)
    {
        AppLogger.Warn("[HUD] " + message);
        ShowStatus("❌ " + message);
    }

    /// <summary>
    /// BeginInvoke queues without waiting, so updates run in the order they were queued but after
    /// the caller has returned.
    /// </summary>
    private void OnUi(Action action) => Dispatcher.BeginInvoke(action);

    /// <summary>
    /// Example: 125 seconds gives 2:05. Minutes are not capped, so 600 gives 10:00.
    /// </summary>
    private static string FormatRemaining(int seconds) => $"⏳ Trial {seconds / 60}:{seconds % 60:D2}";

    protected override void OnClosed(EventArgs e)
    {
        // The timer and trial tracking stop first, so no tick runs against disposed services.
        // Loopback is disposed before the VAD it resets in Stop, and outbound before the virtual
        // mic it plays through.
        _pttTimer.Stop();
        _trial.StopTracking();
        _loopback.Dispose();
        _mic.Dispose();
        _outbound.Dispose();
        _virtualMic.Dispose();
        _collector.Dispose();
        _vad.Dispose();
        base.OnClosed(e);
    }

    /// <summary>Reads the physical key state with Win32 GetAsyncKeyState.</summary>
    private sealed class Win32KeyStateProvider : IKeyStateProvider
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The high bit (0x8000) of the result is set while the key is down at the moment of the
        /// call.
        /// </summary>
        public bool IsKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
    }
}
