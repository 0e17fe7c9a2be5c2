/*
 * Captures microphone audio in 20 ms frames, decides for each frame whether to transmit
 * (push-to-talk or a voice-activity test), optionally applies gain, encodes with Opus and passes
 * packets to OnCaptured. It also mixes incoming per-client streams to the speaker. Capture
 * callbacks feed OnCaptureData, which cuts the audio into 960-sample frames for ProcessFrame; the
 * VAD, pre-roll, gain and smoothing state is touched only there. The Apply methods replace the
 * encoder under _encoderLock, and encoding takes the same lock. A mic monitor plays captured
 * frames on a second output device, and stops capture afterwards only if it started it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Audio;

public sealed partial class AudioEngine : IDisposable
{
    private const int SampleRate       = 48000;
    private const int Channels         = 1;
    private const int FrameSamples     = 960;    // 20 ms at 48 kHz
    /// <summary>
    /// Size of the shared encode output buffer, and the maximum packet length passed to every
    /// Encode call.
    /// </summary>
    private const int MaxOpusPkt       = 4000;
    /// <summary>
    /// Codec byte value that routes an incoming frame to the raw 16-bit PCM path; any other value
    /// is decoded as Opus.
    /// </summary>
    private const byte CodecPcm        = 2;

    /// <summary>
    /// Float mono at 48 kHz; every mixer input must match this format, and UserStream declares the
    /// same one.
    /// </summary>
    private static readonly WaveFormat RenderFormat =
        WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);

    private readonly Random _rng = new Random();

    /// <summary>
    /// Reused for every encode, including pre-roll frames, and handed to OnCaptured directly, so a
    /// handler must consume or copy the bytes before the next frame overwrites them.
    /// </summary>
    private readonly byte[] _encodeOutBuf = new byte[MaxOpusPkt];
    private readonly Stopwatch _encTimer = new Stopwatch();

    /// <summary>
    /// Restarted on each frame that passes the VAD test; the VAD closes once it exceeds the
    /// configured hold time.
    /// </summary>
    private readonly Stopwatch _vadHoldTimer = new Stopwatch();

    private volatile bool _capturing;
    private volatile bool _deafened;
    private volatile bool _pttKeyHeld;
    private float _smoothedLocal;
    private int _localAmpTick;
    private bool _vadActive;
    /// <summary>
    /// Circular window of the last four frame RMS values, written at _rmsWinIdx. It starts at zero,
    /// so the first frames after startup average lower.
    /// </summary>
    private readonly float[] _rmsWindow = new float[4];
    private int _rmsWinIdx;

    /// <summary>
    /// Ring of three frames (60 ms) recorded while the VAD is idle; _preRollWrite is the next slot
    /// and _preRollFill counts valid frames, up to 3.
    /// </summary>
    private readonly short[][] _preRoll =
    {
        new short[FrameSamples], new short[FrameSamples], new short[FrameSamples]
    };
    private int _preRollWrite;
    private int _preRollFill;

    private OpusEncoder? _encoder;
    private readonly object _encoderLock = new();

    private WaveInEvent? _capture;
    /// <summary>
    /// Frame accumulator; only the first FrameSamples entries are ever filled, tracked by
    /// _captureAccum.
    /// </summary>
    private readonly short[] _capturePcm = new short[FrameSamples * 4];
    private int _captureAccum;
    /// <summary>
    /// Persists across frames so gain changes gradually; kept between 0.25 and 4.
    /// </summary>
    private float _agcGain = 1.0f;
    public bool NoiseGateEnabled { get; set; } = true;
    public float NoiseGateThreshold { get; set; } = 0.012f;
    public bool AgcEnabled { get; set; } = false;
    public float AgcTarget { get; set; } = 0.08f;


    private WaveOutEvent? _waveOut;
    private MixingSampleProvider? _mixer;
    private readonly Dictionary<uint, UserStream> _streams = new();
    private readonly object _streamLock = new();

    private volatile bool _monitorActive;
    private Action<float>? _monitorLevelCallback;
    private WaveOutEvent? _monitorOut;
    private BufferedWaveProvider? _monitorBuf;
    /// <summary>
    /// True only when StartMicMonitor itself started capture; StartCapture clears it when another
    /// caller also needs capture.
    /// </summary>
    private bool _captureStartedForMonitor;

    public static AudioEngine? Current { get; private set; }

    public event Action<float>? LocalAmplitudeChanged;

    /// <summary>Fired every third transmitted frame with the short[] PCM buffer and sample count.</summary>
    public event Action<short[], int>? LocalPcmFrame;
    public event Action<uint, float>? RemoteAmplitudeChanged;

    public Action<byte[], int>? OnCaptured;

    public void ApplyPreset(AudioPreset preset)
    {
        ApplyConfig(AudioPresets.Get(preset));
    }

    public void ApplyConfig(PresetConfig cfg)
    {
        // A failed encoder build keeps the previous encoder; the gate, AGC and diagnostics
        // settings are applied regardless.
        InitEncoder(cfg.Bitrate, cfg.Complexity, cfg.Vbr, cfg.ConstrainedVbr, cfg.Fec, cfg.ExpectedPacketLossPercent, cfg.Dtx);
        NoiseGateEnabled = cfg.NoiseGateEnabled;
        NoiseGateThreshold = cfg.NoiseGateThreshold;
        AgcEnabled = cfg.AgcEnabled;
        AgcTarget = cfg.AgcTarget;
        AudioDiagnosticsService.Instance.UpdateEncoderConfig(
            cfg.Complexity, cfg.Vbr, cfg.Fec, cfg.Dtx, cfg.Name, cfg.BufferMs);
    }

    public void ApplyOpusSettings(GaldaRen.WPF.Models.AppSettings s)
    {
        InitEncoder(s.OpusBitrate, s.OpusComplexity, s.OpusVbrEnabled, s.OpusConstrainedVbr,
            s.OpusFecEnabled, s.OpusExpectedPacketLoss, s.OpusDtxEnabled);
        NoiseGateEnabled   = s.NoiseGateEnabled;
        NoiseGateThreshold = s.NoiseGateThreshold;
        AgcEnabled         = s.AgcEnabled;
        AgcTarget          = s.AgcTarget;
        AudioDiagnosticsService.Instance.UpdateEncoderConfig(
            s.OpusComplexity, s.OpusVbrEnabled, s.OpusFecEnabled, s.OpusDtxEnabled, s.AudioPreset, s.JitterBufferMs);
    }

    public AudioEngine()
    {
        Current = this;
        // Default encoder settings used until a preset or saved settings are applied.
        InitEncoder(bitrate: 64000, complexity: 8, vbr: true, constrainedVbr: true, fec: true, packetLossPercent: 5, dtx: false);
        // Output starts at construction so incoming streams can be mixed at once.
        InitRender();
    }

    // Encoder

    private void InitEncoder(int bitrate, int complexity, bool vbr, bool constrainedVbr, bool fec,
        int packetLossPercent, bool dtx)
    {
        // Keeps the swap from interleaving with Encode calls in ProcessFrame.
        lock (_encoderLock)
        {
            try
            {
                // The encoder is configured fully before assignment; if construction or a setter
                // throws, the catch leaves the old encoder (or null on the first call) in place.
                var enc = new OpusEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP);
                enc.Bitrate = bitrate;
                enc.Complexity = complexity;
                enc.UseVBR = vbr;
                enc.UseInbandFEC = fec;
                enc.PacketLossPercent = packetLossPercent;
                enc.UseConstrainedVBR = constrainedVbr;
                enc.UseDTX = dtx;
                _encoder = enc;
            }
            catch { }
        }
    }

    // Render (speaker)

    private void InitRender()
    {
        try
        {
            // ReadFully makes the mixer pad with silence when it has no inputs, so WaveOut keeps
            // playing instead of reaching end of stream.
            _mixer = new MixingSampleProvider(RenderFormat) { ReadFully = true };

            _waveOut = new WaveOutEvent
            {
                DesiredLatency = 150,
                NumberOfBuffers = 3
            };

            _waveOut.Init(new SampleToWaveProvider(_mixer));
            _waveOut.Play();
        }
        catch
        {
        }
    }

    // Capture (microphone)

    public void StartCapture()
    {
        // A caller other than the monitor now relies on the running capture, so StopMicMonitor
        // leaves it running.
        if (_capturing)
        {
            _captureStartedForMonitor = false;
            return;
        }
        // Set before the device is created, and reset in the catch if the device fails to start.
        _capturing = true;

        try
        {
            // A 20 ms buffer requests about 960 samples per callback, but the accumulator handles
            // any callback size.
            _capture = new WaveInEvent
            {
                WaveFormat = new WaveFormat(SampleRate, 16, Channels),
                BufferMilliseconds = 20
            };
            _capture.DataAvailable += OnCaptureData;
            _capture.StartRecording();
        }
        catch
        {
            _capturing = false;
            try { _capture?.Dispose(); } catch { }
            _capture = null;
        }
    }

    public void StopCapture()
    {
        if (!_capturing) return;
        _capturing = false;
        try { _capture?.StopRecording(); } catch { }
        try { _capture?.Dispose(); } catch { }
        _capture = null;
        // Discards any partial frame so the next session starts on a frame boundary.
        _captureAccum = 0;
        _smoothedLocal = 0f;
        // Tells listeners the level is zero.
        LocalAmplitudeChanged?.Invoke(0f);
    }

    private void OnCaptureData(object? sender, WaveInEventArgs e)
    {
        // Ignores callbacks that arrive after StopCapture.
        if (!_capturing) return;
        int offset = 0;
        while (offset < e.BytesRecorded)
        {
            int remaining = FrameSamples - _captureAccum;
            // Converts bytes to 16-bit samples. A 2000-byte callback from an empty accumulator
            // copies 960 samples, emits a frame, then carries the remaining 40 samples into the
            // next frame.
            int available = (e.BytesRecorded - offset) / 2;
            int toCopy = Math.Min(remaining, available);

            Buffer.BlockCopy(e.Buffer, offset, _capturePcm, _captureAccum * 2, toCopy * 2);
            offset += toCopy * 2;
            _captureAccum += toCopy;

            if (_captureAccum >= FrameSamples)
            {
                _captureAccum = 0;
                // The accumulator is reset first because ProcessFrame may rewrite _capturePcm in
                // place (AGC).
                ProcessFrame(_capturePcm, FrameSamples);
            }
        }
    }

    private void ProcessFrame(short[] pcm, int samples)
    {
        // RMS of the raw frame as a 0..1 fraction of full scale; it drives the monitor level, the
        // VAD window and the noise gate.
        float rms = ComputeRms(pcm, samples);

        // Mic monitor: loopback to speakers
        if (_monitorActive && _monitorBuf != null)
        {
            // The monitor gets its own copy because _capturePcm is overwritten by the next frame.
            var pcmCopy = new byte[samples * 2];
            Buffer.BlockCopy(pcm, 0, pcmCopy, 0, pcmCopy.Length);
            try { _monitorBuf.AddSamples(pcmCopy, 0, pcmCopy.Length); } catch { }
            // The level is scaled by 6 and capped at 1; an RMS of 0.05 shows as 0.3.
            _monitorLevelCallback?.Invoke(Math.Min(1.0f, rms * 6.0f));
        }

        // Voice Activity Detection

        var settings = SettingsService.Instance.Current;
        // Read on every frame, so settings changes apply from the next frame.
        bool pttEnabled = settings.PushToTalkEnabled;
        bool transmitActive;
        bool vadTransitionUp = false;

        if (pttEnabled)
        {
            // Under PTT only the key flag counts; the VAD window, hold timer and pre-roll are left
            // untouched.
            transmitActive = _pttKeyHeld;
        }
        else
        {
            // Sliding-window RMS: average the last 4 frames (~80 ms) so a single
            // brief burst doesn't trigger transmit activation.
            _rmsWindow[_rmsWinIdx] = rms;
            _rmsWinIdx = (_rmsWinIdx + 1) % _rmsWindow.Length;
            float windowRms = 0f;
            for (int w = 0; w < _rmsWindow.Length; w++) windowRms += _rmsWindow[w];
            windowRms /= _rmsWindow.Length;

            // Zero-crossing rate: count sign changes per frame.
            // Voice: 10-250 crossings. Constant hum/drone: very few. Broadband noise: hundreds+.
            int crossings = 0;
            for (int i = 1; i < samples; i++)
                if ((pcm[i - 1] >= 0) != (pcm[i] >= 0)) crossings++;
            // Accepted range is 8 to 280 sign changes per 960-sample frame.
            bool zcrOk = crossings >= 8 && crossings <= 280;

            // The threshold uses the windowed average, but the gate uses this frame's RMS alone.
            // With threshold 0.02, a window of 0.03, 0.03, 0.01, 0.01 averages 0.02 and passes.
            bool aboveThreshold = windowRms >= settings.VoiceActivationThreshold && zcrOk;
            bool gateShut = NoiseGateEnabled && rms < NoiseGateThreshold;
            if (aboveThreshold && !gateShut)
            {
                if (!_vadActive) vadTransitionUp = true;  // gate just opened - flush pre-roll
                _vadActive = true;
                _vadHoldTimer.Restart();
            }
            else if (_vadActive && _vadHoldTimer.ElapsedMilliseconds > settings.VoiceActivationHoldTimeMs)
            {
                // Frames below threshold keep transmitting until the hold time since the last
                // passing frame has elapsed, so trailing syllables are not cut.
                _vadActive = false;
                _vadHoldTimer.Stop();
            }
            transmitActive = _vadActive;
        }

        // Buffer pre-roll while idle in VAD mode so onset words are not clipped
        if (!transmitActive && !pttEnabled)
        {
            // Only idle frames are stored; the frame that opens the VAD is sent live, not from the
            // ring.
            Array.Copy(pcm, 0, _preRoll[_preRollWrite], 0, samples);
            _preRollWrite = (_preRollWrite + 1) % _preRoll.Length;
            // After five idle frames the write index is 2 and the fill is 3.
            _preRollFill = Math.Min(_preRollFill + 1, _preRoll.Length);
        }

        if (!transmitActive)
        {

            // While idle, the level moves more slowly (weights 0.7/0.3) than while transmitting
            // (0.6/0.4); events still fire every third frame.
            _smoothedLocal = _smoothedLocal * 0.7f + rms * 0.3f;
            if (++_localAmpTick >= 3)
            {
                _localAmpTick = 0;
                LocalAmplitudeChanged?.Invoke(_smoothedLocal);
            }
            return;
        }

        // Automatic gain control
        if (AgcEnabled && rms > 0.001f)
        {
            // With AgcTarget 0.08 and RMS 0.02, the desired gain is 4, so a gain of 1 moves to 0.9
            // + 0.4 = 1.3. Clamping each sample to the short range prevents wraparound.
            float desired = AgcTarget / rms;
            _agcGain = Math.Clamp(_agcGain * 0.9f + desired * 0.1f, 0.25f, 4.0f);
            for (int i = 0; i < samples; i++)
                pcm[i] = (short)Math.Clamp(pcm[i] * _agcGain, short.MinValue, short.MaxValue);
            // Recomputed so the level meter reflects the gained signal.
            rms = ComputeRms(pcm, samples);
        }

        // Fire amplitude throttled to every 3rd 20 ms frame (~16 Hz)
        _smoothedLocal = _smoothedLocal * 0.6f + rms * 0.4f;
        if (++_localAmpTick >= 3)
        {
            _localAmpTick = 0;
            LocalAmplitudeChanged?.Invoke(_smoothedLocal);
            // Receives the live _capturePcm array, valid only until the next frame arrives.
            LocalPcmFrame?.Invoke(pcm, samples);
        }

        // Without an encoder or a consumer, the pre-roll is not flushed or reset.
        if (_encoder == null || OnCaptured == null) return;

        // Flush pre-roll on VAD activation so word onsets are not clipped (PTT path skips this)
        if (vadTransitionUp && _preRollFill > 0)
        {
            // The oldest frame is at slot 0 while the ring is filling and at the write index once
            // it is full; with fill 3 and write index 1, the order is 1, 2, 0.
            int preRollBase = _preRollFill < _preRoll.Length ? 0 : _preRollWrite;
            for (int i = 0; i < _preRollFill; i++)
            {
                int idx = (preRollBase + i) % _preRoll.Length;
                int preRollLen;
                lock (_encoderLock)
                {
                    // Pre-roll frames go through the same encoder before the live frame, so
                    // encoder state carries into it.
                    try { preRollLen = _encoder.Encode(_preRoll[idx], 0, samples, _encodeOutBuf, 0, MaxOpusPkt); }
                    catch { preRollLen = 0; }
                }
                if (preRollLen > 0)
                    OnCaptured(_encodeOutBuf, preRollLen);
            }
            // Clears the ring so the next idle period records fresh audio.
            _preRollFill = 0;
            _preRollWrite = 0;
        }

        // A simulated drop returns before encoding, so the encoder never sees that frame.
        var diag = AudioDiagnosticsService.Instance;
        // In simulation mode use the user-configured synthetic loss percentage.
        // Otherwise send every frame; Opus DTX handles bandwidth saving on silence.
        if (diag.SimulationActive && _rng.Next(100) < diag.SimulatedPacketLossPercent)
            return;

        var outBuf = _encodeOutBuf;
        // The timing includes any wait for the encoder lock.
        _encTimer.Restart();
        int len;
        lock (_encoderLock)
        {
            try { len = _encoder.Encode(pcm, 0, samples, outBuf, 0, MaxOpusPkt); }
            catch { return; }
        }

        // Converts ticks to microseconds; at a frequency of 10,000,000, 5000 ticks give 500 us.
        long encUs = _encTimer.ElapsedTicks * 1_000_000L / Stopwatch.Frequency;
        if (len > 0)
        {
            // Only packets with a positive length are recorded and sent.
            diag.RecordFrame(len, (int)encUs);
            OnCaptured(outBuf, len);
        }
    }

    // Playback (incoming)

    public void AddIncomingFrame(uint clientId, byte[] data, int length, byte codec = 0, uint sequence = 0)
    {
        // While deafened, frames are dropped before any stream is created or fed.
        if (_deafened || _mixer == null) return;

        UserStream stream;
        lock (_streamLock)
        {
            // A client's first frame creates its stream with the current jitter setting; later
            // setting changes do not affect existing streams.
            if (!_streams.TryGetValue(clientId, out stream!))
            {
                stream = new UserStream(JitterBufferMs());
                _streams[clientId] = stream;
                // Added to the mixer inside the lock, so RemoveStream cannot remove a stream
                // before its mixer input exists.
                _mixer.AddMixerInput(stream.SampleProvider);
            }
        }

        // The payload starts 20 bytes into data and spans length bytes, so data must hold at least
        // 20 + length bytes.
        if (codec == CodecPcm)
            stream.FeedPcm(data, 20, length);
        else
            stream.FeedOpus(data, 20, length, sequence);

        // For Opus streams, LastRms is from the last frame decoded on the render thread, not the
        // frame just fed; for PCM streams it is this frame.
        float amp = stream.UpdateAmplitude(stream.LastRms);
        // Throttles remote level events to every third frame per client.
        if (stream.ShouldFireAmplitude())
            RemoteAmplitudeChanged?.Invoke(clientId, amp);
    }

    public void RemoveStream(uint clientId)
    {
        lock (_streamLock)
        {
            if (_streams.TryGetValue(clientId, out var stream))
            {
                // Removing the input stops playback of any audio still buffered for that client.
                _mixer?.RemoveMixerInput(stream.SampleProvider);
                _streams.Remove(clientId);
            }
        }

        // Fired even when no stream existed, so listeners reset that client's level.
        RemoteAmplitudeChanged?.Invoke(clientId, 0f);
    }

    // Mic Monitor

    public void StartMicMonitor(Action<float> onLevel)
    {
        // Tearing down a previous monitor may stop a capture it started; the capture is started
        // again below.
        StopMicMonitor();
        try
        {
            // Holds up to two seconds of audio; overflow is discarded rather than raising an
            // error.
            _monitorBuf = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, Channels))
            {
                BufferDuration = TimeSpan.FromSeconds(2),
                DiscardOnBufferOverflow = true
            };
            var mix = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels))
            {
                ReadFully = true
            };
            mix.AddMixerInput(_monitorBuf.ToSampleProvider());
            // A lower latency than the main output (80 vs 150 ms), for a tighter loopback.
            _monitorOut = new WaveOutEvent { DesiredLatency = 80, NumberOfBuffers = 2 };
            _monitorOut.Init(new SampleToWaveProvider(mix));
            _monitorOut.Play();
        }
        catch
        {
            try { _monitorOut?.Dispose(); } catch { }
            _monitorBuf = null;
            _monitorOut = null;
            return;
        }

        // Set only after the output starts; ProcessFrame feeds the monitor only when the flag is
        // set and a buffer exists.
        _monitorLevelCallback = onLevel;
        _monitorActive = true;

        if (!_capturing)
        {
            // Marks capture as monitor-owned so StopMicMonitor can stop it later.
            _captureStartedForMonitor = true;
            StartCapture();
        }
    }

    public void StopMicMonitor()
    {
        // Cleared first so ProcessFrame stops feeding the monitor before its objects are released.
        _monitorActive = false;
        _monitorLevelCallback = null;
        try { _monitorOut?.Stop(); } catch { }
        try { _monitorOut?.Dispose(); } catch { }
        _monitorOut = null;
        _monitorBuf = null;

        // Stops capture only if the monitor started it and no other caller has claimed it since.
        if (_captureStartedForMonitor)
        {
            _captureStartedForMonitor = false;
            if (_capturing) StopCapture();
        }
    }

    // Control

    public void SetDeafened(bool deafened) => _deafened = deafened;
    /// <summary>
    /// Read by ProcessFrame only when push-to-talk is enabled in settings.
    /// </summary>
    public void SetPushToTalk(bool active) => _pttKeyHeld = active;

    public void Dispose()
    {
        // The monitor is stopped first so its capture ownership is released; StopCapture then
        // stops any capture still running.
        StopMicMonitor();
        StopCapture();
        try { _waveOut?.Stop(); } catch { }
        try { _waveOut?.Dispose(); } catch { }
        _waveOut = null;
        _mixer = null;
        // The encoder is cleared under its lock; Current still refers to this instance.
        lock (_encoderLock) { _encoder = null; }
    }

    /// <summary>
    /// Read each time a new client stream is created.
    /// </summary>
    private int JitterBufferMs() => SettingsService.Instance.Current.JitterBufferMs;

    private static float ComputeRms(short[] samples, int count)
    {
        double sum = 0;
        for (int i = 0; i < count; i++) sum += (double)samples[i] * samples[i];
        // The result is a fraction of full scale; a constant sample value of 16384 gives 0.5.
        return (float)(Math.Sqrt(sum / count) / 32768.0);
    }
}
