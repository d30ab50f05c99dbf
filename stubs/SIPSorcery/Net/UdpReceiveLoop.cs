// Part of the SIP and RTP library replacement (see README.md): the receive loop of a UDP socket.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Net;

internal static class UdpReceiveLoop
{
    /// <summary>Hands each datagram on until the socket is closed.</summary>
    public static async Task RunAsync(Socket socket, Action<byte[], int, IPEndPoint> onReceive)
    {
        var buffer = new byte[65535];
        while (true)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
            {
                // An ICMP error for an earlier send (Windows reports it here): the socket still works.
                continue;
            }
            catch (Exception)
            {
                return;
            }
            onReceive(buffer, result.ReceivedBytes, (IPEndPoint)result.RemoteEndPoint);
        }
    }
}
