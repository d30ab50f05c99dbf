/*
 * Mutable settings object for a SIP-based PBX, covering registrar credentials, local SIP and RTP
 * ports, extension slots and network selection; every property has a default, so an unset field is
 * never null.
 */
namespace HikariDenwaPbx;

public sealed class PbxConfig
{
    public ExternalExtensionOptions ExternalExtensions { get; set; } = new();

    public string SipRegistrarHost { get; set; } = "";
    public int    SipRegistrarPort { get; set; } = 5060;
    public string SipUsername      { get; set; } = "";
    public string SipPassword      { get; set; } = "";
    public string SipDomain        { get; set; } = "";
    public string ContractedPhoneNumber { get; set; } = "";

    public int LocalSipPort               { get; set; } = 5060;
    public int IncomingRtpPort            { get; set; } = 5100;
    public int ExtensionRtpPortBase       { get; set; } = 5200;
    public int ExtensionRtpPortSpacing    { get; set; } = 10;
    public int RtpPortRangeSize           { get; set; } = 8;
    public int ExtensionCount             { get; set; } = 2;
    /// <summary>
    /// Both arrays start empty rather than null, so their length can be read without a null check
    /// even while ExtensionCount defaults to 2.
    /// </summary>
    public string[] ExtensionNames        { get; set; } = Array.Empty<string>();
    public string[] ExtensionAudioPans    { get; set; } = Array.Empty<string>();
    public string TestCallTargetUri       { get; set; } = "";
    public string DhcpServerOverride      { get; set; } = "";
    public string NetworkInterfaceName    { get; set; } = "";
}
