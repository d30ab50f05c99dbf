using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaPbx.Tests;

public class IncomingCallTests : SessionTests
{
    /// <summary>The line's peer calls the session's transport from the registrar's address.</summary>
    private static (SIPUserAgent Caller, Task<SIPResponse?> Result) CallIn(LinePeer peer, string number, params string[] headers)
    {
        var caller = new SIPUserAgent(peer.Transport, null);
        // Custom headers go into the INVITE as given, and the returned task completes with the
        // final response.
        var descriptor = new SIPCallDescriptor($"sip:{number}@127.0.0.1:15070", null) { From = "<sip:0399990000@hikari.test>", CustomHeaders = [.. headers] };
        return (caller, Dial(caller, descriptor, Phone.NewMedia("127.0.0.1", new CaptureSink())));
    }

    /// <summary>Starts the session with auto-answer; the list keeps the line manager's call states.</summary>
    private async Task<(PbxLineManager Line, List<(string?, bool)> States)> StartAutoAnswerAsync(LinePeer peer)
    {
        var (session, _) = await StartAsync(peer.Config());
        var line = session.LineManager!;
        // Set right after the start, before any call, so calls in these tests are answered without
        // a claim.
        line.AutoAnswerIncomingCalls = true;
        var states = new List<(string?, bool)>();
        line.OnCallStateChanged += (id, active) => states.Add((id, active));
        return (line, states);
    }

