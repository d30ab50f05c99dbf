/*
 * Provides the SIP peers and helpers that the session tests drive over loopback UDP. LinePeer
 * plays the gateway: it challenges REGISTER and INVITE with the program's digest checker, then
 * answers or refuses calls and records the decoded audio. Phone and SipListener are simpler
 * parties and a request recorder. SessionTests starts PbxNetworkSession instances, waits on events
 * with timeouts, and stops every started session on dispose.
 */
using System.Collections.Concurrent;
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaPbx.Tests;

/// <summary>Keeps the decoded audio that a media session receives.</summary>
internal sealed class CaptureSink(params AudioCodecsEnum[] only) : IAudioSink
{
    private readonly AudioEncoder _codec = new();
    public readonly ConcurrentQueue<short[]> Frames = new();

    /// <summary>
    /// With no codecs given, every format the encoder supports is offered; otherwise only the
    /// listed codecs.
    /// </summary>
    public List<AudioFormat> GetAudioSinkFormats() => _codec.SupportedFormats.Where(f => only.Length == 0 || only.Contains(f.Codec)).ToList();
    public void SetAudioSinkFormat(AudioFormat audioFormat) { }
    /// <summary>
    /// Each RTP frame is decoded to 16-bit PCM before it is queued, which is what Dtmf.Keys reads.
    /// </summary>
    public void GotEncodedMediaFrame(EncodedAudioFrame frame) => Frames.Enqueue(_codec.DecodeAudio(frame.EncodedAudio, frame.AudioFormat));
    public Task StartAudioSink() => Task.CompletedTask;
    public Task CloseAudioSink() => Task.CompletedTask;
}

/// <summary>A bare SIP transport on 127.0.0.1 that keeps the requests it receives.</summary>
internal static class SipListener
{
    public static SIPTransport Listen(int port, ConcurrentQueue<SIPRequest> received)
    {
        var transport = new SIPTransport();
        transport.AddSIPChannel(new SIPUDPChannel(IPAddress.Loopback, port));
        // Requests are only recorded; no response is ever sent.
        transport.SIPTransportRequestReceived += (_, _, request) =>
        {
            received.Enqueue(request);
            return Task.CompletedTask;
        };
        return transport;
    }
}

/// <summary>A test's SIP party on 127.0.0.x: an agent with a tone source and a capturing sink.</summary>
internal sealed class Phone : IDisposable
{
    public readonly SIPTransport Transport = new();
    public readonly SIPUserAgent Agent;
    public readonly CaptureSink Sink = new();
    public readonly VoIPMediaSession Media;
    public readonly ConcurrentQueue<byte> Tones = new();

    public Phone(string address, int port, SIPEndPoint? proxy = null)
    {
        Transport.AddSIPChannel(new SIPUDPChannel(IPAddress.Parse(address), port));
        Agent = new SIPUserAgent(Transport, proxy);
        // Tones received as RTP events are queued, separately from the audio the sink captures.
        Agent.OnDtmfTone += (tone, _) => Tones.Enqueue(tone);
        Media = NewMedia(address, Sink);
    }

    public static VoIPMediaSession NewMedia(string address, IAudioSink sink) => new(new VoIPMediaSessionConfig
    {
        MediaEndPoint = new MediaEndPoints { AudioSource = new AudioExtrasSource(new AudioEncoder(), new AudioSourceOptions()), AudioSink = sink },
        BindAddress = IPAddress.Parse(address),
    });

    /// <summary>Rings and answers each incoming call; the INVITEs are kept.</summary>
    public ConcurrentQueue<SIPRequest> AnswerCalls()
    {
        var invites = new ConcurrentQueue<SIPRequest>();
        // Each incoming call is recorded, rung with 180 and answered with this phone's single
        // Media session.
        Agent.OnIncomingCall += async (agent, invite) =>
        {
            invites.Enqueue(invite);
            var uas = agent.AcceptCall(invite);
            uas.Progress(SIPResponseStatusCodesEnum.Ringing);
            await agent.Answer(uas, Media, null);
        };
        return invites;
    }

    public void Dispose()
    {
        Agent.Close();
        Media.Close("test");
        Transport.Shutdown();
    }
}

/// <summary>
/// The home gateway's side of the line on 127.0.0.1: a registrar that challenges (with the
/// program's own digest checker) and a callee that challenges each INVITE, then answers
/// AcceptedCalls of them and refuses the rest with 486.
/// </summary>
internal sealed class LinePeer : IDisposable
{
    /// <summary>
    /// The port is fixed, so two LinePeer instances cannot be open at the same time.
    /// </summary>
    public const int Port = 15060;
    public readonly SIPTransport Transport = new();
    public readonly ExtensionDigestAuthenticator Auth = new();
    public readonly ExternalExtensionAccount Account = new() { Number = "line-user", Password = "line-password" };
    public readonly ConcurrentQueue<SIPRequest> Registers = new();
    public readonly ConcurrentQueue<SIPRequest> Invites = new();
    public readonly ConcurrentQueue<(SIPUserAgent Agent, SIPServerUserAgent Uas, CaptureSink Sink)> Calls = new();
    /// <summary>
    /// Each authenticated INVITE decrements this counter and is refused with 486 once it drops
    /// below zero. For example, with 1, the first INVITE decrements to 0 and is answered, and the
    /// second reaches -1 and is refused. The default leaves every call accepted.
    /// </summary>
    public int AcceptedCalls = int.MaxValue;
    public bool Answer = true;

