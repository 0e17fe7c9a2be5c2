using System.Diagnostics;

namespace GaldaRen.WPF.Audio;

/// <summary>
/// Singleton that Opus encoder/decoder report to for diagnostic overlays.
/// Thread-safe via Interlocked operations and volatile reads.
/// </summary>
public sealed class AudioDiagnosticsService
{
    /// <summary>
    /// Process-wide instance. The constructor is private, so all reporters share one set of
    /// counters.
    /// </summary>
    public static readonly AudioDiagnosticsService Instance = new();

    // ── Encoder stats (written from mic capture thread, read from UI) ─────────
    private long _framesSent;
    private long _totalEncodedBytes;
    private long _lastReportedBytes;
    private long _lastBitrateMs;
    private int  _currentBitrateBps;
    private int  _lastEncodedSize;
    private int  _encodeTimeUs;

    // ── Configuration (set once when encoder/config changes) ─────────────────
    private int    _complexity;
    private bool   _vbrActive;
    private bool   _fecActive;
    private bool   _dtxActive;
    private int    _bufferMs = 0;
    private string _activePreset = "Balanced";

    // ── Network stats ─────────────────────────────────────────────────────────
    private volatile int   _pingMs   = -1;
    private volatile int   _jitterMs = -1;
    private volatile float _lossRate = 0f;

    // ── Artificial packet-loss simulation (for UI preview then restart) ────────
    private volatile bool  _simActive;
    private volatile int   _simLossPercent;

    /// <summary>
    /// Started at construction and never reset. The bitrate windows are measured against it, and
    /// Reset does not restart it.
    /// </summary>
    private readonly Stopwatch _bw = Stopwatch.StartNew();

    private AudioDiagnosticsService() { }

    // ── Read-only properties ──────────────────────────────────────────────────

    public int    CurrentBitrateBps  => _currentBitrateBps;
    public int    LastEncodedBytes   => _lastEncodedSize;
    public int    EncodeTimeMicros   => _encodeTimeUs;
    public long   FramesSent         => Interlocked.Read(ref _framesSent);
    public int    EncoderComplexity  => _complexity;
    public bool   VbrActive          => _vbrActive;
    public bool   FecActive          => _fecActive;
    public bool   DtxActive          => _dtxActive;
    public string ActivePreset       => _activePreset;
    public int    BufferMs           => _bufferMs;
    /// <summary>
    /// Fixed value, not derived from the encoder configuration.
    /// </summary>
    public int    EncoderDelayMs     => 20;   // 20 ms frame — fixed
    public int    PingMs             => _pingMs;
    public int    JitterMs           => _jitterMs;
    public float  PacketLoss         => _lossRate;

    // ── Simulation helpers ────────────────────────────────────────────────────

    /// <summary>
    /// Activate or deactivate synthetic packet loss.
    /// <see cref="SimulationActive"/> and <see cref="SimulatedPacketLossPercent"/>
    /// expose the setting so the UI can prompt a restart.
    /// </summary>
    public void SetSimulation(bool active, int lossPercent)
    {
        _simActive        = active;
        // The percentage is clamped to 0 to 100, so 150 is stored as 100.
        _simLossPercent   = Math.Clamp(lossPercent, 0, 100);
    }

    public bool SimulationActive          => _simActive;
    public int  SimulatedPacketLossPercent => _simLossPercent;

    // ── Write side — called on the capture thread ─────────────────────────────

    internal void RecordFrame(int encodedBytes, int encodeUs)
    {
        Interlocked.Increment(ref _framesSent);
        Interlocked.Add(ref _totalEncodedBytes, encodedBytes);
        _lastEncodedSize = encodedBytes;
        _encodeTimeUs    = encodeUs;

        // Update bitrate estimate every second
        long ms   = _bw.ElapsedMilliseconds;
        long dMs  = ms - _lastBitrateMs;
        // Recompute only once at least 1 s has passed, so the bitrate is an average over the last
        // window and updates only while frames arrive. For example, 4000 bytes over 1000 ms gives
        // 4000*8000/1000 = 32000 bps.
        if (dMs >= 1000)
        {
            long dBytes           = Interlocked.Read(ref _totalEncodedBytes) - _lastReportedBytes;
            _currentBitrateBps    = (int)(dBytes * 8000L / dMs);
            // The total is read again rather than reused, so bytes added between the two reads are
            // left out of the next window.
            _lastReportedBytes    = Interlocked.Read(ref _totalEncodedBytes);
            _lastBitrateMs        = ms;
        }
    }

    internal void UpdateEncoderConfig(
        int complexity, bool vbr, bool fec, bool dtx, string preset, int bufferMs)
    {
        _complexity   = complexity;
        _vbrActive    = vbr;
        _fecActive    = fec;
        _dtxActive    = dtx;
        _activePreset = preset;
        _bufferMs     = bufferMs;
    }

    // ── Network stats ─────────────────────────────────────────────────────────

    public void UpdateNetworkStats(int pingMs, int jitterMs, float lossRate)
    {
        _pingMs   = pingMs;
        _jitterMs = jitterMs;
        // The loss rate is stored as a 0 to 1 fraction, with out-of-range values clamped. Ping and
        // jitter are stored as given, and -1 means unknown.
        _lossRate = Math.Clamp(lossRate, 0f, 1f);
    }

    public void Reset()
    {
        // The bitrate window timestamp, the encoder config and the simulation settings are not
        // reset. The next bitrate window runs from the last update time, not from the reset.
        _framesSent       = 0;
        _totalEncodedBytes = 0;
        _lastReportedBytes = 0;
        _currentBitrateBps = 0;
        _lastEncodedSize   = 0;
        _encodeTimeUs      = 0;
        _pingMs   = -1;
        _jitterMs = -1;
        _lossRate = 0f;
    }
}
