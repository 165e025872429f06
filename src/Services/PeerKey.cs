using System;
using System.Security.Cryptography;

namespace SelteRo.Services;

/// <summary>
/// A peer's identity is the hash of its own public key, so no other peer or server can name it
/// for them.
/// </summary>
public static class PeerKey
{
    /// <summary>The identity a public key proves: a truncated SHA-256, lower-case hex.</summary>
    public static string PeerIdFor(byte[] publicKey)
    {
        // The identity rests on these exact bytes. Any other encoding of the same key gives a
        // different id.
        byte[] hash = SHA256.HashData(publicKey);
        // Keeps 32 hex characters, which is the first 16 of SHA-256's 32 bytes.
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>PeerIdFor, but tolerant of text that is not base64 - the caller does not want to care.</summary>
    public static string PeerIdFor(string publicKeyBase64)
    {
        // Text that is not base64 yields an empty id, never an exception. Callers comparing ids
        // must not let two empty ids count as a match.
        try { return PeerIdFor(Convert.FromBase64String(publicKeyBase64)); }
        catch (FormatException) { return ""; }
    }

    /// <summary>Does this signature belong to this public key, over these bytes? Never throws; false is false.</summary>
    public static bool Verify(string publicKeyBase64, byte[] data, string signatureBase64)
    {
        // An empty key or signature is refused before any decoding is attempted.
        if (string.IsNullOrEmpty(publicKeyBase64) || string.IsNullOrEmpty(signatureBase64)) return false;
        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            // Expects a base64 SubjectPublicKeyInfo, the same form IssuerKey is stored in.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // The signature is checked in the IEEE P1363 format (r||s) that .NET uses by default,
            // not DER. The signer must produce the same format.
            return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }
}
