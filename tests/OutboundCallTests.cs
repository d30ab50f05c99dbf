/*
 * Tests outbound calls from an extension's agent through the line: the INVITE's addressing and
 * headers, DTMF heard as tones, hang-up and cancel while ringing. LinePeer plays the gateway and
 * records each call's decoded audio. Dtmf then detects the keys in that audio by their frequency
 * pair.
 */
using SIPSorcery.SIP;

namespace HikariDenwaPbx.Tests;

public class OutboundCallTests : SessionTests
{
    [Fact]
    public async Task ExtensionCallsThroughTheLineSendsDtmfAndHangsUp()
    {
        using var peer = new LinePeer();
        var (session, registered) = await StartAsync(peer.Config());
        Assert.True(registered);
        var agent = session.Extensions[0].Agent;
        var states = new List<bool>();
        agent.OnCallStateChanged += states.Add;
        agent.SetCallerNumber("0398765432");

        // The hyphens are dropped, so the dialled string becomes the user part of a request URI in
        // the configured SipDomain.
        Assert.True(await agent.PlaceCallAsync("03-1111-2222"));
        var invite = Assert.Single(peer.Invites);
        Assert.Equal("sip:0311112222@hikari.test", invite.URI.ToString());
        // The From user is the number given to SetCallerNumber, not ContractedPhoneNumber.
        Assert.Equal("0398765432", invite.Header.From!.FromURI.User);
        Assert.Contains("Session-Expires: 300;refresher=uac", invite.Header.UnknownHeaders);
        Assert.Contains(invite.Header.UnknownHeaders, h => h.StartsWith("P-Preferred-Identity: <sip:0398765432@hikari.test>"));
        Assert.Equal("line-user", invite.Header.AuthenticationHeaders.Single().SIPDigest.Username);
        var call = peer.Calls.Single();

        // 1, a key with no tone, then #: the line hears the two frequencies of each key.
        await agent.SendDtmfDigitsAsync("1x#");
        await Task.Delay(200);
        // The "x" produces no tone, and each key is counted once however many frames it spans, so
        // the audio yields "1#".
        Assert.Equal("1#", Dtmf.Keys(call.Sink.Frames));

        await HangUpReaches(call.Agent, agent.Hangup);
        // The state goes true when the call is answered and false when it ends.
        Assert.Equal([true, false], states);

        // The line hangs up while a string of keys is being sent: the send ends with the call.
        Assert.True(await agent.PlaceCallAsync("0311112222"));
        var sending = agent.SendDtmfDigitsAsync("123456789");
        await Task.Delay(300);
        peer.Calls.Last().Agent.Hangup();
        await sending.WaitAsync(TimeSpan.FromSeconds(5));
        // The second call adds its own true and false, giving four states.
        await Eventually(() => states.Count == 4);
    }

    [Fact]
    public async Task HangupWhileRingingCancels()
    {
        using var peer = new LinePeer { Answer = false };
        var (session, _) = await StartAsync(peer.Config());
        var agent = session.Extensions[1].Agent;
        var placing = agent.PlaceCallAsync("0311112222");
        await Eventually(() => !peer.Calls.IsEmpty);
        var cancelled = new TaskCompletionSource<SIPRequest>();
        peer.Calls.Single().Uas.CallCancelled += (_, cancel) => cancelled.TrySetResult(cancel);

        agent.Hangup();
        Assert.Equal(SIPMethodsEnum.CANCEL, (await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(5))).Method);
        Assert.False(await placing);

        // Each failed attempt frees its RTP port: more attempts than the range has ports still reach the line.
        peer.AcceptedCalls = 0;
        for (var i = 0; i < 5; i++) Assert.False(await agent.PlaceCallAsync("0311112222"));
        Assert.Equal(6, peer.Invites.Count);
    }
}

/// <summary>Finds DTMF keys in decoded 8 kHz audio by the power at the eight DTMF frequencies (Goertzel).</summary>
internal static class Dtmf
{
    private static readonly int[] Low = [697, 770, 852, 941];
    private static readonly int[] High = [1209, 1336, 1477, 1633];
    private const string Keys4x4 = "123A456B789C*0#D";

    /// <summary>
    /// A key needs the strongest low and strongest high frequency both above the threshold; its
    /// index is row*4+column in Keys4x4. For example, 697 Hz (row 0) with 1477 Hz (column 2) gives
    /// '3'. A key is added only when it differs from the previous frame's result. A silent frame
    /// resets last to null, so the same key pressed twice with a gap counts twice.
    /// </summary>
    public static string Keys(IEnumerable<short[]> frames)
    {
        var keys = "";
        char? last = null;
        foreach (var frame in frames)
        {
            char? key = null;
            var low = Low.Select(f => Power(frame, f)).ToArray();
            var high = High.Select(f => Power(frame, f)).ToArray();
            if (low.Max() > 1e10 && high.Max() > 1e10)
                key = Keys4x4[Array.IndexOf(low, low.Max()) * 4 + Array.IndexOf(high, high.Max())];
            if (key is { } k && key != last) keys += k;
            last = key;
        }
        return keys;
    }

    private static double Power(short[] samples, int frequency)
    {
        // This is the Goertzel recurrence at an 8000 Hz sample rate; the return value is the
        // squared magnitude at that frequency, taken from the last two states.
        var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / 8000);
        double s1 = 0, s2 = 0;
        foreach (var sample in samples) (s1, s2) = (sample + coefficient * s1 - s2, s1);
        return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
    }
}
