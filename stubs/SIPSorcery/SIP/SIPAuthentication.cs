// Part of the SIP and RTP library replacement (see README.md): HTTP digest authentication for SIP
// (RFC 3261 section 22, RFC 2617: MD5, qop=auth).
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPAuthorisationHeadersEnum
{
    WWWAuthenticate,
    Authorize,
    ProxyAuthenticate,
    ProxyAuthorization,
}

public enum DigestAlgorithmsEnum
{
    MD5,
    /// <summary>Any algorithm this replacement does not compute.</summary>
    Other,
}

public sealed class SIPDigest
{
    public string? Username { get; internal set; }
    public string? Realm { get; internal set; }
    public string? Nonce { get; internal set; }
    public string? URI { get; internal set; }
    public string? Response { get; internal set; }
    public string? Qop { get; internal set; }
    public string? Cnonce { get; internal set; }
    public int NonceCount { get; internal set; }
    internal string? Opaque { get; set; }
    public DigestAlgorithmsEnum DigestAlgorithm { get; internal set; } = DigestAlgorithmsEnum.MD5;

    /// <summary>
    /// Credentials that answer this challenge for one request: qop=auth with a cnonce and nc when
    /// the challenge offers it, the RFC 2069 form otherwise.
    /// </summary>
    internal SIPDigest Answer(string username, string password, SIPMethodsEnum method, string uri, int nonceCount, string cnonce)
    {
        var auth = Qop?.Split(',').Any(q => q.Trim() == "auth") == true;
        var ha1 = Md5($"{username}:{Realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        return new SIPDigest
        {
            Username = username,
            Realm = Realm,
            Nonce = Nonce,
            URI = uri,
            Opaque = Opaque,
            Qop = auth ? "auth" : null,
            Cnonce = auth ? cnonce : null,
            NonceCount = auth ? nonceCount : 0,
            Response = auth ? Md5($"{ha1}:{Nonce}:{nonceCount:x8}:{cnonce}:auth:{ha2}") : Md5($"{ha1}:{Nonce}:{ha2}"),
        };
    }

    private static string Md5(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

public sealed class SIPAuthenticationHeader
{
    internal SIPAuthenticationHeader(SIPAuthorisationHeadersEnum type, SIPDigest digest)
    {
        AuthorisationType = type;
        SIPDigest = digest;
    }

    public SIPAuthorisationHeadersEnum AuthorisationType { get; }
    public SIPDigest SIPDigest { get; }

    internal bool IsChallenge => AuthorisationType is SIPAuthorisationHeadersEnum.WWWAuthenticate or SIPAuthorisationHeadersEnum.ProxyAuthenticate;

    /// <summary>The Authorization (Proxy-Authorization for a proxy's challenge) that answers this challenge for one request.</summary>
    internal SIPAuthenticationHeader Answer(string username, string password, SIPMethodsEnum method, string uri, int nonceCount, string cnonce) =>
        new(AuthorisationType == SIPAuthorisationHeadersEnum.ProxyAuthenticate ? SIPAuthorisationHeadersEnum.ProxyAuthorization : SIPAuthorisationHeadersEnum.Authorize,
            SIPDigest.Answer(username, password, method, uri, nonceCount, cnonce));

    internal string HeaderName => AuthorisationType switch
    {
        SIPAuthorisationHeadersEnum.WWWAuthenticate => "WWW-Authenticate",
        SIPAuthorisationHeadersEnum.ProxyAuthenticate => "Proxy-Authenticate",
        SIPAuthorisationHeadersEnum.ProxyAuthorization => "Proxy-Authorization",
        _ => "Authorization",
    };

    /// <summary>Reads a header value such as: Digest realm="x", nonce="y", qop="auth".</summary>
    public static SIPAuthenticationHeader ParseSIPAuthenticationHeader(SIPAuthorisationHeadersEnum type, string value)
    {
        var text = value.Trim();
        if (!text.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Not a digest header: " + value);
        var digest = new SIPDigest();
        foreach (var part in SIPHeader.SplitOutsideQuotes(text[6..], ','))
        {
            var eq = part.IndexOf('=');
            if (eq < 0) continue;
            var val = part[(eq + 1)..].Trim().Trim('"');
            switch (part[..eq].Trim().ToLowerInvariant())
            {
                case "username": digest.Username = val; break;
                case "realm": digest.Realm = val; break;
                case "nonce": digest.Nonce = val; break;
                case "uri": digest.URI = val; break;
                case "response": digest.Response = val; break;
                case "qop": digest.Qop = val; break;
                case "cnonce": digest.Cnonce = val; break;
                case "opaque": digest.Opaque = val; break;
                case "nc": digest.NonceCount = int.TryParse(val, System.Globalization.NumberStyles.HexNumber, null, out var nc) ? nc : 0; break;
                case "algorithm":
                    // A name other than MD5 becomes Other, so SHA-256 has no member of its own
                    // here, and Answer and ToString still use MD5; SIPSorcery's
                    // DigestAlgorithmsEnum has a SHA256 member for it.
                    digest.DigestAlgorithm = val.Equals("MD5", StringComparison.OrdinalIgnoreCase) ? DigestAlgorithmsEnum.MD5 : DigestAlgorithmsEnum.Other;
                    break;
            }
        }
        return new SIPAuthenticationHeader(type, digest);
    }

    public override string ToString()
    {
        var d = SIPDigest;
        var parts = new List<string>();
        void Quoted(string name, string? val) { if (val is not null) parts.Add($"{name}=\"{val}\""); }
        Quoted("username", d.Username);
        Quoted("realm", d.Realm);
        Quoted("nonce", d.Nonce);
        Quoted("uri", d.URI);
        Quoted("response", d.Response);
        Quoted("opaque", d.Opaque);
        parts.Add("algorithm=MD5");
        if (IsChallenge)
        {
            Quoted("qop", d.Qop);
        }
        else if (d.Qop is not null)
        {
            Quoted("cnonce", d.Cnonce);
            parts.Add($"qop={d.Qop}");
            parts.Add($"nc={d.NonceCount:x8}");
        }
        return "Digest " + string.Join(", ", parts);
    }
}
