// Part of the SIP and RTP library replacement (see README.md): SIP requests and responses, written
// and parsed in the RFC 3261 text form.
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP;

public sealed class SIPRequest
{
    internal SIPRequest(SIPMethodsEnum method, SIPURI uri, SIPHeader header)
    {
        Method = method;
        URI = uri;
        Header = header;
    }

    public SIPMethodsEnum Method { get; }
    public SIPURI URI { get; }
    public SIPHeader Header { get; }
    public string? Body { get; set; }
    /// <summary>Where a received request came from.</summary>
    public SIPEndPoint? RemoteSIPEndPoint { get; internal set; }

    /// <summary>A new request with a fresh Via branch (with rport) and Max-Forwards.</summary>
    internal static SIPRequest Create(SIPMethodsEnum method, SIPURI uri, SIPTransport transport, NameAddr from, NameAddr to, string callId, int cseq)
    {
        var local = transport.LocalSIPEndPoint;
        var header = new SIPHeader
        {
            From = new SIPFromHeader(from.CopyOf()),
            To = new SIPToHeader(to.CopyOf()),
            CallId = callId,
            CSeq = cseq,
            CSeqMethod = method,
            MaxForwards = 70,
        };
        header.Vias.Via.Add(new SIPViaHeader($"{local.Address}:{local.Port}", SIPMessage.NewBranch()));
        return new SIPRequest(method, uri, header);
    }

    public override string ToString() => SIPMessage.Write($"{Method} {URI} SIP/2.0", Header, Body);
}

public sealed class SIPResponse
{
    internal SIPResponse(SIPResponseStatusCodesEnum status, string? reason, SIPHeader header)
    {
        Status = status;
        ReasonPhrase = string.IsNullOrEmpty(reason) ? SIPReasons.For(status) : reason;
        Header = header;
    }

    public SIPResponseStatusCodesEnum Status { get; }
    public int StatusCode => (int)Status;
    internal string ReasonPhrase { get; }
    /// <summary>The digest challenge of a 401 or 407; null for any other response.</summary>
    internal SIPAuthenticationHeader? Challenge =>
        Status is SIPResponseStatusCodesEnum.Unauthorised or SIPResponseStatusCodesEnum.ProxyAuthenticationRequired
            ? Header.AuthenticationHeaders.FirstOrDefault(h => h.IsChallenge)
            : null;
    public SIPHeader Header { get; }
    public string? Body { get; set; }
    /// <summary>Where a response is sent: the address and port its request came from.</summary>
    internal SIPEndPoint? RemoteSIPEndPoint { get; set; }

    /// <summary>
    /// Copies Via, From, To, Call-ID and CSeq from the request; a final response gets a To tag when
    /// the request had none.
    /// </summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reason)
    {
        var header = new SIPHeader
        {
            From = request.Header.From is { } from ? new SIPFromHeader(from.Value.CopyOf()) : null,
            To = request.Header.To is { } to ? new SIPToHeader(to.Value.CopyOf()) : null,
            CallId = request.Header.CallId,
            CSeq = request.Header.CSeq,
            CSeqMethod = request.Header.CSeqMethod,
        };
        header.Vias.Via.AddRange(request.Header.Vias.Via.Select(v => v.CopyOf()));
        if ((int)status >= 200 && header.To is { ToTag: null } toHeader) toHeader.ToTag = SIPMessage.NewTag();
        return new SIPResponse(status, reason, header) { RemoteSIPEndPoint = request.RemoteSIPEndPoint };
    }

    public override string ToString() => SIPMessage.Write($"SIP/2.0 {StatusCode} {ReasonPhrase}", Header, Body);
}

internal static class SIPMessage
{
    public static string NewTag() => Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();

    public static string NewBranch() => "z9hG4bK" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public static string NewCallId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    /// <summary>Content-Length is always the body's UTF-8 byte count.</summary>
    public static string Write(string startLine, SIPHeader header, string? body)
    {
        var sb = new StringBuilder(startLine).Append("\r\n");
        header.Write(sb, Encoding.UTF8.GetByteCount(body ?? ""));
        return sb.Append("\r\n").Append(body).ToString();
    }

    /// <summary>A SIPRequest or SIPResponse; throws on anything that is not a SIP message.</summary>
    public static object Parse(byte[] data, int length)
    {
        var text = Encoding.UTF8.GetString(data, 0, length);
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var separator = 4;
        if (split < 0)
        {
            split = text.IndexOf("\n\n", StringComparison.Ordinal);
            separator = 2;
        }
        var head = split < 0 ? text : text[..split];
        var body = split < 0 ? "" : text[(split + separator)..];
        // Continuation lines (starting with white space) belong to the header line above them.
        var lines = new List<string>();
        foreach (var line in head.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.Length > 0 && char.IsWhiteSpace(line[0]) && lines.Count > 1) lines[^1] += " " + line.Trim();
            else if (line.Length > 0) lines.Add(line);
        }
        if (lines.Count == 0) throw new FormatException("Empty SIP message.");
        // -1 until a Content-Length line is read: without one the body runs to the datagram's end.
        var header = new SIPHeader { ContentLength = -1 };
        foreach (var line in lines.Skip(1)) header.Add(line);
        if (header.Vias.Via.Count == 0 || header.CallId is null || header.From is null || header.To is null)
            throw new FormatException("SIP message without Via, From, To or Call-ID.");
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        if (header.ContentLength < 0) header.ContentLength = bodyBytes.Length;
        else if (header.ContentLength < bodyBytes.Length) body = Encoding.UTF8.GetString(bodyBytes, 0, header.ContentLength);

        var start = lines[0].Split(' ', 3);
        if (start.Length < 3) throw new FormatException("Bad start line: " + lines[0]);
        if (start[0] == "SIP/2.0")
            return new SIPResponse((SIPResponseStatusCodesEnum)int.Parse(start[1]), start[2], header) { Body = NullIfEmpty(body) };
        if (start[2] != "SIP/2.0") throw new FormatException("Bad request line: " + lines[0]);
        return new SIPRequest(Enum.Parse<SIPMethodsEnum>(start[0]), SIPURI.ParseSIPURI(start[1]), header) { Body = NullIfEmpty(body) };
    }

    private static string? NullIfEmpty(string body) => body.Length == 0 ? null : body;
}
