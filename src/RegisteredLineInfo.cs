namespace HikariDenwaPbx;

/// <summary>
/// 表示用の登録済み回線情報。
/// </summary>
public sealed record RegisteredLineInfo(
    string ContractedNumber,
    string SipDomain,
    string RegistrarHost,
    int RegistrarPort,
    string LocalAddress,
    int LocalPort,
    long ExpiresSeconds,
    string ContactBindings);
