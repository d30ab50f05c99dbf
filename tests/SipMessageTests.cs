using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.SIP;

namespace HikariDenwaPbx.Tests;

public class SipMessageTests
{
    // Compact header forms, a raw header the program reads (x: is Session-Expires), and a body
    // longer than its Content-Length.
    private const string Invite =
        "INVITE sip:0312345678@127.0.0.1:15090 SIP/2.0\r\n" +
        "v: SIP/2.0/UDP 127.0.0.1:15091;branch=z9hG4bKrule1;rport\r\n" +
        "f: \"Caller\" <sip:0399990000@hikari.test>;tag=abc\r\n" +
        "t: <sip:0312345678@hikari.test>\r\n" +
        "i: call-1@test\r\n" +
        "CSeq: 1 INVITE\r\n" +
        "m: <sip:0399990000@127.0.0.1:15091>;expires=60\r\n" +
        "x: 300;refresher=uac\r\n" +
        "k: timer\r\n" +
        "c: application/sdp\r\n" +
        "l: 5\r\n\r\nv=0\r\nignored";

    internal static SIPTransport Listen(int port, ConcurrentQueue<SIPRequest> received, bool ring)
    {
        var transport = new SIPTransport();
        transport.AddSIPChannel(new SIPUDPChannel(IPAddress.Loopback, port));
        transport.SIPTransportRequestReceived += async (_, _, request) =>
        {
            received.Enqueue(request);
            if (ring) await transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ringing, null));
        };
        return transport;
    }

    [Fact]
    public async Task RequestIsReadWrittenBackAndARetransmissionRaisesNothing()
    {
        var received = new ConcurrentQueue<SIPRequest>();
        var echoed = new ConcurrentQueue<SIPRequest>();
        var transport = Listen(15090, received, ring: true);
        var second = Listen(15092, echoed, ring: false);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 15091));
        try
        {
            var bytes = Encoding.UTF8.GetBytes(Invite);
            await udp.SendAsync(bytes, new IPEndPoint(IPAddress.Loopback, 15090));
            var first = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            await udp.SendAsync(bytes, new IPEndPoint(IPAddress.Loopback, 15090));
            var again = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.StartsWith("SIP/2.0 180 Ringing", Encoding.UTF8.GetString(first.Buffer));
            Assert.Equal(first.Buffer, again.Buffer);

            var request = Assert.Single(received);
            Assert.Equal("0399990000", request.Header.From!.FromURI.User);
            Assert.Equal("sip:0312345678@hikari.test", request.Header.To!.ToURI.ToString());
            Assert.Equal("call-1@test", request.Header.CallId);
            Assert.Equal(60, request.Header.Contact.Single().Expires);
            Assert.Equal("timer", request.Header.Supported);
            Assert.Equal("application/sdp", request.Header.ContentType);
            Assert.Equal("v=0\r\n", request.Body);
            Assert.Equal(["x: 300;refresher=uac"], request.Header.UnknownHeaders);
            Assert.Equal("udp:127.0.0.1:15091", request.RemoteSIPEndPoint!.ToString());

            await udp.SendAsync(Encoding.UTF8.GetBytes(request.ToString()), new IPEndPoint(IPAddress.Loopback, 15092));
            await SessionTests.Eventually(() => !echoed.IsEmpty);
            Assert.Equal(request.ToString(), echoed.Single().ToString());
        }
        finally
        {
            transport.Shutdown();
            second.Shutdown();
        }
    }
}
