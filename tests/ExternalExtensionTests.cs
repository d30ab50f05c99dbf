using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaPbx.Tests;

/// <summary>LAN phones on 127.0.0.3 to 127.0.0.5 use the gateway on 127.0.0.2 (job 13).</summary>
public class ExternalExtensionTests : SessionTests
{
    /// <summary>
    /// Every phone sends here; the address and port match BindAddress and Port in the gateway
    /// options.
    /// </summary>
    private static readonly SIPEndPoint Gateway = SIPEndPoint.ParseSIPEndPoint("udp:127.0.0.2:15072");
    private readonly LinePeer _line = new();
    private readonly List<Phone> _phones = [];
    private PbxNetworkSession? _session;

    private async Task StartGatewayAsync()
    {
        var config = _line.Config();
        config.ExternalExtensions = new ExternalExtensionOptions
        {
            Enabled = true,
            BindAddress = "127.0.0.2",
            Port = 15072,
            IncomingExtension = "1002",
            Accounts = [.. new[] { "1001", "1002", "1003" }.Select(n => new ExternalExtensionAccount { Number = n, Password = "password-" + n })],
        };
        // StartAsync also reports whether the session registered with the line peer, and the
        // gateway tests need the line up.
        var (session, registered) = await StartAsync(config);
        Assert.True(registered);
        _session = session;
    }

    private Phone NewPhone(int index)
    {
        var phone = new Phone($"127.0.0.{index + 2}", 15080 + index, Gateway);
        _phones.Add(phone);
        return phone;
    }

