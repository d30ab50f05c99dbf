// Part of the SIP and RTP library replacement (see README.md): the typed parts of SIP headers
// (RFC 3261 section 20): parameters, Via, From, To and Contact.
namespace SIPSorcery.SIP;

/// <summary>";name=value;flag" parameters in their written order.</summary>
public sealed class SIPParameters
{
    private readonly List<(string Name, string? Value)> _items = [];

    internal static SIPParameters Parse(string text)
    {
        var parameters = new SIPParameters();
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            parameters._items.Add(eq < 0 ? (part, null) : (part[..eq].Trim(), part[(eq + 1)..].Trim()));
        }
        return parameters;
    }

    internal string? Get(string name) =>
        _items.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    internal void Set(string name, string? value)
    {
        var index = _items.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) _items.Add((name, value));
        else _items[index] = (name, value);
    }

    public void Remove(string name) => _items.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    internal SIPParameters CopyOf() => Parse(ToString());

    public override string ToString() => string.Concat(_items.Select(p => ";" + p.Name + (p.Value is null ? "" : "=" + p.Value)));
}

/// <summary>"SIP/2.0/UDP host:port;branch=...".</summary>
public sealed class SIPViaHeader
{
    private readonly string _protocol;
    private readonly string _sentBy;

    internal SIPViaHeader(string sentBy, string branch)
    {
        // The transport is always UDP in this stub, whereas SIPSorcery's Via carries the protocol
        // of the end point it is built for, such as TCP or TLS.
        _protocol = "SIP/2.0/UDP";
        _sentBy = sentBy;
        ViaParameters = SIPParameters.Parse($"branch={branch};rport");
    }

    private SIPViaHeader(string protocol, string sentBy, SIPParameters parameters)
    {
        _protocol = protocol;
        _sentBy = sentBy;
        ViaParameters = parameters;
    }

    public SIPParameters ViaParameters { get; }

    internal string? Branch => ViaParameters.Get("branch");

    internal static SIPViaHeader Parse(string value)
    {
        var semi = value.IndexOf(';');
        var head = (semi < 0 ? value : value[..semi]).Trim();
        var space = head.LastIndexOf(' ');
        if (space < 0) throw new FormatException("Bad Via: " + value);
        return new SIPViaHeader(head[..space].Replace(" ", ""), head[(space + 1)..],
            SIPParameters.Parse(semi < 0 ? "" : value[semi..]));
    }

    internal SIPViaHeader CopyOf() => new(_protocol, _sentBy, ViaParameters.CopyOf());

    public override string ToString() => $"{_protocol} {_sentBy}{ViaParameters}";
}

public sealed class SIPViaSet
{
    internal List<SIPViaHeader> Via { get; } = [];

    /// <summary>
    /// With no Via this throws ArgumentOutOfRangeException, unlike SIPSorcery, whose TopViaHeader
    /// gives null for an empty set.
    /// </summary>
    public SIPViaHeader TopViaHeader => Via[0];
}

/// <summary>The name-addr form shared by From, To and Contact: ["name"] &lt;uri&gt;;params, or uri;params.</summary>
internal sealed class NameAddr(string? display, SIPURI uri, SIPParameters parameters)
{
    public string? Display { get; } = display;
    public SIPURI URI { get; } = uri;
    public SIPParameters Parameters { get; } = parameters;

    public static NameAddr Parse(string value)
    {
        var text = value.Trim();
        var open = text.IndexOf('<');
        if (open < 0)
        {
            // Without angle brackets every ';' after the URI starts a header parameter.
            var semi = text.IndexOf(';');
            return new NameAddr(null, SIPURI.ParseSIPURI(semi < 0 ? text : text[..semi]),
                SIPParameters.Parse(semi < 0 ? "" : text[semi..]));
        }
        var close = text.IndexOf('>', open);
        if (close < 0) throw new FormatException("Bad name-addr: " + value);
        var display = text[..open].Trim().Trim('"');
        return new NameAddr(display.Length == 0 ? null : display, SIPURI.ParseSIPURI(text[(open + 1)..close]),
            SIPParameters.Parse(text[(close + 1)..]));
    }

    public NameAddr CopyOf() => new(Display, URI, Parameters.CopyOf());

    public override string ToString() => (Display is null ? "" : $"\"{Display}\" ") + $"<{URI}>{Parameters}";
}

public sealed class SIPFromHeader
{
    internal SIPFromHeader(NameAddr value) => Value = value;

    internal NameAddr Value { get; }

    public SIPURI FromURI => Value.URI;

    public override string ToString() => Value.ToString();
}

public sealed class SIPToHeader
{
    internal SIPToHeader(NameAddr value) => Value = value;

    internal NameAddr Value { get; }

    public SIPURI ToURI => Value.URI;

    public string? ToTag
    {
        get => Value.Parameters.Get("tag");
        internal set => Value.Parameters.Set("tag", value);
    }

    public override string ToString() => Value.ToString();
}

public sealed class SIPContactHeader
{
    internal SIPContactHeader(NameAddr value) => Value = value;

    internal NameAddr Value { get; }

    internal SIPURI ContactURI => Value.URI;

    /// <summary>The contact's expires parameter; -1 when it has none.</summary>
    public long Expires
    {
        get => long.TryParse(Value.Parameters.Get("expires"), out var seconds) ? seconds : -1;
        set => Value.Parameters.Set("expires", value.ToString());
    }

    public SIPContactHeader CopyOf() => new(Value.CopyOf());

    public override string ToString() => Value.ToString();
}