    public LinePeer()
    {
        Transport.AddSIPChannel(new SIPUDPChannel(IPAddress.Loopback, Port));
        Transport.SIPTransportRequestReceived += OnRequest;
    }

    /// <summary>
    /// The credentials equal Account, so the session's digest answers pass Auth.Validate.
    /// </summary>
    public PbxConfig Config() => new()
    {
        SipRegistrarHost = "127.0.0.1",
        SipRegistrarPort = Port,
        SipUsername = Account.Number,
        SipPassword = Account.Password,
        SipDomain = "hikari.test",
        ContractedPhoneNumber = "0312345678",
        LocalSipPort = 15070,
    };

    private async Task OnRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        if (request.Method == SIPMethodsEnum.REGISTER)
        {
            // Challenged REGISTERs are recorded too, which is why a refused registration shows
            // two.
            Registers.Enqueue(request);
            if (!Auth.Validate(request, remote, Account))
            {
                var challenge = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Unauthorised, null);
                challenge.Header.AuthenticationHeaders = [SIPAuthenticationHeader.ParseSIPAuthenticationHeader(SIPAuthorisationHeadersEnum.WWWAuthenticate, Auth.CreateChallenge(remote))];
                await Transport.SendResponseAsync(challenge);
                return;
            }
            var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            // The 200 echoes the first Contact with the request's Expires, so an unregister with
            // Expires 0 is confirmed as 0.
            ok.Header.Contact = [request.Header.Contact[0].CopyOf()];
            ok.Header.Contact[0].Expires = request.Header.Expires;
            await Transport.SendResponseAsync(ok);
        }
        else if (request.Method == SIPMethodsEnum.INVITE && request.Header.To?.ToTag is null)
        {
            var agent = new SIPUserAgent(Transport, null);
            var uas = agent.AcceptCall(request);
            if (!Auth.Validate(request, remote, Account))
            {
                // A failed digest check sends a 401 and leaves the INVITE unrecorded, so Invites
                // counts only authenticated attempts.
                uas.Reject(SIPResponseStatusCodesEnum.Unauthorised, null, ["WWW-Authenticate: " + Auth.CreateChallenge(remote)]);
                return;
            }
            Invites.Enqueue(request);
            if (Interlocked.Decrement(ref AcceptedCalls) < 0)
            {
                uas.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                return;
            }
            uas.Progress(SIPResponseStatusCodesEnum.Ringing);
            var sink = new CaptureSink();
            Calls.Enqueue((agent, uas, sink));
            // With Answer false, the call stays ringing, so the caller can CANCEL it.
            if (Answer) await agent.Answer(uas, Phone.NewMedia("127.0.0.1", sink), null);
        }
    }

    public void Dispose() => Transport.Shutdown();
}

/// <summary>Starts sessions as the window does, and stops each one after its test.</summary>
public abstract class SessionTests : IDisposable
{
    private readonly List<PbxNetworkSession> _started = [];

    /// <summary>Starts the session and waits for the registration state.</summary>
    internal async Task<(PbxNetworkSession Session, bool Registered)> StartAsync(PbxConfig config, Action<SipExtensionClient>? subscribe = null)
    {
        var session = new PbxNetworkSession(config);
        var state = new TaskCompletionSource<bool>();
        // The handlers are attached when the session reports it has started, before the first
        // registration result can be missed; TrySetResult keeps only the first state.
        session.OnSessionStarted += () =>
        {
            session.RegistrationClient!.OnRegistrationStateChanged += registered => state.TrySetResult(registered);
            subscribe?.Invoke(session.RegistrationClient);
        };
        Assert.True(session.Start(IPAddress.Loopback));
        _started.Add(session);
        // No registration state within 15 seconds throws a TimeoutException and fails the test.
        return (session, await state.Task.WaitAsync(TimeSpan.FromSeconds(15)));
    }

    /// <summary>Places the call; the task ends with its 200, or with its failure response (null for none).</summary>
    internal static Task<SIPResponse?> Dial(SIPUserAgent agent, SIPCallDescriptor descriptor, VoIPMediaSession media)
    {
        var result = new TaskCompletionSource<SIPResponse?>();
        // Whichever event fires first decides the result; a failure without a response yields
        // null.
        agent.ClientCallAnswered += (_, response) => result.TrySetResult(response);
        agent.ClientCallFailed += (_, _, response) => result.TrySetResult(response);
        _ = agent.Call(descriptor, media, 10);
        return result.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Hangs up on one side and waits for the BYE to end the call on the other.</summary>
    internal static async Task HangUpReaches(SIPUserAgent other, Action hangup)
    {
        var hungup = new TaskCompletionSource();
        // The handler is attached before hanging up, so the BYE cannot end the call unseen.
        other.OnCallHungup += _ => hungup.TrySetResult();
        hangup();
        await hungup.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    internal static async Task Eventually(Func<bool> condition, int seconds = 10)
    {
        // The condition is polled every 50 ms. With the default 10 seconds, the assertion fails
        // once waited reaches 10000 ms, after 200 delays.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < seconds * 1000, "timed out");
            await Task.Delay(50);
        }
    }

    public virtual void Dispose()
    {
        // Sessions a test already stopped are stopped again here.
        foreach (var session in _started) session.Stop();
    }
}
