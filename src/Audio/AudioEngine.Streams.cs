using System;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Concentus.Structs;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Audio;

public sealed partial class AudioEngine
{
        private sealed class UserStream : ISampleProvider
        {
                private OpusDecoder? _decoder;
                private float _smoothedLevel;
                private int _ampTick;

                // Jitter buffer: stores encoded Opus frames keyed by a monotonically
                // increasing sequence number.  Decoding is deferred to Read() so the
                // output thread controls exactly one decode per 20 ms period and can
                // apply packet-loss concealment when a frame is missing.
                private readonly SortedList<uint, byte[]> _jitterBuffer = new();
                /// <summary>
                /// Sequence numbers are compared as plain uint, so a sender's counter wrapping
                /// around is only recovered through the snap-forward path in FetchAndDecodeFrame.
                /// </summary>
                private uint _nextSeqToPlay;
                private bool _buffering = true;
                private readonly int _targetBufferFrames;

                /// <summary>
                /// Starting the position at FrameSamples makes the first Read fetch a frame before
                /// copying anything.
                /// </summary>
                private float[] _decodeBuf = new float[FrameSamples];
                private int _decodeBufPos = FrameSamples; // force initial fetch
                private readonly short[] _pcmWorkBuf = new short[FrameSamples];
                private int _plcStreak;
                /// <summary>
                /// 25 frames at 20 ms each is 500 ms of concealment before the stream goes back to
                /// buffering.
                /// </summary>
                private const int MaxPlcStreak = 25; // 500 ms of missing frames before re-buffering

                private readonly BufferedWaveProvider _pcmBypass;
                private readonly ISampleProvider _pcmProvider;

                public ISampleProvider SampleProvider => this;
                public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
                public float LastRms { get; private set; }