    [Fact]
    public async Task OfferedCallIsClaimedOnceAnsweredAndHungUp()
    {
        using var peer = new LinePeer();
        var (session, _) = await StartAsync(peer.Config());
        var line = session.LineManager!;
        var offered = new TaskCompletionSource<string>();
        var states = new List<(string?, bool)>();
        line.OnIncomingCallOffered += (_, _, called) => offered.TrySetResult(called);
        line.OnCallStateChanged += (id, active) => states.Add((id, active));

        // A Session-Expires with refresher=uac must come back unchanged in the 200, together with
        // Require: timer.
        var (caller, result) = CallIn(peer, "0312345678", "Session-Expires: 1800;refresher=uac");
        Assert.Equal("0312345678", await offered.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The first claim wins, and a second extension cannot take the same offered call.
        Assert.True(line.TryClaimIncomingCall("内線1"));
        Assert.False(line.TryClaimIncomingCall("内線2"));
        await line.AnswerClaimedCallAsync("内線1", AudioPan.Left);

        var ok = await result.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(200, ok!.StatusCode);
        Assert.Contains("Session-Expires: 1800;refresher=uac", ok.Header.UnknownHeaders);
        Assert.Equal("timer", ok.Header.Require);
        // The out-trace handler strips telephone-event from answers; Content-Length follows the edit.
        Assert.DoesNotContain("telephone-event", ok.Body);
        // Content-Length must equal the UTF-8 byte count of the edited body; otherwise the
        // receiver would cut or misread the SDP.
        Assert.Equal(System.Text.Encoding.UTF8.GetByteCount(ok.Body!), ok.Header.ContentLength);

        await HangUpReaches(caller, () => line.HangupClaimedCall("内線1"));
        // One pair for the answer and one for the hang-up, both under the claiming extension.
        Assert.Equal([("内線1", true), ("内線1", false)], states);
    }

    [Fact]
    public async Task CancelWithdrawsAndBusyCasesGet486()
    {
        using var peer = new LinePeer();
        var (session, _) = await StartAsync(peer.Config());
        var line = session.LineManager!;
        var offered = new TaskCompletionSource<string>();
        var withdrawn = new TaskCompletionSource<string>();
        line.OnIncomingCallOffered += (id, _, _) => offered.TrySetResult(id);
        line.OnIncomingCallWithdrawn += id => withdrawn.TrySetResult(id);

        // While the first call is still offered, a second call gets 486.
        var first = CallIn(peer, "0312345678");
        var callId = await offered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var second = CallIn(peer, "0312345678");
        Assert.Equal(486, (await second.Result.WaitAsync(TimeSpan.FromSeconds(5)))!.StatusCode);

        // CANCEL withdraws the offer under the same call id, and the cancelled INVITE ends with
        // 487.
        first.Caller.Cancel();
        Assert.Equal(callId, await withdrawn.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(487, (await first.Result.WaitAsync(TimeSpan.FromSeconds(5)))!.StatusCode);

        // No extension takes this called number.
        line.SetExtensionAssignedNumber("内線1", "0311111111");
        var other = CallIn(peer, "0312345678");
        // A call that no extension takes gets the same 486 as a busy one.
        Assert.Equal(486, (await other.Result.WaitAsync(TimeSpan.FromSeconds(5)))!.StatusCode);
    }

    [Fact]
    public async Task AutoAnswerAfterTheRingAndHangupUnclaimed()
    {
        using var peer = new LinePeer();
        var (line, states) = await StartAutoAnswerAsync(peer);

        var (caller, result) = CallIn(peer, "0312345678");
        // Six seconds leaves room for the ring before the auto-answer.
        var ok = await result.WaitAsync(TimeSpan.FromSeconds(6));
        // When the caller sends no Session-Expires, the answer sets 300 seconds with the session
        // itself (uas) as refresher.
        Assert.Contains("Session-Expires: 300;refresher=uas", ok!.Header.UnknownHeaders);
        await Eventually(() => states.Count == 1);

        await HangUpReaches(caller, line.HangupUnclaimedCall);
        Assert.Equal([(null, true), (null, false)], states);
    }

    /// <summary>A request in the caller's dialog, written by hand and sent from a socket of its own; the reply comes back as text.</summary>
    private static async Task<string> InDialog(SIPResponse ok, string method, int cseq, string? sdp)
    {
        // Port 0 takes any free port. Via and Contact name that port, so the reply comes back to
        // this socket.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
        // From, To and Call-ID are copied from the 200 so the session matches the request to the
        // call, and x is the compact Session-Expires header. Content-Length uses sdp.Length, which
        // equals the byte count because the SDP is ASCII.
        var request = $"{method} sip:0312345678@127.0.0.1:15070 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{port};branch=z9hG4bK{method}{cseq}\r\n" +
            $"From: {ok.Header.From}\r\nTo: {ok.Header.To}\r\nCall-ID: {ok.Header.CallId}\r\nCSeq: {cseq} {method}\r\nContact: <sip:127.0.0.1:{port}>\r\nx: 90;refresher=uac\r\n" +
            (sdp is null ? "Content-Length: 0\r\n\r\n" : $"Content-Type: application/sdp\r\nContent-Length: {sdp.Length}\r\n\r\n{sdp}");
        await socket.SendAsync(Encoding.UTF8.GetBytes(request), new IPEndPoint(IPAddress.Loopback, 15070));
        // Returns the reply as text for string assertions, failing after five seconds.
        return Encoding.UTF8.GetString((await socket.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer);
    }

    [Fact]
    public async Task ReInviteAndUpdateInTheCallGet200AndTheCallStaysUp()
    {
        using var peer = new LinePeer();
        var (line, states) = await StartAutoAnswerAsync(peer);
        var (caller, result) = CallIn(peer, "0312345678");
        var ok = (await result.WaitAsync(TimeSpan.FromSeconds(6)))!;

        // Hold: the answer mirrors sendonly, and the offered Session-Expires is echoed.
        const string hold = "v=0\r\no=- 7 2 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40000 RTP/AVP 0\r\na=sendonly\r\n";
        // CSeq continues from 2 after the caller's INVITE at 1, and each request's branch is built
        // from its method and CSeq.
        var held = await InDialog(ok, "INVITE", 2, hold);
        Assert.StartsWith("SIP/2.0 200", held);
        Assert.Contains("a=recvonly", held);
        Assert.Contains("x: 90;refresher=uac", held);
        Assert.Contains("Require: timer", held);
        // With payload type 0 replaced by 18, no offered codec is accepted, so the offer gets 488
        // and the call continues.
        Assert.StartsWith("SIP/2.0 488", await InDialog(ok, "INVITE", 3, hold.Replace("RTP/AVP 0", "RTP/AVP 18")));
        // A re-INVITE without SDP is answered with an offer of the session's own audio.
        Assert.Contains("m=audio", await InDialog(ok, "INVITE", 4, null));
        // An UPDATE without SDP gets a 200 with an empty body.
        Assert.EndsWith("Content-Length: 0\r\n\r\n", await InDialog(ok, "UPDATE", 5, null));

        // None of the in-dialog requests above ended the call.
        Assert.True(caller.IsCallActive);
        await HangUpReaches(caller, line.HangupUnclaimedCall);
        Assert.Equal([(null, true), (null, false)], states);
    }

    [Fact]
    public async Task AsTheRefresherTheLineManagerReInvitesAndA481EndsTheCall()
    {
        using var peer = new LinePeer();
        var (line, states) = await StartAutoAnswerAsync(peer);
        // The call comes from a party of its own, so the program's in-dialog requests to the
        // registrar's address reach this handler: the first refresh gets 200, the second 481.
        var inDialog = new ConcurrentQueue<SIPRequest>();
        // Only requests with a To tag, which are in-dialog, are recorded. The first re-INVITE gets
        // 200 and any later one gets 481.
        peer.Transport.SIPTransportRequestReceived += (_, _, request) =>
        {
            if (request.Header.To?.ToTag is null) return Task.CompletedTask;
            inDialog.Enqueue(request);
            if (request.Method != SIPMethodsEnum.INVITE) return Task.CompletedTask;
            var first = inDialog.Count(r => r.Method == SIPMethodsEnum.INVITE) == 1;
            return peer.Transport.SendResponseAsync(SIPResponse.GetResponse(request, first ? SIPResponseStatusCodesEnum.Ok : (SIPResponseStatusCodesEnum)481, null));
        };
        using var phone = new Phone("127.0.0.1", 15091);
        // A two-second interval with the session as refresher keeps both refreshes inside the
        // eight-second wait below.
        var ok = await Dial(phone.Agent, new SIPCallDescriptor("sip:0312345678@127.0.0.1:15070", null)
            { From = "<sip:0399990000@hikari.test>", CustomHeaders = ["Session-Expires: 2;refresher=uas"] }, phone.Media);
        Assert.Contains("Session-Expires: 2;refresher=uas", ok!.Header.UnknownHeaders);

        // Waits for five in-dialog requests and both state changes: two re-INVITEs with their
        // ACKs, then the BYE.
        await Eventually(() => inDialog.Count == 5 && states.Count == 2, 8);
        var requests = inDialog.ToArray();
        // The 481 is acknowledged in its transaction, then BYE ends the call.
        Assert.Equal([SIPMethodsEnum.INVITE, SIPMethodsEnum.ACK, SIPMethodsEnum.INVITE, SIPMethodsEnum.ACK, SIPMethodsEnum.BYE], requests.Select(r => r.Method));
        // The refresh re-INVITE resends the SDP of the answer. It names itself refresher=uac,
        // because the session now sends the request.
        Assert.Equal(ok.Body, requests[0].Body);
        Assert.Contains("Session-Expires: 2;refresher=uac", requests[0].Header.UnknownHeaders);
        Assert.Equal([(null, true), (null, false)], states);
    }

    [Fact]
    public async Task CapacityTesterCountsCallsUntilBusy()
    {
        // The peer accepts two calls and refuses the next, so the tester sends three INVITEs in
        // all.
        using var peer = new LinePeer { AcceptedCalls = 2 };
        var (session, _) = await StartAsync(peer.Config());
        var client = session.RegistrationClient!;
        var results = new List<int?>();
        var tester = new ConcurrentCallCapacityTester();
        tester.OnResultUpdated += results.Add;

        // Sends through the registration client's transport to the line peer's port 15060 with the
        // line's credentials and numbers.
        await tester.RunAsync(client.Transport, SIPEndPoint.ParseSIPEndPoint("udp:127.0.0.1:15060"), client.LocalAddress, "hikari.test",
            "line-user", "line-password", "0312345678", "0311112222", TimeSpan.Zero, CancellationToken.None);
        // The first update is null; the last one is 2, the calls that connected before the
        // refusal.
        Assert.Equal([null, 2], results);
        Assert.Equal(3, peer.Invites.Count);
    }
}
