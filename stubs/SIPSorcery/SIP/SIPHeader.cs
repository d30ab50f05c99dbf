// Part of the SIP and RTP library replacement (see README.md): the header block of a SIP message.
using System.Text;

namespace SIPSorcery.SIP;

/// <summary>
/// The headers that SIP processing needs are typed members; every other header is kept as its raw
/// "Name: value" line in UnknownHeaders and written back unchanged.
/// </summary>
public sealed class SIPHeader
{
    public SIPViaSet Vias { get; internal set; } = new();
    public SIPFromHeader? From { get; internal set; }
    public SIPToHeader? To { get; internal set; }
    public string? CallId { get; internal set; }
    internal int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; internal set; }
    internal int MaxForwards { get; set; } = -1;
    public List<SIPContactHeader> Contact { get; set; } = [];
    /// <summary>-1 when the header is absent.</summary>
    public long Expires { get; set; } = -1;
    public string? ContentType { get; set; }
    public int ContentLength { get; set; }
    public string? Allow { get; set; }
    public string? Supported { get; set; }
    public string? Require { get; set; }
    public List<SIPAuthenticationHeader> AuthenticationHeaders { get; set; } = [];
    public List<string> UnknownHeaders { get; } = [];

    /// <summary>Reads one "Name: value" line into its typed member, or keeps it raw.</summary>
    internal void Add(string line)
    {
        var colon = line.IndexOf(':');
        if (colon <= 0) throw new FormatException("Bad header line: " + line);
        var value = line[(colon + 1)..].Trim();
        switch (line[..colon].Trim().ToLowerInvariant())
        {
            case "via" or "v":
                Vias.Via.AddRange(SplitOutsideQuotes(value, ',').Select(SIPViaHeader.Parse));
                break;
            case "from" or "f": From = new SIPFromHeader(NameAddr.Parse(value)); break;
            case "to" or "t": To = new SIPToHeader(NameAddr.Parse(value)); break;
            case "call-id" or "i": CallId = value; break;
            case "cseq":
                var cseq = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CSeq = int.Parse(cseq[0]);
                CSeqMethod = Enum.Parse<SIPMethodsEnum>(cseq[1]);
                break;
            case "contact" or "m":
                Contact.AddRange(SplitOutsideQuotes(value, ',').Select(c => new SIPContactHeader(NameAddr.Parse(c))));
                break;
            case "expires": Expires = long.Parse(value); break;
            case "max-forwards": MaxForwards = int.Parse(value); break;
            case "content-type" or "c": ContentType = value; break;
            case "content-length" or "l": ContentLength = int.Parse(value); break;
            case "allow": Allow = Join(Allow, value); break;
            case "supported" or "k": Supported = Join(Supported, value); break;
            case "require": Require = Join(Require, value); break;
            case "www-authenticate": AddAuth(SIPAuthorisationHeadersEnum.WWWAuthenticate, value); break;
            case "authorization": AddAuth(SIPAuthorisationHeadersEnum.Authorize, value); break;
            case "proxy-authenticate": AddAuth(SIPAuthorisationHeadersEnum.ProxyAuthenticate, value); break;
            case "proxy-authorization": AddAuth(SIPAuthorisationHeadersEnum.ProxyAuthorization, value); break;
            // Headers without a case here, such as Route, Record-Route, User-Agent and Server, are
            // kept only as raw lines; SIPSorcery's SIPHeader reads these into typed members.
            default: UnknownHeaders.Add(line); break;
        }
    }

    private void AddAuth(SIPAuthorisationHeadersEnum type, string value) =>
        AuthenticationHeaders.Add(SIPAuthenticationHeader.ParseSIPAuthenticationHeader(type, value));

    private static string Join(string? existing, string value) => existing is null ? value : existing + ", " + value;

    internal static IEnumerable<string> SplitOutsideQuotes(string text, char separator)
    {
        var start = 0;
        var quoted = false;
        var angle = false;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length)
            {
                var c = text[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '<') angle = true;
                else if (!quoted && c == '>') angle = false;
                if (c != separator || quoted || angle) continue;
            }
            var part = text[start..i].Trim();
            if (part.Length > 0) yield return part;
            start = i + 1;
        }
    }

    /// <summary>Writes the header lines; Content-Length is the given body length.</summary>
    internal void Write(StringBuilder sb, int contentLength)
    {
        foreach (var via in Vias.Via) sb.Append("Via: ").Append(via).Append("\r\n");
        if (MaxForwards >= 0) sb.Append("Max-Forwards: ").Append(MaxForwards).Append("\r\n");
        if (From is not null) sb.Append("From: ").Append(From).Append("\r\n");
        if (To is not null) sb.Append("To: ").Append(To).Append("\r\n");
        if (CallId is not null) sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
        sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(CSeqMethod).Append("\r\n");
        foreach (var contact in Contact) sb.Append("Contact: ").Append(contact).Append("\r\n");
        if (Expires >= 0) sb.Append("Expires: ").Append(Expires).Append("\r\n");
        foreach (var auth in AuthenticationHeaders) sb.Append(auth.HeaderName).Append(": ").Append(auth).Append("\r\n");
        if (!string.IsNullOrEmpty(Allow)) sb.Append("Allow: ").Append(Allow).Append("\r\n");
        if (!string.IsNullOrEmpty(Supported)) sb.Append("Supported: ").Append(Supported).Append("\r\n");
        if (!string.IsNullOrEmpty(Require)) sb.Append("Require: ").Append(Require).Append("\r\n");
        if (!string.IsNullOrEmpty(ContentType)) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
        foreach (var line in UnknownHeaders) sb.Append(line).Append("\r\n");
        sb.Append("Content-Length: ").Append(contentLength).Append("\r\n");
    }
}
