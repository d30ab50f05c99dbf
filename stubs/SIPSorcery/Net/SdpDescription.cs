// Part of the SIP and RTP library replacement (see README.md): the audio part of SDP
// (RFC 4566), as offer and answer use it (RFC 3264).
using System.Net;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

internal sealed class SdpDescription
{
    private SdpDescription(IPEndPoint audioEndPoint, List<(int PayloadType, string Name)> payloads, string direction)
    {
        AudioEndPoint = audioEndPoint;
        Payloads = payloads;
        Direction = direction;
    }

    /// <summary>Where the party wants its RTP.</summary>
    public IPEndPoint AudioEndPoint { get; }
    /// <summary>The audio payload types in the party's order of preference, with their encoding names.</summary>
    public List<(int PayloadType, string Name)> Payloads { get; }
    /// <summary>sendrecv, sendonly, recvonly or inactive: the audio stream's, else the session's (RFC 4566 6).</summary>
    public string Direction { get; }

    /// <summary>The first audio stream; null when there is none, or it is refused (port 0).</summary>
    public static SdpDescription? Parse(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return null;
        IPAddress? sessionAddress = null, mediaAddress = null;
        string? sessionDirection = null, mediaDirection = null;
        var port = 0;
        var payloadTypes = new List<int>();
        var names = new Dictionary<int, string>();
        bool inMedia = false, inAudio = false;
        foreach (var line in sdp.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                var parts = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                inAudio = parts[0] == "audio" && payloadTypes.Count == 0;
                inMedia = true;
                if (!inAudio) continue;
                port = int.Parse(parts[1]);
                payloadTypes = parts.Skip(3).Select(int.Parse).ToList();
            }
            else if (line.StartsWith("c=", StringComparison.Ordinal) && IPAddress.TryParse(line.Split(' ')[^1].Split('/')[0], out var address))
            {
                if (!inMedia) sessionAddress = address;
                else if (inAudio) mediaAddress = address;
            }
            else if (inAudio && line.StartsWith("a=rtpmap:", StringComparison.Ordinal) && line.IndexOf(' ') is > 9 and var space)
            {
                names[int.Parse(line[9..space])] = line[(space + 1)..].Split('/')[0];
            }
            else if (line is "a=sendrecv" or "a=sendonly" or "a=recvonly" or "a=inactive")
            {
                if (!inMedia) sessionDirection = line[2..];
                else if (inAudio) mediaDirection = line[2..];
            }
        }
        var connection = mediaAddress ?? sessionAddress;
        if (port == 0 || connection is null) return null;
        // Payload types 0 and 8 are static (RFC 3551), so they need no rtpmap line.
        return new SdpDescription(new IPEndPoint(connection, port), payloadTypes
            .Select(pt => (pt, names.TryGetValue(pt, out var name) ? name : pt switch { 0 => "PCMU", 8 => "PCMA", _ => "" }))
            .ToList(), mediaDirection ?? sessionDirection ?? "sendrecv");
    }

    public static string Write(IPAddress address, long sessionId, int version, int port, IEnumerable<AudioFormat> formats, int? telephoneEvent, string direction)
    {
        var list = formats.ToList();
        var sb = new StringBuilder()
            .Append("v=0\r\n")
            .Append($"o=- {sessionId} {version} IN IP4 {address}\r\n")
            .Append("s=-\r\n")
            .Append($"c=IN IP4 {address}\r\n")
            .Append("t=0 0\r\n")
            .Append($"m=audio {port} RTP/AVP {string.Join(' ', list.Select(f => f.FormatID))}{(telephoneEvent is { } te ? " " + te : "")}\r\n");
        foreach (var format in list) sb.Append($"a=rtpmap:{format.FormatID} {format.Codec}/{format.ClockRate}\r\n");
        if (telephoneEvent is { } pt) sb.Append($"a=rtpmap:{pt} telephone-event/8000\r\n").Append($"a=fmtp:{pt} 0-15\r\n");
        return sb.Append($"a={direction}\r\n").ToString();
    }
}
