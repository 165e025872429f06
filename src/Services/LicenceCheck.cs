using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SelteRo.Models;

namespace SelteRo.Services;

/// <summary>
/// Decides what a licence is worth, from the document alone and this build's published key.
/// </summary>
public static class LicenceCheck
{
    /// <summary>The issuer key this build trusts.</summary>
    public static string IssuerKey { get; private set; } = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYvuvJ7/7tyDPNRSfmRVV5fWVa92pEWoDNpvKDf1gLKP0xvOMaiLjKeAGmIlbiuLL2sUxini7RPpROfJO1W0r4w==";
    /// <summary>
    /// Replaces the trusted issuer key for the whole process. Verify results are cached under a key
    /// that includes IssuerKey, so answers given under the old key are not reused.
    /// </summary>
    public static void TrustForTesting(string publicKey) { IssuerKey = publicKey; }

    /// <summary>Is a personal licence good for this peer, right now?</summary>
    public static LicenceState Check(Licence licence, string subjectKey, DateTimeOffset now)
    {
        // A missing licence or one with no signature counts as no licence, not a bad one, so
        // callers can tell "none" apart from "does not check out".
        if (licence == null || licence.Signature.Length == 0) return LicenceState.None;
        // A classroom licence also serves its second seat. When the asking key is the SeatKey, the
        // licence is judged as if asked by its own SubjectKey, so the subject comparison in Judge
        // passes for the seat holder. An empty SeatKey never matches, even against an empty
        // subjectKey.
        if (licence.IsClassroom && licence.SeatKey.Length > 0 && string.Equals(licence.SeatKey, subjectKey, StringComparison.Ordinal))
            return Judge(licence, licence.SubjectKey, now); // the assistant's seat licence belongs to the other key
        return Judge(licence, subjectKey, now);
    }

    /// <summary>Is a band licence good, for this band and this owner, right now?</summary>
    public static LicenceState CheckBand(Licence licence, string bandId, string ownerKey, DateTimeOffset now)
    {
        // Same None rule as Check. Band-specific checks come after it, so a missing licence still
        // reads as "no band license".
        if (licence == null || licence.Signature.Length == 0) return LicenceState.None;
        // A personal licence has no BandId, and a band licence with fewer than one member covers
        // nobody. Both are refused before the signature is ever checked.
        if (!licence.IsBand || licence.MaxMembers < 1) return LicenceState.Invalid;
        if (!string.Equals(licence.BandId, bandId, StringComparison.Ordinal)) return LicenceState.Invalid;
        return Judge(licence, ownerKey, now);
    }

    /// <summary>Does this licence cover a band of this size, owned by this key, right now?</summary>
    public static bool CoversBand(Licence licence, string bandId, string ownerKey, int approvedMembers, DateTimeOffset now, out string reason)
    {
        // Only a verified, current licence reaches the member-count test. Expired and invalid
        // licences report their own reason, whatever the band's size.
        switch (CheckBand(licence, bandId, ownerKey, now))
        {
            case LicenceState.Trial:
            case LicenceState.Paid:
                // MaxMembers is inclusive. A licence for 10 covers 10 approved members and refuses
                // 11.
                if (approvedMembers > licence.MaxMembers)
                {
                    reason = $"the band license covers {licence.MaxMembers} members and this band has {approvedMembers}";
                    return false;
                }
                reason = "";
                return true;
            case LicenceState.Expired:
                reason = "the band license has expired";
                return false;
            case LicenceState.Invalid:
                reason = "the band license does not check out";
                return false;
            default:
                reason = "the band has no band license";
                return false;
        }
    }

    // Verifying is a P-256 operation, and the answer is asked for again and again while the
    // document never changes between those asks, so the answer is thrown away only when it does.
    private static readonly ConcurrentDictionary<string, bool> VerifiedCache = new(StringComparer.Ordinal);

    /// <summary>
    /// The order is cheap first: the key comparison is done before the P-256 verify, and the verify
    /// before the date. Because expiry is tested only after the signature, Expired always means a
    /// genuine document.
    /// </summary>
    private static LicenceState Judge(Licence licence, string subjectKey, DateTimeOffset now)
    {
        if (!string.Equals(licence.SubjectKey, subjectKey, StringComparison.Ordinal)) return LicenceState.Invalid;
        if (!Verified(licence)) return LicenceState.Invalid;
        if (!licence.IsCurrent(now)) return LicenceState.Expired;
        // Any verified kind other than Paid is reported as Trial.
        return licence.Kind == LicenceKind.Paid ? LicenceState.Paid : LicenceState.Trial;
    }

    private static bool Verified(Licence licence)
    {
        byte[] canonical = licence.CanonicalBytes();
        // The key combines the trusted issuer key, a hash of the signed bytes and the signature.
        // Changing any field, the signature or the trusted key gives a new entry, so a stale
        // answer is never returned for an altered document.
        string cacheKey = IssuerKey + "|" + Convert.ToBase64String(SHA256.HashData(canonical)) + "|" + licence.Signature;
        if (VerifiedCache.TryGetValue(cacheKey, out bool cached)) return cached;
        // The whole cache is dropped once it passes 512 entries, rather than evicting one entry at
        // a time. The next asks simply verify again.
        if (VerifiedCache.Count > 512) VerifiedCache.Clear(); // a band has dozens, never hundreds
        // A failed verification is cached too, so a bad document is not re-verified on every ask.
        bool ok = PeerKey.Verify(IssuerKey, canonical, licence.Signature);
        VerifiedCache[cacheKey] = ok;
        return ok;
    }

    /// <summary>May this peer sync? A tampered, expired or missing licence is what takes a copy out.</summary>
    public static bool PeerMaySync(Licence licence, string peerKey, out string reason)
    {
        // Uses the wall clock, so the same licence can change from Paid to Expired between two
        // calls.
        switch (Check(licence, peerKey, DateTimeOffset.UtcNow))
        {
            case LicenceState.Trial:
            case LicenceState.Paid:
                reason = "";
                return true;
            case LicenceState.Expired:
                reason = "their license has expired";
                return false;
            case LicenceState.Invalid:
                reason = "their license does not check out";
                return false;
            default:
                reason = "they have no license";
                return false;
        }
    }
}

/// <summary>
/// Ordered from worst to best. The switches above list each state by name.
/// </summary>
public enum LicenceState
{
    /// <summary>There is no licence.</summary>
    None,
    /// <summary>The signature, or the peer it is for, does not match.</summary>
    Invalid,
    /// <summary>The licence was genuine, and has run out.</summary>
    Expired,
    /// <summary>Verified, and a trial.</summary>
    Trial,
    /// <summary>Verified, and paid for.</summary>
    Paid
}
