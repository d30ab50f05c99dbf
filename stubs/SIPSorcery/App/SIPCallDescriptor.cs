// Part of the SIP and RTP library replacement (see README.md): what an outgoing call needs.
namespace SIPSorcery.SIP.App;

public sealed class SIPCallDescriptor
{
    /// <param name="uri">The request URI of the INVITE.</param>
    /// <param name="content">Accepted for the program's call; the INVITE's body is always the media session's offer.</param>
    public SIPCallDescriptor(string uri, string? content) => Uri = uri;

    internal string Uri { get; }
    /// <summary>The user of the From built when From is not given, and the digest user when AuthUsername is not.</summary>
    public string? Username { get; set; }
    public string? AuthUsername { get; set; }
    public string? Password { get; set; }
    /// <summary>The From header, with or without angle brackets.</summary>
    public string? From { get; set; }
    /// <summary>"Name: value" lines added to the INVITE as given.</summary>
    public List<string> CustomHeaders { get; set; } = [];
}

/// <summary>An established call: the identities, the remote target and where its requests go.</summary>
public sealed class SIPDialogue
{
    private int _cseq;

    internal SIPDialogue(string callId, NameAddr local, NameAddr remote, SIPURI remoteTarget, SIPEndPoint destination, int cseq)
    {
        CallId = callId;
        Local = local;
        Remote = remote;
        RemoteTarget = remoteTarget;
        Destination = destination;
        _cseq = cseq;
    }

    internal string CallId { get; }
    internal NameAddr Local { get; }
    internal NameAddr Remote { get; }
    internal SIPURI RemoteTarget { get; }
    internal SIPEndPoint Destination { get; }

    /// <summary>A request in this dialog; each one after the first takes the next CSeq.</summary>
    internal SIPRequest CreateRequest(SIPMethodsEnum method, SIPTransport transport, bool nextCSeq = true) =>
        SIPRequest.Create(method, RemoteTarget, transport, Local, Remote, CallId, nextCSeq ? Interlocked.Increment(ref _cseq) : _cseq);
}
