// Part of the SIP and RTP library replacement (see README.md): G.711 mu-law and A-law (ITU-T G.711).
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class AudioEncoder
{
    private const int Bias = 0x84;
    private const int Clip = 32635;

    public AudioEncoder()
    {
    }

    /// <param name="includeLinear">Accepted for the program's call; this replacement has G.711 only.</param>
    /// <param name="includeWideband">Accepted for the program's call; this replacement has G.711 only.</param>
    public AudioEncoder(bool includeLinear, bool includeWideband) : this()
    {
    }

    public List<AudioFormat> SupportedFormats { get; } =
    [
        new(AudioCodecsEnum.PCMU, 0, 8000, 1),
        new(AudioCodecsEnum.PCMA, 8, 8000, 1),
    ];

    /// <summary>
    /// Any codec other than PCMA is encoded as mu-law in this stub, whereas SIPSorcery's
    /// AudioEncoder throws for a codec it cannot encode.
    /// </summary>
    public byte[] EncodeAudio(short[] pcm, AudioFormat format) =>
        format.Codec == AudioCodecsEnum.PCMA ? pcm.Select(LinearToALaw).ToArray() : pcm.Select(LinearToMuLaw).ToArray();

    /// <summary>
    /// Likewise, any codec other than PCMA is decoded as mu-law here, whereas SIPSorcery throws for
    /// an unsupported codec.
    /// </summary>
    public short[] DecodeAudio(byte[] encoded, AudioFormat format) =>
        format.Codec == AudioCodecsEnum.PCMA ? encoded.Select(ALawToLinear).ToArray() : encoded.Select(MuLawToLinear).ToArray();

    private static byte LinearToMuLaw(short value)
    {
        int sample = value;
        int sign = sample < 0 ? 0x80 : 0;
        sample = Math.Min(Math.Abs(sample), Clip) + Bias;
        int exponent = Math.Clamp((int)Math.Log2(sample) - 7, 0, 7);
        int mantissa = (sample >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short MuLawToLinear(byte value)
    {
        int u = ~value & 0xFF;
        int exponent = (u >> 4) & 0x07;
        int sample = ((((u & 0x0F) << 3) + Bias) << exponent) - Bias;
        return (short)((u & 0x80) != 0 ? -sample : sample);
    }

    private static byte LinearToALaw(short value)
    {
        int sample = value;
        // The sign bit is set for positive samples in A-law.
        int sign = sample >= 0 ? 0x80 : 0;
        sample = Math.Min(Math.Abs(sample), Clip);
        int code;
        if (sample >= 256)
        {
            int exponent = Math.Clamp((int)Math.Log2(sample) - 7, 1, 7);
            code = (exponent << 4) | ((sample >> (exponent + 3)) & 0x0F);
        }
        else
        {
            code = sample >> 4;
        }
        return (byte)((code | sign) ^ 0x55);
    }

    private static short ALawToLinear(byte value)
    {
        int a = value ^ 0x55;
        int exponent = (a >> 4) & 0x07;
        int mantissa = a & 0x0F;
        int sample = exponent == 0 ? (mantissa << 4) + 8 : ((mantissa << 4) + 0x108) << (exponent - 1);
        return (short)((a & 0x80) != 0 ? sample : -sample);
    }
}
