/*
 * Tests that a line session registers with the home gateway using digest credentials and
 * unregisters on stop. They also check that a wrong password ends the registration as false. Each
 * test runs against a fresh LinePeer, and its sessions are started through
 * SessionTests.StartAsync.
 */
using SIPSorcery.SIP;

namespace HikariDenwaPbx.Tests;

public class LineRegistrationTests : SessionTests
{
    [Fact]
    public async Task StartRegistersWithDigestAndStopUnregisters()
    {
        using var peer = new LinePeer();
        var config = peer.Config();
        var info = new TaskCompletionSource<RegisteredLineInfo>();
        // The info handler is attached inside OnSessionStarted, so the first registered-line
        // update completes the task.
        var (session, registered) = await StartAsync(config, client => client.OnRegisteredInfoUpdated += i => info.TrySetResult(i));
        Assert.True(registered);
        var line = await info.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("0312345678", line.ContractedNumber);
        Assert.Equal(3600, line.ExpiresSeconds);
        Assert.Contains("sip:0312345678@127.0.0.1:15070", line.ContactBindings);
        var register = peer.Registers.Last();
        Assert.Equal("sip:0312345678@hikari.test", register.Header.To!.ToURI.ToString());
        // The text of the whole request, not only its Via, must carry no rport.
        Assert.DoesNotContain("rport", register.ToString());
        Assert.Contains(register.Header.AuthenticationHeaders, h => h.SIPDigest.Username == "line-user");

        // 停止: REGISTER with Expires 0, and the same ports serve a second start.
        session.Stop();
        await Eventually(() => peer.Registers.Any(r => r.Header.Expires == 0));
        // The second start binds LocalSipPort 15070 again, so it can succeed only if Stop released
        // the first session's ports.
        var (_, again) = await StartAsync(config);
        Assert.True(again);
    }

    [Fact]
    public async Task WrongPasswordGivesStateFalse()
    {
        using var peer = new LinePeer();
        var config = peer.Config();
        config.SipPassword = "wrong";
        var (_, registered) = await StartAsync(config);
        Assert.False(registered);
        // The first REGISTER is challenged, and the second, with the wrong digest, is refused
        // again; exactly two arrive, so the client makes no further attempt.
        Assert.Equal(2, peer.Registers.Count);
    }
}
