/*
 * Each instance makes its own verifier and state, and derives the S256 challenge from that
 * verifier, so the same instance has to be kept from the authorization request to the code
 * exchange.
 */
using System.Security.Cryptography;
using System.Text;

namespace Breeze.Core;

// Proof Key for Code Exchange (RFC 7636). The client makes up a random verifier, hashes it, and
// sends the hash with the authorization request. When the code comes back to be exchanged, the
// same verifier has to be produced — which only works for whoever started the request. That's what
// lets a public client (one that can't keep a secret) obtain tokens safely.
public sealed class Pkce
{
    public string Challenge => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));

    /// <summary>
    /// 64 bytes encode to 86 characters once padding is trimmed, and 32 bytes to 43, both within
    /// RFC 7636's 43 to 128 range.
    /// </summary>
    public static string Random(int byteCount) => Base64Url(RandomNumberGenerator.GetBytes(byteCount));

    // Base64url without padding, which is what RFC 7636 wants.
    public static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .Replace('+', '-')
        .Replace('/', '_')
        .TrimEnd('=');

    public string Verifier { get; } = Random(64);
    public string State { get; } = Random(32);
}
