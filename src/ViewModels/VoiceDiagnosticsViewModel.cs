/*
 * Feeds the voice diagnostics overlay. A 100 ms DispatcherTimer copies readings from
 * AudioDiagnosticsService into private fields, appends them to four rolling 60-point histories and
 * raises change notifications. Mic amplitude arrives through LocalAmplitudeChanged only between
 * Start and Stop. PCM frames fill a 128-slot ring of waveform samples from construction until
 * Dispose. Loopback and simulated loss are toggled by commands and setters that call the engine
 * and the diagnostics service directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using GaldaRen.WPF.Audio;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.ViewModels;

/// <summary>
/// ViewModel for the Voice Diagnostics overlay.
/// Updates at 10 Hz and drives real-time graphs + waveform.
/// </summary>
public sealed class VoiceDiagnosticsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Ticks are raised on the dispatcher thread that created the view model, so collection and
    /// property updates from OnTick run there.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Guards Start and Stop so the timer and the amplitude handler are not started or hooked
    /// twice.
    /// </summary>
    private bool _running;

    // History buffers for graphs (last 60 samples = 6 s)
    private const int GraphLen = 60;
    public ObservableCollection<float> PingHistory    { get; } = new();
    public ObservableCollection<float> JitterHistory  { get; } = new();
    public ObservableCollection<float> LossHistory    { get; } = new();
    public ObservableCollection<float> BitrateHistory { get; } = new();

    // Waveform: last 128 mic samples
    public ObservableCollection<float> WaveformSamples { get; } = new();

    // ── Connection ───────────────────────────────────────────────────────
    private int _pingMs = -1;
    /// <summary>
    /// -1 means no reading yet. Any negative value from the service also shows "N/A".
    /// </summary>
    public string PingText    => _pingMs < 0 ? "N/A" : $"{_pingMs} ms";

    private int _jitterMs = -1;
    public string JitterText  => _jitterMs < 0 ? "N/A" : $"{_jitterMs} ms";

    private float _lossPercent;
    /// <summary>
    /// Stored as a percentage with one decimal; a fraction of 0.035 becomes "3.5 %".
    /// </summary>
    public string LossText    => $"{_lossPercent:F1} %";

    private int _bitrateBps;
    /// <summary>
    /// Integer division truncates, so 63999 bps shows "63 kbps".
    /// </summary>
    public string BitrateText => _bitrateBps <= 0 ? "—" : $"{_bitrateBps / 1000} kbps";

    // ── Encoder ──────────────────────────────────────────────────────────
    private int _encodeUs;
    public string EncodeTimeText => _encodeUs <= 0 ? "—" : $"{_encodeUs} µs";

    private int _framesSent;
    public string FramesSentText => _framesSent.ToString("N0");

    private string _presetText = "—";
    public string PresetText  => _presetText;

    private string _codecMode = "Opus";
    public string CodecMode   => _codecMode;

    private bool _vbr;
    public string VbrText     => _vbr ? "VBR" : "CBR";

    private bool _fec;
    public bool   FecActive   => _fec;
    public string FecText     => _fec ? "✓ FEC active" : "✗ No FEC";

    private int _complexity;
    public int    Complexity  => _complexity;

    private int _encoderDelay;
    public string EncoderDelayText => $"{_encoderDelay} ms";

    public string FrameSizeText  => "20 ms";    // always 20 ms
    public string SampleRateText => "48 000 Hz";

    // ── Audio ────────────────────────────────────────────────────────────
    private float _micLevel;
    public float  MicLevel    => _micLevel;
    /// <summary>
    /// A level of 0.5 gives a width of 200.
    /// </summary>
    public float  MicLevelWidth => _micLevel * 400;   // map 0-1 to px (assuming ~400px bar)

    private bool _isSpeaking;
    public bool   IsSpeaking   => _isSpeaking;
    public string SpeakingText => _isSpeaking ? "🎙 Speaking" : "🔇 Silent";

    private bool _isClipping;
    public bool   IsClipping   => _isClipping;

    // ── Simulation ───────────────────────────────────────────────────────
    private bool _loopbackActive;
    public bool  LoopbackActive
    {
        get => _loopbackActive;
        // Set raises LoopbackActive only; LoopbackLabel is raised by OnToggleLoopback.
        set => Set(ref _loopbackActive, value);
    }
    public string LoopbackLabel => _loopbackActive ? "Stop Loopback" : "Start Loopback";

    private bool _simActive;
    public bool SimulationActive
    {
        get => _simActive;
        set
        {
            // The service is called on every assignment, even an unchanged one, with the current
            // loss value.
            Set(ref _simActive, value);
            AudioDiagnosticsService.Instance.SetSimulation(value, _simLoss);
        }
    }

    private int _simLoss = 10;
    public int SimulatedLossPercent
    {
        get => _simLoss;
        set
        {
            // While simulation is off, the value is only stored and takes effect when
            // SimulationActive is set to true.
            Set(ref _simLoss, value);
            if (_simActive)
                AudioDiagnosticsService.Instance.SetSimulation(true, value);
        }
    }

    // ── Commands ─────────────────────────────────────────────────────────
    public RelayCommand ToggleLoopbackCommand { get; }
    public RelayCommand ResetStatsCommand     { get; }

    // ── Constructor ──────────────────────────────────────────────────────
    public VoiceDiagnosticsViewModel()
    {
        ToggleLoopbackCommand = new RelayCommand(OnToggleLoopback);
        ResetStatsCommand     = new RelayCommand(OnResetStats);

        // The timer is created stopped; Start begins polling.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += OnTick;

        // Pre-allocate waveform buffer
        for (int i = 0; i < 128; i++)
            WaveformSamples.Add(0f);

        // Subscribe to live PCM frames
        if (AudioEngine.Current != null)
            AudioEngine.Current.LocalPcmFrame += OnLocalPcm;
    }

    /// <summary>
    /// The PCM handler is hooked in the constructor, not here, so the waveform keeps updating while
    /// stopped.
    /// </summary>
    public void Start()
    {
        if (_running) return;
        _running = true;
        _timer.Start();
        var eng = AudioEngine.Current;
        if (eng != null) eng.LocalAmplitudeChanged += OnLocalAmplitude;
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        _timer.Stop();
        var eng = AudioEngine.Current;
        if (eng != null) eng.LocalAmplitudeChanged -= OnLocalAmplitude;
        // Stop also ends loopback, by reusing the toggle while the flag is set.
        if (_loopbackActive) OnToggleLoopback();
    }

    private void OnTick(object? s, EventArgs e)
    {
        var diag = AudioDiagnosticsService.Instance;

        _pingMs      = diag.PingMs;
        _jitterMs    = diag.JitterMs;
        // The service reports loss as a fraction; it is stored as a percentage.
        _lossPercent = diag.PacketLoss * 100f;
        _bitrateBps  = diag.CurrentBitrateBps;
        _encodeUs    = diag.EncodeTimeMicros;
        _framesSent  = (int)diag.FramesSent;
        _presetText  = diag.ActivePreset;
        _vbr         = diag.VbrActive;
        _fec         = diag.FecActive;
        _complexity  = diag.EncoderComplexity;
        _encoderDelay = diag.EncoderDelayMs;
        // Clipping is judged from the latest mic level at tick time. Through OnLocalAmplitude,
        // 0.92 corresponds to an RMS of about 0.184.
        _isClipping  = _micLevel > 0.92f;

        // Update history buffers
        PushGraph(PingHistory,    _pingMs >= 0 ? _pingMs : 0);
        // Negative sentinels are plotted as 0. Bitrate is plotted in kbps as a float, so 64000 bps
        // becomes 64.
        PushGraph(JitterHistory,  _jitterMs >= 0 ? _jitterMs : 0);
        PushGraph(LossHistory,    _lossPercent);
        PushGraph(BitrateHistory, _bitrateBps / 1000f);

        // Notify UI
        OnPropertyChanged(nameof(PingText));
        // MicLevel and IsSpeaking are not raised here because the amplitude handler raises them.
        // SpeakingText, however, only refreshes on the tick.
        OnPropertyChanged(nameof(JitterText));
        OnPropertyChanged(nameof(LossText));
        OnPropertyChanged(nameof(BitrateText));
        OnPropertyChanged(nameof(EncodeTimeText));
        OnPropertyChanged(nameof(FramesSentText));
        OnPropertyChanged(nameof(VbrText));
        OnPropertyChanged(nameof(FecActive));
        OnPropertyChanged(nameof(FecText));
        OnPropertyChanged(nameof(Complexity));
        OnPropertyChanged(nameof(EncoderDelayText));
        OnPropertyChanged(nameof(PresetText));
        OnPropertyChanged(nameof(IsClipping));
        OnPropertyChanged(nameof(SpeakingText));
    }

    private void OnLocalAmplitude(float rms)
    {
        // RMS is scaled by 5 and capped at 1: 0.05 gives 0.25, and 0.3 gives 1.
        _micLevel    = Math.Min(1f, rms * 5f);
        // Speaking is any RMS above 0.015, judged from the raw value, not the scaled level.
        _isSpeaking  = rms > 0.015f;
        OnPropertyChanged(nameof(MicLevel));
        OnPropertyChanged(nameof(MicLevelWidth));
        OnPropertyChanged(nameof(IsSpeaking));
    }

    /// <summary>
    /// Every 8th sample is taken, normalized by 32768 into [-1, 1), and written at the ring
    /// position. A 960-sample frame yields 120 writes (i = 0, 8, …, 952), so the 128 slots wrap
    /// after about one frame.
    /// </summary>
    private void OnLocalPcm(short[] pcm, int count)
    {
        // Downsample for waveform (every 8th sample)
        for (int i = 0; i < count; i += 8)
        {
            float v = pcm[i] / 32768f;
            // The modulo relies on the collection holding 128 entries, which the constructor and
            // OnResetStats both keep.
            int idx = _waveWritePos % WaveformSamples.Count;
            WaveformSamples[idx] = v;
            _waveWritePos++;
        }
    }
    private int _waveWritePos;

    private static void PushGraph(ObservableCollection<float> col, float value)
    {
        // Keeps at most 60 points by dropping the oldest before adding; at 10 Hz that covers six
        // seconds.
        if (col.Count >= GraphLen) col.RemoveAt(0);
        col.Add(value);
    }

    private void OnToggleLoopback()
    {
        var eng = AudioEngine.Current;
        // Without an engine nothing changes, including the label.
        if (eng == null) return;

        if (_loopbackActive)
        {
            eng.StopMicMonitor();
            LoopbackActive = false;
        }
        else
        {
            // The monitor callback stores its level unscaled, unlike OnLocalAmplitude, and does
            // not update IsClipping; the next tick derives that.
            eng.StartMicMonitor(level =>
            {
                _micLevel = level;
                OnPropertyChanged(nameof(MicLevel));
                OnPropertyChanged(nameof(MicLevelWidth));
            });
            LoopbackActive = true;
        }
        OnPropertyChanged(nameof(LoopbackLabel));
    }

    private void OnResetStats()
    {
        // Resets the service's counters; the local fields refresh from it on the next tick.
        AudioDiagnosticsService.Instance.Reset();
        PingHistory.Clear();
        JitterHistory.Clear();
        LossHistory.Clear();
        BitrateHistory.Clear();
        // Appending 128 zeros and then trimming from the front leaves exactly 128 zeros. The ring
        // stays full-sized, so indices in OnLocalPcm remain valid.
        for (int i = 0; i < 128; i++) WaveformSamples.Add(0f);
        while (WaveformSamples.Count > 128) WaveformSamples.RemoveAt(0);
    }

    public void Dispose()
    {
        // Stop stops the timer, unhooks the amplitude handler and ends loopback. The PCM handler
        // and the simulation are cleared after it.
        Stop();
        if (AudioEngine.Current != null)
            AudioEngine.Current.LocalPcmFrame -= OnLocalPcm;
        AudioDiagnosticsService.Instance.SetSimulation(false, 0);
    }
}
