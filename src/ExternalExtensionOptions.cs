/*
 * Holds the settings for an optional listener that serves external extensions, and Validate checks
 * them, throwing ArgumentException at the first rule broken. When Enabled is false, Validate
 * checks nothing. IsExtension and IsDialNumber are standalone pattern checks that return false for
 * null.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace HikariDenwaPbx;

public sealed class ExternalExtensionOptions
{
    public bool Enabled { get; set; }
    public string BindAddress { get; set; } = "";
    public int Port { get; set; } = 5070;
    public string IncomingExtension { get; set; } = "";
    public int TrunkRtpPortStart { get; set; } = 5400;
    public ExternalExtensionAccount[] Accounts { get; set; } = [];

    public void Validate()
    {
        if (!Enabled) return;
        // ToString must give back BindAddress exactly, so forms that TryParse accepts but prints
        // differently are refused, such as "1" parsing to 0.0.0.1. A first octet of 0, or of 224
        // and above, is refused too.
        if (!IPAddress.TryParse(BindAddress, out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork ||
            ip.ToString() != BindAddress ||
            ip.GetAddressBytes()[0] is >= 224 or 0)
            throw new ArgumentException("外部内線の待受には、このPCのLAN側IPv4アドレスを指定してください。");
        // TrunkRtpPortStart must be even and between 1024 and 65520, so a start of 5401 fails.
        if (Port is < 1 or > 65535 || TrunkRtpPortStart is < 1024 or > 65520 || TrunkRtpPortStart % 2 != 0)
            throw new ArgumentException("外部内線のポート設定が不正です。");
        if (Accounts is null || Accounts.Length is < 1 or > 64 || Accounts.Any(a =>
            a is null || !IsExtension(a.Number) || a.Password is null || a.Password.Length < 12))
            throw new ArgumentException("外部内線は数字2〜8桁の番号と12文字以上のパスワードを設定してください。");
        // Comparison is ordinal, so "12" and "012" count as different numbers.
        if (Accounts.Select(a => a.Number).Distinct(StringComparer.Ordinal).Count() != Accounts.Length)
            throw new ArgumentException("外部内線番号が重複しています。");
        // An empty IncomingExtension passes. Any other value must equal the Number of a registered
        // account, and null is refused.
        if (IncomingExtension is null || IncomingExtension.Length > 0 && !Accounts.Any(a => a.Number == IncomingExtension))
            throw new ArgumentException("外線着信先の内線が登録されていません。");
    }

    public static bool IsExtension(string? number) =>
        number is not null && Regex.IsMatch(number, "^[0-9]{2,8}$", RegexOptions.CultureInvariant);

    public static bool IsDialNumber(string? number) =>
        number is not null && Regex.IsMatch(number, "^[0-9*#]{1,32}$", RegexOptions.CultureInvariant);
}

public sealed class ExternalExtensionAccount
{
    public string Number { get; set; } = "";
    public string Password { get; set; } = "";
}
