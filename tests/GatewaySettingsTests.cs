/*
 * Checks that each invalid external-extension setting fails the session start with an
 * ArgumentException in the log. It also checks that a failed start releases its ports, so the same
 * session can then start with the gateway disabled.
 */
namespace HikariDenwaPbx.Tests;

public class GatewaySettingsTests
{
    [Theory]
    [InlineData("pbx.lan", 5400, "1001", "password-1001", "")]
    [InlineData("0.1.2.3", 5400, "1001", "password-1001", "")]
    [InlineData("127.0.0.2", 5401, "1001", "password-1001", "")]
    [InlineData("127.0.0.2", 5400, "1", "password-1001", "")]
    [InlineData("127.0.0.2", 5400, "1001", "too-short", "")]
    [InlineData("127.0.0.2", 5400, "1001", "password-1001", "1002")]
    [InlineData("127.0.0.2", 5400, "1001", "password-1001", "", "1001")]
    public void InvalidGatewaySettingsFailTheStartAndFreeThePorts(string bind, int trunkRtp, string number, string password, string incoming, string? duplicate = null)
    {
        using var peer = new LinePeer();
        var config = peer.Config();
        config.ExternalExtensions = new ExternalExtensionOptions
        {
            Enabled = true, BindAddress = bind, Port = 15072, TrunkRtpPortStart = trunkRtp, IncomingExtension = incoming,
            Accounts = [new() { Number = number, Password = password }, .. duplicate is null ? [] : new[] { new ExternalExtensionAccount { Number = duplicate, Password = password } }],
        };
        var session = new PbxNetworkSession(config);
        var log = new List<string>();
        session.OnLog += log.Add;

        Assert.False(session.Start(System.Net.IPAddress.Loopback));
        Assert.Contains(log, m => m.StartsWith("[開始] 失敗しました(ArgumentException"));
        config.ExternalExtensions.Enabled = false;
        // This start succeeds only if the failed start gave back the ports it had taken.
        Assert.True(session.Start(System.Net.IPAddress.Loopback));
        session.Stop();
    }
}
