using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaPbx.Tests;

public class IncomingCallTests : SessionTests
{
    /// <summary>The line's peer calls the session's transport from the registrar's address.</summary>
    private static (SIPUserAgent Caller, Task<SIPResponse?> Result) CallIn(LinePeer peer, string number, params string[] headers)
    {
        var caller = new SIPUserAgent(peer.Transport, null);
        var descriptor = new SIPCallDescriptor($"sip:{number}@127.0.0.1:15070", null) { From = "<sip:0399990000@hikari.test>", CustomHeaders = [.. headers] };
        return (caller, Dial(caller, descriptor, Phone.NewMedia("127.0.0.1", new CaptureSink())));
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

        var (caller, result) = CallIn(peer, "0312345678", "Session-Expires: 1800;refresher=uac");
        Assert.Equal("0312345678", await offered.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(line.TryClaimIncomingCall("内線1"));
        Assert.False(line.TryClaimIncomingCall("内線2"));
        await line.AnswerClaimedCallAsync("内線1", AudioPan.Left);

        var ok = await result.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(200, ok!.StatusCode);
        Assert.Contains("Session-Expires: 1800;refresher=uac", ok.Header.UnknownHeaders);
        Assert.Equal("timer", ok.Header.Require);
        // The out-trace handler strips telephone-event from answers; Content-Length follows the edit.
        Assert.DoesNotContain("telephone-event", ok.Body);
        Assert.Equal(System.Text.Encoding.UTF8.GetByteCount(ok.Body!), ok.Header.ContentLength);

        await HangUpReaches(caller, () => line.HangupClaimedCall("内線1"));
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

        var first = CallIn(peer, "0312345678");
        var callId = await offered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var second = CallIn(peer, "0312345678");
        Assert.Equal(486, (await second.Result.WaitAsync(TimeSpan.FromSeconds(5)))!.StatusCode);

        first.Caller.Cancel();
        Assert.Equal(callId, await withdrawn.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(487, (await first.Result.WaitAsync(TimeSpan.FromSeconds(5)))!.StatusCode);

        // No extension takes this called number.
        line.SetExtensionAssignedNumber("内線1", "0311111111");
        var other = CallIn(peer, "0312345678");
        Assert.Equal(486, (await other.Result.WaitAsync(TimeSpan.FromSeconds(5)))!.StatusCode);
    }

    [Fact]
    public async Task AutoAnswerAfterTheRingAndHangupUnclaimed()
    {
        using var peer = new LinePeer();
        var (session, _) = await StartAsync(peer.Config());
        var line = session.LineManager!;
        line.AutoAnswerIncomingCalls = true;
        var states = new List<(string?, bool)>();
        line.OnCallStateChanged += (id, active) => states.Add((id, active));

        var (caller, result) = CallIn(peer, "0312345678");
        var ok = await result.WaitAsync(TimeSpan.FromSeconds(6));
        Assert.Contains("Session-Expires: 300;refresher=uas", ok!.Header.UnknownHeaders);
        await Eventually(() => states.Count == 1);

        await HangUpReaches(caller, line.HangupUnclaimedCall);
        Assert.Equal([(null, true), (null, false)], states);
    }

    [Fact]
    public async Task CapacityTesterCountsCallsUntilBusy()
    {
        using var peer = new LinePeer { AcceptedCalls = 2 };
        var (session, _) = await StartAsync(peer.Config());
        var client = session.RegistrationClient!;
        var results = new List<int?>();
        var tester = new ConcurrentCallCapacityTester();
        tester.OnResultUpdated += results.Add;

        await tester.RunAsync(client.Transport, SIPEndPoint.ParseSIPEndPoint("udp:127.0.0.1:15060"), client.LocalAddress, "hikari.test",
            "line-user", "line-password", "0312345678", "0311112222", TimeSpan.Zero, CancellationToken.None);
        Assert.Equal([null, 2], results);
        Assert.Equal(3, peer.Invites.Count);
    }
}
