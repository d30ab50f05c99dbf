/*
 * Plays a DHCP server on loopback port 67 against the provisioning client. It answers DISCOVER
 * with OFFER, then answers REQUEST with ACK, NAK or another type whose options include option 125.
 * The test then checks what the client extracts from that option. The byte helpers build option
 * 125 from sub-options and read options back out of received packets.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace HikariDenwaPbx.Tests;

public class HgwProvisioningTests
{
    /// <summary>
    /// The yiaddr of every reply, which the client must echo as option 50 in its REQUEST.
    /// </summary>
    private static readonly byte[] Offered = [192, 168, 1, 10];

    /// <summary>
    /// Code, a one-byte length, then the value.
    /// </summary>
    private static byte[] Sub(byte code, byte[] value) => [code, (byte)value.Length, .. value];

    /// <summary>
    /// Encodes a dotted name as length-prefixed labels closed by a zero byte; for example, a.bc
    /// gives 1 a 2 b c 0.
    /// </summary>
    private static byte[] Labels(string name) =>
        [.. name.Split('.').SelectMany(l => (byte[])[(byte)l.Length, .. Encoding.ASCII.GetBytes(l)]), 0];

    private static readonly byte[] Option125 = BuildOption125();

    private static byte[] BuildOption125()
    {
        // Per the assertions, 202 holds the contracted number, the two 203s hold the additional
        // numbers in order, and 204 and 210 hold the label-encoded domain and management URL.
        byte[] subs = [.. Sub(202, Encoding.ASCII.GetBytes("0312345678")), .. Sub(203, Encoding.ASCII.GetBytes("0312345679")),
            .. Sub(203, Encoding.ASCII.GetBytes("0312345680")), .. Sub(204, Labels("ntt.east")), .. Sub(210, Labels("http://ntt.setup:8888/t/"))];
        // The declared length leaves out a trailing sub-option, which must be ignored.
        return [0, 0, 0, 210, (byte)subs.Length, .. subs, .. Sub(202, Encoding.ASCII.GetBytes("0000"))];
    }

    private static byte[] Option(byte[] packet, byte code)
    {
        // Walks options from offset 240, just past the magic cookie, stepping by 2 plus each
        // length byte until the end code 255. Returns the first value with the code, or an empty
        // array.
        for (int i = 240; i + 1 < packet.Length && packet[i] != 255; i += 2 + packet[i + 1])
            if (packet[i] == code) return packet[(i + 2)..(i + 2 + packet[i + 1])];
        return [];
    }

    // Header (xid at 4, yiaddr at 16), magic cookie at 236, then type, server id, the extra options and the end.
    private static byte[] Reply(byte[] request, byte type, byte[] extra) =>
        [2, 1, 6, 0, .. request[4..8], .. new byte[8], .. Offered, .. new byte[216], 0x63, 0x82, 0x53, 0x63,
            53, 1, type, 54, 4, 127, 0, 0, 1, .. extra, 255];

    /// <summary>Answers DISCOVER with OFFER and REQUEST with the given type carrying option 125.</summary>
    private static async Task<(HgwProvisioningInfo? Info, string Log)> Exchange(byte finalType)
    {
        // With ReuseAddress off, the bind to port 67 fails if another socket holds the port,
        // rather than sharing it.
        using var server = new UdpClient();
        server.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        server.Client.Bind(new IPEndPoint(IPAddress.Loopback, 67));
        var log = new List<string>();
        // Started before any answer so that its DISCOVER is already on the way. It is bounded by
        // the three-second timeout.
        var fetch = HgwProvisioningClient.FetchAsync(IPAddress.Loopback, log.Add, TimeSpan.FromSeconds(3), IPAddress.Loopback);

        async Task<byte[]> Answer(byte expectedType, byte type, byte[] options)
        {
            var receive = server.ReceiveAsync();
            // If the fetch finishes first, the client has given up, and the assertion shows its
            // log instead of waiting forever.
            await Task.WhenAny(receive, fetch);
            Assert.True(receive.IsCompleted, "client gave up: " + string.Join(" / ", log));
            var (request, from) = (receive.Result.Buffer, receive.Result.RemoteEndPoint);
            // Replies go back to the sender, which must be the DHCP client port 68.
            Assert.Equal(68, from.Port);
            Assert.Equal([expectedType], Option(request, 53));
            await server.SendAsync(Reply(request, type, options), from);
            return request;
        }

        // Type 1 (DISCOVER) gets type 2 (OFFER) with no extra options. Type 3 (REQUEST) then gets
        // finalType carrying option 125.
        await Answer(1, 2, []);
        var request = await Answer(3, finalType, [125, (byte)Option125.Length, .. Option125]);
        Assert.Equal(Offered, Option(request, 50));
        Assert.Equal([127, 0, 0, 1], Option(request, 54));
        return (await fetch, string.Join(" / ", log));
    }

    [Fact]
    public async Task Ack_option_125_gives_the_line_details()
    {
        var (info, log) = await Exchange(5);
        Assert.True(info is not null, log);
        Assert.Equal("0312345678", info.ContractedNumber);
        // The 202 placed after the declared length is not read, so 0000 neither replaces the
        // contracted number nor joins the additional ones.
        Assert.Equal(["0312345679", "0312345680"], info.AdditionalNumbers);
        Assert.Equal("ntt.east", info.SipDomain);
        Assert.Equal("http://ntt.setup:8888/t/", info.HgwManagementUrl);
    }

    [Theory]
    [InlineData(6, "NAK")]
    [InlineData(2, "種別コード2")]
    public async Task Reply_other_than_ack_gives_nothing_even_with_option_125(byte type, string logged)
    {
        var (info, log) = await Exchange(type);
        Assert.Null(info);
        Assert.Contains(logged, log);
    }
}