                public UserStream(int jitterMs)
                {
                        // The jitter target is at least 2 frames; for example, 60 ms gives 3
                        // frames, and 30 ms rounds down to 1, which is raised to 2.
                        _targetBufferFrames = Math.Max(2, jitterMs / 20);
                        _pcmBypass = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, Channels))
                        {
                                BufferDuration = TimeSpan.FromSeconds(1),
                                DiscardOnBufferOverflow = true
                        };
                        _pcmProvider = _pcmBypass.ToSampleProvider();
                }

                public void FeedOpus(byte[] data, int offset, int length, uint sequence)
                {
                        // Copy the encoded bytes — caller may reuse the receive buffer
                        var encoded = new byte[length];
                        Buffer.BlockCopy(data, offset, encoded, 0, length);

                        lock (_jitterBuffer)
                        {
                                // Discard stale frames (already played or from before a reset)
                                if (!_buffering && sequence < _nextSeqToPlay)
                                        return;

                                // Safety clamp: if the buffer grows unexpectedly large (e.g.
                                // sender is sending faster than we consume), drop all buffered frames.
                                if (_jitterBuffer.Count > 50)
                                        _jitterBuffer.Clear();

                                // A duplicate sequence number replaces the earlier payload rather
                                // than adding a second entry.
                                _jitterBuffer[sequence] = encoded;

                                // If we were re-buffering after a dropout, resume the moment we
                                // accumulate enough frames to satisfy the jitter buffer target.
                                if (_buffering && _jitterBuffer.Count >= _targetBufferFrames)
                                {
                                        _buffering = false;
                                        // Keys[0] is the lowest buffered sequence because
                                        // SortedList keeps its keys in order.
                                        _nextSeqToPlay = _jitterBuffer.Keys[0];
                                }
                        }
                }

                public void FeedPcm(byte[] data, int offset, int byteCount)
                {
                        try
                        {
                                // Raw PCM is taken as 16-bit mono at 48 kHz; once bytes are
                                // queued, Read plays them ahead of any Opus frames.
                                _pcmBypass.AddSamples(data, offset, byteCount);
                                int n = byteCount / 2;
                                var s = new short[n];
                                Buffer.BlockCopy(data, offset, s, 0, byteCount);
                                LastRms = ComputeRms(s, n);
                        }
                        catch { }
                }

                /// <summary>
                /// Called exclusively from Read() on the WaveOut render thread.
                /// Fetches the next frame from the jitter buffer, performs real-time
                /// Opus decoding on the render thread, and applies packet-loss
                /// concealment if the expected frame is missing.
                /// </summary>
                private void FetchAndDecodeFrame()
                {
                        byte[]? encoded = null;
                        bool fillSilence = false;

                        lock (_jitterBuffer)
                        {
                                // Check whether we're still accumulating the initial buffer
                                if (_buffering)
                                {
                                        if (_jitterBuffer.Count >= _targetBufferFrames)
                                        {
                                                _buffering = false;
                                                _nextSeqToPlay = _jitterBuffer.Keys[0];
                                        }
                                        else
                                        {
                                                fillSilence = true;
                                        }
                                }

                                if (!fillSilence)
                                {
                                        if (_jitterBuffer.TryGetValue(_nextSeqToPlay, out encoded))
                                        {
                                                // Normal in-sequence frame
                                                _jitterBuffer.Remove(_nextSeqToPlay);
                                                _plcStreak = 0;
                                        }
                                        else if (_jitterBuffer.Count > 0 &&
                                                 _jitterBuffer.Keys[0] > _nextSeqToPlay + 10)
                                        {
                                                // Sender restarted (reconnect / seq wraparound reset):
                                                // snap forward to the earliest buffered frame so we
                                                // never stall indefinitely waiting for old sequence numbers.
                                                _nextSeqToPlay = _jitterBuffer.Keys[0];
                                                encoded = _jitterBuffer[_nextSeqToPlay];
                                                _jitterBuffer.Remove(_nextSeqToPlay);
                                                _plcStreak = 0;
                                        }
                                        else
                                        {
                                                // The frame has not arrived yet — use Opus PLC.
                                                // After MaxPlcStreak consecutive losses, re-enter
                                                // buffering so we don't drift ahead of real-time.
                                                _plcStreak++;
                                                if (_plcStreak > MaxPlcStreak)
                                                {
                                                        // Going back to buffering leaves _nextSeqToPlay as
                                                        // it is, and it is reset from the lowest buffered
                                                        // key once the target count is reached again.
                                                        _buffering = true;
                                                        _plcStreak = 0;
                                                        fillSilence = true;
                                                }
                                        }

                                        // The expected sequence also advances on a concealed
                                        // frame, so a late copy of that frame is later dropped as
                                        // stale.
                                        if (!fillSilence)
                                                _nextSeqToPlay++;
                                }
                        }

                        if (fillSilence)
                        {
                                Array.Clear(_decodeBuf, 0, FrameSamples);
                                LastRms = 0f;
                                _decodeBufPos = 0;
                                return;
                        }

                        // The decoder is created lazily on the render thread, which is the only
                        // thread that decodes, so it needs no lock.
                        _decoder ??= new OpusDecoder(SampleRate, Channels);

                        // Decode in the render thread - one frame per 20 ms period.
                        // Keeping this off the RX thread means OpusDecoder.Decode() is never
                        // called concurrently and stream latency stays bounded by the jitter buffer.
                        try
                        {
                                if (encoded != null)
                                        _decoder.Decode(encoded, 0, encoded.Length, _pcmWorkBuf, 0, FrameSamples, false);
                                else
                                        _decoder.Decode((byte[]?)null, 0, 0, _pcmWorkBuf, 0, FrameSamples, false); // PLC
                                LastRms = ComputeRms(_pcmWorkBuf, FrameSamples);
                        }
                        catch
                        {
                                // On decoder error fill with silence and keep running
                                Array.Clear(_pcmWorkBuf, 0, FrameSamples);
                        }
                        for (int i = 0; i < FrameSamples; i++)
                                _decodeBuf[i] = _pcmWorkBuf[i] / 32768f;
                        _decodeBufPos = 0;
                }

                public int Read(float[] buffer, int offset, int count)
                {
                        // While PCM bytes are queued, Opus frames are not consumed and keep
                        // building up in the jitter buffer until its clamp clears them.
                        if (_pcmBypass.BufferedBytes > 0)
                                return _pcmProvider.Read(buffer, offset, count);

                        int written = 0;
                        while (written < count)
                        {
                                if (_decodeBufPos >= FrameSamples)
                                        FetchAndDecodeFrame();

                                int toWrite = Math.Min(count - written, FrameSamples - _decodeBufPos);
                                Array.Copy(_decodeBuf, _decodeBufPos, buffer, offset + written, toWrite);
                                _decodeBufPos += toWrite;
                                written += toWrite;
                        }
                        // The full count is always returned, so this input is never removed from
                        // the mixer for running dry.
                        return count;
                }

                public float UpdateAmplitude(float rms)
                {
                        _smoothedLevel = _smoothedLevel * 0.6f + rms * 0.4f;
                        return _smoothedLevel;
                }

                /// <summary>
                /// The method returns true on every third call and resets the counter; with one
                /// call per incoming frame, that is about every 60 ms.
                /// </summary>
                public bool ShouldFireAmplitude() => ++_ampTick >= 3 ? (_ampTick = 0) == 0 : false;

                private static float ComputeRms(short[] s, int n)
                {
                        double sum = 0;
                        for (int i = 0; i < n; i++) sum += (double)s[i] * s[i];
                        return (float)(Math.Sqrt(sum / n) / 32768.0);
                }
        }
}
