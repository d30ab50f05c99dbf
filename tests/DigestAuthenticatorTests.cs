/*
 * Checks the extension digest authenticator's nonce rules over real UDP. A challenge is created
 * for the phone socket's end point, and REGISTER requests with hand-computed digest responses are
 * sent from loopback sockets to a listener. Each received request is then validated against one
 * account. The assertions must run in this order, because what each one expects depends on the
 * counts accepted before it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.SIP;

namespace HikariDenwaPbx.Tests;

public class DigestAuthenticatorTests
{
    /// <summary>
    /// Lowercase hex MD5 of the UTF-8 text, the form every part of a digest response takes.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    [Fact]
    public async Task NonceServesOnlyItsEndpointAndCountsOnlyGoForward()
    {
        var auth = new ExtensionDigestAuthenticator();
        var account = new ExternalExtensionAccount { Number = "1001", Password = "password-1001" };
        var received = new ConcurrentQueue<SIPRequest>();
        var transport = SipListener.Listen(15093, received);
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 15094));
        using var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 15095));
        // The nonce is cut out of the challenge's nonce="..." parameter. The challenge names port
        // 15094, the phone socket, so the same nonce sent from port 15095 must fail.
        var nonce = Regex.Match(auth.CreateChallenge(SIPEndPoint.ParseSIPEndPoint("udp:127.0.0.1:15094")), "nonce=\"(\\w+)\"").Groups[1].Value;

        async Task<SIPRequest> Register(UdpClient from, int nc, int cseq, string password = "password-1001")
        {
            // The qop=auth digest is MD5 of HA1 (user, realm, password), the nonce, the count as
            // eight hex digits, cnonce c1, auth and HA2 (method and URI). For example, nc 2 is
            // written as 00000002 both here and in the header.
            var response = Md5($"{Md5($"1001:{ExtensionDigestAuthenticator.Realm}:{password}")}:{nonce}:{nc:x8}:c1:auth:{Md5("REGISTER:sip:127.0.0.2")}");
            var text = $"REGISTER sip:127.0.0.2 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1;branch=z9hG4bK{cseq}\r\nFrom: <sip:1001@127.0.0.2>;tag=a\r\n" +
                $"To: <sip:1001@127.0.0.2>\r\nCall-ID: digest\r\nCSeq: {cseq} REGISTER\r\nAuthorization: Digest username=\"1001\", " +
                $"realm=\"{ExtensionDigestAuthenticator.Realm}\", nonce=\"{nonce}\", uri=\"sip:127.0.0.2\", response=\"{response}\", " +
                $"algorithm=MD5, cnonce=\"c1\", qop=auth, nc={nc:x8}\r\nContent-Length: 0\r\n\r\n";
            // The queue count taken before sending lets the wait notice this request. The last
            // queued request is then the one just sent, since nothing else sends to the listener.
            var count = received.Count;
            await from.SendAsync(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, 15093));
            await SessionTests.Eventually(() => received.Count > count);
            return received.Last();
        }

        bool Valid(SIPRequest request) => auth.Validate(request, request.RemoteSIPEndPoint!, account);
        try
        {
            var first = await Register(phone, 1, 1);
            Assert.True(Valid(first));
            Assert.True(Valid(first)); // the same request again (a retransmission)
            Assert.False(Valid(await Register(phone, 1, 2))); // the same count for another request
            Assert.True(Valid(await Register(phone, 2, 3)));
            Assert.False(Valid(await Register(phone, 1, 4))); // the count goes back
            Assert.False(Valid(await Register(other, 5, 5))); // another endpoint
            Assert.False(Valid(await Register(phone, 6, 6, "password-wrong")));
        }
        finally
        {
            // Shutdown frees port 15093 even when an assertion fails. The sockets are closed by
            // their using declarations.
            transport.Shutdown();
        }
    }
}