    private static async Task<SIPResponse?> Register(Phone phone, string number, string password)
    {
        // Completes with either the success or the failure response, whichever event fires first.
        // The wait fails after five seconds.
        var result = new TaskCompletionSource<SIPResponse?>();
        // Registers to the gateway's host and port with 120, the expiry that
        // PhoneRegistersWithDigest expects back in the Contact header.
        var agent = new SIPRegistrationUserAgent(phone.Transport, null, SIPURI.ParseSIPURI($"sip:{number}@127.0.0.2"), number, password,
            null, "127.0.0.2:15072", null, 120, null, 1, 1, 1, true);
        agent.RegistrationSuccessful += (_, response) => result.TrySetResult(response);
        agent.RegistrationFailed += (_, response, _) => result.TrySetResult(response);
        agent.Start();
        return await result.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The password follows the password-&lt;number&gt; pattern of the accounts, so the caller
    /// authenticates as itself. The media defaults to the phone's own session.
    /// </summary>
    private static Task<SIPResponse?> Dial(Phone phone, string caller, string number, SIPSorcery.Media.VoIPMediaSession? media = null) =>
        Dial(phone.Agent, new SIPCallDescriptor($"sip:{number}@127.0.0.2", null) { Username = caller, Password = "password-" + caller }, media ?? phone.Media);

    [Fact]
    public async Task PhoneRegistersWithDigest()
    {
        await StartGatewayAsync();
        var ok = await Register(NewPhone(1), "1001", "password-1001");
        Assert.Equal(200, ok!.StatusCode);
        Assert.Equal(120, ok.Header.Contact.Single().Expires);
        // A wrong password ends with 401 rather than 200.
        Assert.Equal(401, (await Register(NewPhone(2), "1002", "wrong-password"))!.StatusCode);
    }

    [Fact]
    public async Task TwoPhonesAreBridgedWithAudioAndDtmf()
    {
        await StartGatewayAsync();
        var (a, b) = (NewPhone(1), NewPhone(2));
        await Register(a, "1001", "password-1001");
        await Register(b, "1002", "password-1002");
        // The call list that b fills as it answers; exactly one entry shows one INVITE reached it.
        var ringing = b.AnswerCalls();

        Assert.Equal(200, (await Dial(a, "1001", "1002"))!.StatusCode);
        Assert.Single(ringing);
        // Audio is proven by a frame at b holding a sample louder than 1000 in magnitude, which
        // silence cannot give.
        await Eventually(() => b.Sink.Frames.Any(f => f.Any(s => Math.Abs((int)s) > 1000)));
        await a.Agent.SendDtmf(5);
        await Eventually(() => b.Tones.Contains((byte)5));

        await HangUpReaches(a.Agent, b.Agent.Hangup);
    }

    [Fact]
    public async Task PhoneCallsOutThroughTheLine()
    {
        await StartGatewayAsync();
        var a = NewPhone(1);
        await Register(a, "1001", "password-1001");

        // A number not in the account list goes out through the line. The INVITE the line peer
        // sees carries the contracted number as caller and the line's own digest user, not the
        // extension's.
        Assert.Equal(200, (await Dial(a, "1001", "0311112222"))!.StatusCode);
        var invite = Assert.Single(_line.Invites);
        Assert.Equal("0312345678", invite.Header.From!.FromURI.User);
        Assert.Equal("line-user", invite.Header.AuthenticationHeaders.Single().SIPDigest.Username);

        await HangUpReaches(_line.Calls.Single().Agent, a.Agent.Hangup);
    }

    [Fact]
    public async Task LineCallReachesTheIncomingExtension()
    {
        await StartGatewayAsync();
        var b = NewPhone(2);
        await Register(b, "1002", "password-1002");
        var ringing = b.AnswerCalls();
        var offered = false;
        // Stays false when the line call is routed straight to the incoming extension without
        // raising OnIncomingCallOffered.
        _session!.LineManager!.OnIncomingCallOffered += (_, _, _) => offered = true;

        var caller = new SIPUserAgent(_line.Transport, null);
        // The line peer calls the session's line port 15070 for the contracted number, which
        // IncomingExtension 1002 takes.
        var descriptor = new SIPCallDescriptor("sip:0312345678@127.0.0.1:15070", null) { From = "<sip:0399990000@hikari.test>" };
        Assert.True(await caller.Call(descriptor, Phone.NewMedia("127.0.0.1", new CaptureSink()), 10));
        Assert.Single(ringing);
        Assert.False(offered);
        caller.Hangup();
    }

    [Fact]
    public async Task GatewayRefusesUnregisteredCallerUnregisteredTargetSecondCallAndNoCommonCodec()
    {
        await StartGatewayAsync();
        var (a, b, c) = (NewPhone(1), NewPhone(2), NewPhone(3));
        // c has not registered, so its call gets 403. Below, a registered caller dialling the
        // unregistered 1003 gets 480.
        Assert.Equal(403, (await Dial(c, "1003", "1001"))!.StatusCode);
        await Register(a, "1001", "password-1001");
        Assert.Equal(480, (await Dial(a, "1001", "1003"))!.StatusCode);

        await Register(b, "1002", "password-1002");
        await Register(c, "1003", "password-1003");
        b.AnswerCalls();
        Assert.Equal(200, (await Dial(a, "1001", "1002"))!.StatusCode);
        // b is already bridged with a, so a second call to it gets 486.
        Assert.Equal(486, (await Dial(c, "1003", "1002"))!.StatusCode);

        // The bridge relays PCMU only: a caller offering PCMA alone gets 488.
        a.Agent.Hangup();
        // Waiting until b's side has ended makes the next call to b a new call rather than a busy
        // one.
        await Eventually(() => !b.Agent.IsCallActive);
        // This media offers PCMA alone, so the 488 below comes from the codec check and not from
        // busy.
        var pcmaOnly = Phone.NewMedia("127.0.0.3", new CaptureSink(SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMA));
        Assert.Equal(488, (await Dial(a, "1001", "1002", pcmaOnly))!.StatusCode);
    }

    public override void Dispose()
    {
        // The session is disposed first, then the phones and the line peer that talked to it.
        base.Dispose();
        foreach (var phone in _phones) phone.Dispose();
        _line.Dispose();
    }
}
