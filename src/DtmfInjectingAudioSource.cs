/*
 * Wraps a Windows audio endpoint as an audio source that passes its encoded microphone samples
 * through unchanged. It can temporarily replace them with locally generated DTMF tones. Tone
 * samples come from DtmfTonePlayer and are encoded with the format last set through
 * SetAudioSourceFormat. They are emitted in chunks paced in real time, while a volatile flag makes
 * the microphone handler drop its samples. Format negotiation, start, pause and close go straight
 * to the inner endpoint.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace HikariDenwaPbx;

public sealed class DtmfInjectingAudioSource : IAudioSource
{
    private readonly WindowsAudioEndPoint _inner;
    /// <summary>
    /// Only SetAudioSourceFormat sets this. Until then it holds default values, and the clock-rate
    /// checks fall back to 8000.
    /// </summary>
    private AudioFormat _format;

    // トーン送出中はマイク由来の音声を抑制し、擬似DTMFトーンのみをRTPへ流すための切り替え。
    private volatile bool _suppressMic;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;

    private readonly AudioEncoder _encoder = new();

    public DtmfInjectingAudioSource(WindowsAudioEndPoint inner)
    {
        _inner = inner;
        _inner.OnAudioSourceEncodedSample += OnInnerEncodedSample;
        // Only encoded samples and errors are relayed from the inner endpoint.
        _inner.OnAudioSourceError += err => OnAudioSourceError?.Invoke(err);
    }

    private void OnInnerEncodedSample(uint durationRtpUnits, byte[] sample)
    {
        // Microphone samples are dropped, not buffered, so audio captured during a tone is lost.
        if (_suppressMic)
        {
            return;
        }

        EmitEncoded(durationRtpUnits, sample);
    }

    public List<AudioFormat> GetAudioSourceFormats() => _inner.GetAudioSourceFormats();

    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
        _format = audioFormat;
        _inner.SetAudioSourceFormat(audioFormat);
    }

    public void RestrictFormats(Func<AudioFormat, bool> filter) => _inner.RestrictFormats(filter);

    public Task StartAudio() => _inner.StartAudio();

    public Task CloseAudio() => _inner.CloseAudio();

    public Task PauseAudio() => _inner.PauseAudio();

    public Task ResumeAudio() => _inner.ResumeAudio();

    public bool IsAudioSourcePaused() => _inner.IsAudioSourcePaused();

    public bool HasEncodedAudioSubscribers() =>
        OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;

    private void EmitEncoded(uint durationRtpUnits, byte[] sample)
    {
        OnAudioSourceEncodedSample?.Invoke(durationRtpUnits, sample);

        int clockRate = _format.RtpClockRate > 0 ? _format.RtpClockRate : 8000;
        // This converts RTP units to milliseconds with truncating integer division. For example,
        // 160 units at 8000 Hz give 20 ms.
        uint durationMs = durationRtpUnits * 1000u / (uint)clockRate;
        OnAudioSourceEncodedFrameReady?.Invoke(
            new EncodedAudioFrame(0, _format, durationMs, sample));
    }

    /// <summary>
    /// Raw samples pushed from outside are ignored.
    /// </summary>
    public void ExternalAudioSourceRawSample(
        AudioSamplingRatesEnum samplingRate,
        uint durationMilliseconds,
        short[] sample)
    {
    }

    // DTMFトーンを現在のコーデックでエンコードし、マイク音声の代わりにRTPへ直接送出する。
    public async Task InjectToneAsync(char digit, TimeSpan duration, int chunkMilliseconds)
    {
        int clockRate = _format.ClockRate > 0 ? _format.ClockRate : 8000;
        short[]? mono = DtmfTonePlayer.GenerateToneSamples(digit, clockRate, duration);
        if (mono is null)
        {
            return;
        }

        // For example, 8000 Hz with 20 ms chunks gives 160 samples per chunk.
        int samplesPerChunk = clockRate * chunkMilliseconds / 1000;
        _suppressMic = true;
        try
        {
            int offset = 0;
            while (offset < mono.Length)
            {
                // The last chunk may be shorter than samplesPerChunk.
                int count = Math.Min(samplesPerChunk, mono.Length - offset);
                var chunk = new short[count];
                Array.Copy(mono, offset, chunk, 0, count);

                byte[] encoded = _encoder.EncodeAudio(chunk, _format);
                // The duration comes from the sample count, since a compressed codec emits fewer
                // bytes than samples.
                int rtpClockRate = _format.RtpClockRate > 0 ? _format.RtpClockRate : clockRate;
                // Duration is scaled from the sample rate to the RTP clock. If ClockRate is 16000
                // and RtpClockRate is 8000, 320 samples become 160 units.
                EmitEncoded((uint)(count * rtpClockRate / clockRate), encoded);

                // Waiting one chunk length per chunk paces output near real time instead of
                // sending the whole tone at once.
                await Task.Delay(chunkMilliseconds);
                offset += samplesPerChunk;
            }
        }
        finally
        {
            // The flag is cleared in finally so the microphone resumes even if encoding throws.
            _suppressMic = false;
        }
    }
}
