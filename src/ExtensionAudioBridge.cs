/*
 * Connects the audio of two calls by pairing two bridges through Peer. RTP payloads or PCMU frames
 * received by one bridge are emitted as encoded samples by the other. Only PCMU at 8 kHz mono is
 * offered. DTMF tones can be synthesised into a bridge's outgoing stream; while a tone plays,
 * audio forwarded from the peer is dropped. A semaphore allows one tone at a time, and closing
 * cancels a token that stops forwarding and any running tone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaPbx;

public sealed class ExtensionAudioBridge : IAudioSource, IAudioSink
{
    // PCMU 8kHz モノラルのみを扱う。
    private static readonly AudioFormat Format = new(
        AudioCodecsEnum.PCMU,
        0,
        8000,
        1);
    private readonly CancellationTokenSource _closed = new();
    private readonly SemaphoreSlim _toneGate = new(1, 1);
    private volatile bool _injecting;

    /// <summary>
    /// Audio flows both ways only if both bridges have Peer set. With no peer, received audio is
    /// discarded.
    /// </summary>
    public ExtensionAudioBridge? Peer { get; set; }

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;
    public event SourceErrorDelegate? OnAudioSinkError;

    public List<AudioFormat> GetAudioSourceFormats() => [Format];
    public List<AudioFormat> GetAudioSinkFormats() => [Format];
    /// <summary>
    /// The format setters and the filter do nothing, since only the fixed format is supported.
    /// </summary>
    public void SetAudioSourceFormat(AudioFormat format) { }
    public void SetAudioSinkFormat(AudioFormat format) { }
    public void RestrictFormats(Func<AudioFormat, bool> filter) { }
    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum rate, uint duration, short[] samples) { }
    public bool IsAudioSourcePaused() => false;
    public bool HasEncodedAudioSubscribers() =>
        OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;

    public Task StartAudio() => Task.CompletedTask;

    public Task CloseAudio()
    {
        // Cancellation is permanent: afterwards the bridge neither forwards audio nor emits tones.
        _closed.Cancel();
        return Task.CompletedTask;
    }

    public Task PauseAudio() => Task.CompletedTask;
    public Task ResumeAudio() => Task.CompletedTask;
    public Task StartAudioSink() => Task.CompletedTask;
    public Task CloseAudioSink() => CloseAudio();
    public Task PauseAudioSink() => Task.CompletedTask;
    public Task ResumeAudioSink() => Task.CompletedTask;

    public void GotAudioRtp(
        System.Net.IPEndPoint endpoint,
        uint ssrc,
        uint sequence,
        uint timestamp,
        int payloadId,
        bool marker,
        byte[] payload)
    {
        if (_closed.IsCancellationRequested)
        {
            return;
        }
        Peer?.Forward(payload);
    }

    private void Forward(byte[] payload)
    {
        // These are the receiving bridge's own flags, so peer audio is muted while this bridge
        // injects a tone.
        if (_injecting || _closed.IsCancellationRequested)
        {
            return;
        }
        Emit(payload);
    }

    // SIPSorcery already parses inbound RTP. Re-emitting the decoded frame avoids
    // parsing and copying the same packet a second time.
    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        if (_closed.IsCancellationRequested || frame.AudioFormat.Codec != AudioCodecsEnum.PCMU)
        {
            return;
        }
        Peer?.Forward(frame.EncodedAudio);
    }

    private void Emit(byte[] payload)
    {
        // For PCMU one byte is one sample, so the byte count serves as RTP units. Bytes divided by
        // 8 give milliseconds, so 160 bytes give 20 ms.
        OnAudioSourceEncodedSample?.Invoke((uint)payload.Length, payload);
        OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(
            0, Format, (uint)payload.Length / 8U, payload));
    }

    // RFC2833のイベント番号(0..9, 10=*, 11=#, 12..15=A..D)に対応するトーンを合成して送出する。
    // 範囲外の番号は何もしない。
    public async Task InjectDtmfAsync(byte tone)
    {
        // Tone 11 selects '#'. A value of 16 or more is ignored.
        if (tone >= Events.Length)
        {
            return;
        }

        try
        {
            await _toneGate.WaitAsync(_closed.Token);
            try
            {
                _injecting = true;
                short[] samples = DtmfTonePlayer.GenerateToneSamples(
                    Events[tone], Format.ClockRate, TimeSpan.FromMilliseconds(120))!;
                var encoder = new AudioEncoder();
                // 160 samples is 20 ms at 8000 Hz. A 120 ms tone is 960 samples, exactly six
                // chunks, so the range slice never runs past the end.
                const int sampleCount = 160;
                for (int offset = 0; offset < samples.Length; offset += sampleCount)
                {
                    _closed.Token.ThrowIfCancellationRequested();
                    Emit(encoder.EncodeAudio(samples[offset..(offset + sampleCount)], Format));
                    await Task.Delay(20, _closed.Token);
                }
                // This keeps peer audio muted for 80 ms more, leaving a gap after the tone.
                await Task.Delay(80, _closed.Token);
            }
            finally
            {
                _injecting = false;
                _toneGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The index equals the event number, so 10 gives '*' and 15 gives 'D'.
    /// </summary>
    private const string Events = "0123456789*#ABCD";
}
