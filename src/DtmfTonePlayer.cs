/*
 * Synthesises dual-tone DTMF signals and plays them locally through NAudio's WaveOutEvent. A
 * static generator turns a key into mono 16-bit samples at any sample rate, and other classes
 * reuse it for sending. PlayTone renders these at 8 kHz into stereo, routed to the left, right or
 * both channels by Pan. It queues them on a buffered provider that the output plays from
 * construction until disposal.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace HikariDenwaPbx;

public sealed class DtmfTonePlayer : IDisposable
{
    private const int SampleRate = 8000;

    /// <summary>
    /// Maps each key to its row and column frequencies in Hz. Lookups are uppercased, so 'a' maps
    /// like 'A'.
    /// </summary>
    private static readonly Dictionary<char, (double Low, double High)> Frequencies = new()
    {
        ['1'] = (697, 1209), ['2'] = (697, 1336), ['3'] = (697, 1477), ['A'] = (697, 1633),
        ['4'] = (770, 1209), ['5'] = (770, 1336), ['6'] = (770, 1477), ['B'] = (770, 1633),
        ['7'] = (852, 1209), ['8'] = (852, 1336), ['9'] = (852, 1477), ['C'] = (852, 1633),
        ['*'] = (941, 1209), ['0'] = (941, 1336), ['#'] = (941, 1477), ['D'] = (941, 1633)
    };

    private readonly WaveOutEvent _waveOut;
    private readonly BufferedWaveProvider _waveProvider;

    public AudioPan Pan { get; set; }

    public DtmfTonePlayer(AudioPan initialPan)
    {
        Pan = initialPan;
        _waveProvider = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, 2))
        {
            DiscardOnBufferOverflow = true
        };
        _waveOut = new WaveOutEvent();
        _waveOut.Init(_waveProvider);
        // Playback starts at once and keeps reading the provider, so tones added later play as
        // soon as they are queued.
        _waveOut.Play();
    }

    public void PlayTone(char digit, TimeSpan duration)
    {
        short[]? mono = GenerateToneSamples(digit, SampleRate, duration);
        if (mono is null)
        {
            return;
        }

        (double leftGain, double rightGain) = Pan switch
        {
            AudioPan.Left => (1.0, 0.0),
            AudioPan.Right => (0.0, 1.0),
            _ => (1.0, 1.0)
        };

        // Each frame takes four bytes: a 16-bit little-endian left sample, then the right.
        var buffer = new byte[mono.Length * 4];
        for (int i = 0; i < mono.Length; i++)
        {
            short l = (short)(mono[i] * leftGain);
            short r = (short)(mono[i] * rightGain);
            int offset = i * 4;
            buffer[offset] = (byte)(l & 0xFF);
            buffer[offset + 1] = (byte)((l >> 8) & 0xFF);
            buffer[offset + 2] = (byte)(r & 0xFF);
            buffer[offset + 3] = (byte)((r >> 8) & 0xFF);
        }

        _waveProvider.AddSamples(buffer, 0, buffer.Length);
    }

    public static short[]? GenerateToneSamples(char digit, int sampleRate, TimeSpan duration)
    {
        if (!Frequencies.TryGetValue(char.ToUpperInvariant(digit), out (double Low, double High) freq))
        {
            return null;
        }

        // The sample count is truncated. For example, 8000 Hz for 120 ms gives 960 samples.
        int sampleCount = (int)(sampleRate * duration.TotalSeconds);
        var samples = new short[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            double t = (double)i / sampleRate;
            // Each sine has amplitude at most 1, so their sum times 0.25 stays within half of full
            // scale and the cast to short cannot overflow.
            double value = 0.25 * (Math.Sin(2 * Math.PI * freq.Low * t) + Math.Sin(2 * Math.PI * freq.High * t));
            samples[i] = (short)(value * short.MaxValue);
        }

        return samples;
    }

    public void Dispose()
    {
        _waveOut.Stop();
        _waveOut.Dispose();
    }
}
