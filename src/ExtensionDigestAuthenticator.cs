/*
 * Issues and checks SIP digest challenges for extension accounts. CreateChallenge stores a random
 * nonce bound to the requester's endpoint string, valid for two minutes. Validate checks the
 * Authorization header fields, then looks up that nonce for the same endpoint and recomputes the
 * MD5 qop=auth response. It also tracks nonce counts for each user and cnonce. All nonce state is
 * accessed under _gate.
 */
using System.Security.Cryptography;
using System.Text;
using SIPSorcery.SIP;

namespace HikariDenwaPbx;

/// <summary>
/// 内線アカウントのSIPダイジェスト認証を行います。
/// ナンスは送信元ごとに発行し、2分で失効します。
/// </summary>
public sealed class ExtensionDigestAuthenticator
{
    public const string Realm = "HikariDenwaPbx";

    /// <summary>保持するナンスの上限。超えたら古いものから捨てる。</summary>
    private const int MaxTrackedNonces = 1024;

    private readonly object _gate = new();
    private readonly Dictionary<string, Challenge> _nonces = new();

    /// <summary>リクエストに対する認証用WWW-Authenticateヘッダーの値を作る。</summary>
    public string CreateChallenge(SIPEndPoint source)
    {
        lock (_gate)
        {
            Purge();
            // After expired nonces are purged, a full table drops the nonce with the earliest
            // expiry.
            if (_nonces.Count >= MaxTrackedNonces)
                _nonces.Remove(_nonces.MinBy(p => p.Value.Expires).Key);
            // 24 random bytes give a 48-character lowercase hex nonce.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            _nonces.Add(nonce, new Challenge(source.ToString(), DateTimeOffset.UtcNow.AddMinutes(2), new()));
            return $"Digest realm=\"{Realm}\", nonce=\"{nonce}\", algorithm=MD5, qop=\"auth\"";
        }
    }

    /// <summary>内線登録のクレデンシャルが正しいか。</summary>
    public bool Validate(SIPRequest request, SIPEndPoint source, ExternalExtensionAccount account)
    {
        var digest = request.Header.AuthenticationHeaders?
            .FirstOrDefault(h => h.AuthorisationType == SIPAuthorisationHeadersEnum.Authorize)?.SIPDigest;
        // These checks need no lock; a response must be 32 characters long, the length of a hex
        // MD5 digest.
        if (digest == null ||
            digest.Username != account.Number ||
            digest.Realm != Realm ||
            digest.URI != request.URI.ToString() ||
            digest.Qop != "auth" ||
            string.IsNullOrEmpty(digest.Cnonce) ||
            digest.Cnonce.Length > 256 ||
            digest.NonceCount <= 0 ||
            digest.DigestAlgorithm != DigestAlgorithmsEnum.MD5 ||
            digest.Response?.Length != 32 ||
            string.IsNullOrEmpty(digest.Nonce))
        {
            return false;
        }

        lock (_gate)
        {
            Purge();
            // The nonce must still be live and must have been issued to the same source endpoint
            // string.
            if (!_nonces.TryGetValue(digest.Nonce, out var challenge) ||
                challenge.Endpoint != source.ToString())
            {
                return false;
            }

            // HA1 = MD5(number:realm:password) and HA2 = MD5(method:uri), and the response =
            // MD5(HA1:nonce:nc:cnonce:auth:HA2); the nonce count is written as eight hex digits,
            // so 1 becomes 00000001.
            var expectedResponse = Hash($"{Hash($"{account.Number}:{Realm}:{account.Password}")}:{digest.Nonce}:{digest.NonceCount:x8}:{digest.Cnonce}:auth:{Hash($"{request.Method}:{digest.URI}")}");
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedResponse), Encoding.ASCII.GetBytes(digest.Response!.ToLowerInvariant())))
                return false;

            // ユーザーとcnonceごとに、ナンスカウントの巻き戻しと同じカウントでの別要求を拒否する。
            var userAndClientNonce = account.Number + ":" + digest.Cnonce;
            var requestHash = Hash(request.ToString());
            // If count 3 was recorded, nc 2 is rejected, nc 3 passes only for the same request
            // text, and nc 4 passes.
            if (challenge.Uses.TryGetValue(userAndClientNonce, out var previous) &&
                (digest.NonceCount < previous.Count || (digest.NonceCount == previous.Count && requestHash != previous.RequestHash)))
            {
                return false;
            }

            // A nonce accepts at most 64 distinct user and cnonce pairs.
            if (!challenge.Uses.ContainsKey(userAndClientNonce) && challenge.Uses.Count >= 64)
                return false;

            challenge.Uses[userAndClientNonce] = (digest.NonceCount, requestHash);
        }

        return true;
    }

    private void Purge()
    {
        var now = DateTimeOffset.UtcNow;
        // Expired keys are copied to an array first, so the dictionary is not modified while it is
        // being enumerated.
        foreach (var expired in _nonces.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray())
            _nonces.Remove(expired);
    }

    private static string Hash(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private sealed record Challenge(
        string Endpoint,
        DateTimeOffset Expires,
        Dictionary<string, (int Count, string RequestHash)> Uses);
}
