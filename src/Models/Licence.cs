using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using SelteRo.Services;

namespace SelteRo.Models;

/// <summary>Free text inside signed bytes, as base64, so no line break in it can pass for another field.</summary>
public static class Canonical
{
    /// <summary>
    /// A null value encodes the same as an empty one.
    /// </summary>
    public static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
}

/// <summary>
/// A licence is a statement, signed by the licence authority: this peer is entitled, until this
/// date. The app verifies it by the authority's public key.
/// </summary>
public sealed class Licence
{
    /// <summary>The public key this is for, base64.</summary>
    public string SubjectKey { get; set; } = "";

    /// <summary>The peer id the licence is for - computed from SubjectKey.</summary>
    [JsonIgnore]
    public string SubjectPeerId => PeerKey.PeerIdFor(SubjectKey);

    /// <summary>
    /// Its enum name, not its number, goes into CanonicalBytes. Renaming a member changes the
    /// signed bytes and invalidates every document already issued.
    /// </summary>
    public LicenceKind Kind { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }

    /// <summary>The account behind this licence.</summary>
    public string AccountId { get; set; } = "";

    /// <summary>When it was issued - part of what is signed, so a document cannot be re-dated.</summary>
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The issuer's signature over CanonicalBytes() - the app verifies it with the key it was built against.</summary>
    public string Signature { get; set; } = "";

    /// <summary>
    /// The band this covers, and its most members - or zero members: a personal licence, which is
    /// the practice room, the personal library and the calendar. Three tiers in what is signed,
    /// not two prices, which is why it is one class and not three.
    /// </summary>
    public string BandId { get; set; } = "";
    /// <summary>
    /// Zero on a personal licence. A value above BandMembers (10) marks the classroom tier, through
    /// IsClassroom.
    /// </summary>
    public int MaxMembers { get; set; }

    /// <summary>
    /// A classroom or orchestra licence: more than ten members on one band licence, and - what
    /// makes it this tier rather than just a bigger band - two personal licences: the teacher's
    /// or conductor's own, and one more for an assistant. SeatKey is that second seat's key;
    /// empty on every document signed before v2, which is a band licence, not a classroom one.
    /// </summary>
    public string SeatKey { get; set; } = "";

    [JsonIgnore] public bool IsTrial => Kind == LicenceKind.Trial;
    /// <summary>
    /// Whether a licence is a band licence is decided by BandId alone. An empty BandId means
    /// personal, whatever MaxMembers holds.
    /// </summary>
    [JsonIgnore] public bool IsBand => BandId.Length > 0;

    /// <summary>More than ten members on one band licence - the classroom tier, with its two seats.</summary>
    [JsonIgnore] public bool IsClassroom => IsBand && MaxMembers > LicencePlans.BandMembers;

    /// <summary>
    /// Expiry is exclusive: at exactly ExpiresUtc the licence is no longer current.
    /// </summary>
    public bool IsCurrent(DateTimeOffset now) => now < ExpiresUtc;

    /// <summary>The exact bytes the issuer signs and the app verifies: one changed character is the difference between a licence and a refused forgery.</summary>
    public byte[] CanonicalBytes()
    {
        // The header is chosen from the fields themselves, so a personal, band or classroom
        // document can never verify as another tier. SeatKey is only written under the band-v2
        // header.
        string format = !IsBand ? "seltero-licence-v1\n"
            : SeatKey.Length > 0 ? "seltero-licence-band-v2\n"
            : "seltero-licence-band-v1\n";
        // Culture-free: $"{...}" would use the format a non-invariant culture puts on a
        // DateTimeOffset, which differs on each platform, and the signer signs these same bytes.
        var sb = new StringBuilder();
        sb.Append(format);
        sb.Append("subject=").Append(SubjectKey).Append('\n');
        if (IsBand)
        {
            // The band, the member count, and - v2, classroom only - the second seat. All three
            // are in what is signed, so a licence cannot be resold with a larger band filled in,
            // or handed to a peer it was not made for.
            sb.Append("band=").Append(BandId).Append('\n');
            // Written with the invariant culture, so 50 is always "50", with no group separators.
            sb.Append("members=").Append(MaxMembers.ToString(CultureInfo.InvariantCulture)).Append('\n');
            if (SeatKey.Length > 0) sb.Append("seat=").Append(SeatKey).Append('\n');
        }
        // Only AccountId is base64-encoded here. Subject, band and seat are written raw, so they
        // must never contain a line break.
        sb.Append("account=").Append(Canonical.Encode(AccountId)).Append('\n');
        // Appends the enum's name, for example "Paid".
        sb.Append("kind=").Append(Kind).Append('\n');
        // The round-trip "O" form after conversion to UTC, for example
        // 2024-01-02T03:04:05.0000000+00:00. The signer must format the same way down to the
        // ticks, or the signature will not match.
        sb.Append("issued=").Append(IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("expires=").Append(ExpiresUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}

public enum LicenceKind { Trial, Paid }

/// <summary>
/// The three tiers, as one record each - Name, Monthly, Annually, Covers: what a tier is, in one
/// place.
/// </summary>
public sealed record LicencePlan(string Name, decimal Monthly, decimal Annually, string Covers)
{
    /// <summary>
    /// For example, Personal reads "$1.99 a month or $21.50 a year".
    /// </summary>
    public string PriceText => Money(Monthly) + " a month or " + Money(Annually) + " a year";
    /// <summary>
    /// Whole amounts drop the cents: 43m shows as "$43", while 21.50m keeps "$21.50".
    /// </summary>
    private static string Money(decimal amount) => "$" + (amount == decimal.Truncate(amount)
        ? amount.ToString("0", CultureInfo.InvariantCulture) : amount.ToString("0.00", CultureInfo.InvariantCulture));
}

/// <summary>
/// The offer, in one place, so it is said one way only.
/// </summary>
public static class LicencePlans
{
    /// <summary>
    /// The line between band and classroom. IsClassroom tests strictly above this value, so a
    /// licence for 10 members is still a band licence.
    /// </summary>
    public const int BandMembers = 10;
    public const int ClassroomMembers = 50;
    /// <summary>The personal tier's one machine.</summary>
    public const int PersonalMachines = 1;
    /// <summary>
    /// Advertised length only. TrialRequest does not carry it, and the server decides it.
    /// </summary>
    public const int TrialDays = 7;

    public static LicencePlan Personal { get; } = new(
        "Personal", 1.99m, 21.50m,
        "one person, on one machine at a time - the practice room, their own library and calendar, and membership of any licensed band");

    public static LicencePlan Band { get; } = new(
        "Band", 3.99m, 43m,
        "one band of up to " + BandMembers + " members - chat, video calls and shared material - with the owner's own personal license included");

    public static LicencePlan Classroom { get; } = new(
        "Classroom / Orchestra", 5.99m, 65m,
        "one class or orchestra of up to " + ClassroomMembers + " members - everything a band license does - with two personal licenses included, the teacher's or conductor's and an assistant's");
}

/// <summary>Asks the licence server for a licence, from nothing but a short code the customer was mailed.</summary>
public sealed class RegisterRequest
{
    /// <summary>The short code sent with the purchase receipt - the one thing the customer has to type.</summary>
    public string Code { get; set; } = "";

    /// <summary>The peer key, public half - becomes the licence's SubjectKey, which is not a secret and is not where one lives.</summary>
    public string InstallKey { get; set; } = "";

    /// <summary>The machine's name - not in the signed document.</summary>
    public string DeviceName { get; set; } = "";

    /// <summary>The band, when this is a band licence - empty for a personal one. In the signed document, so it cannot be changed after the fact.</summary>
    public string BandId { get; set; } = "";

    /// <summary>The practice-room handshake's nonce - every other caller leaves this empty.</summary>
    public string Nonce { get; set; } = "";

    /// <summary>
    /// The classroom tier's second seat: the assistant's own key. Empty for every other
    /// request; a seat is granted by a SeatRequest signed by the band's own owner key.
    /// </summary>
    public string SeatKey { get; set; } = "";
}

/// <summary>
/// Asks the licence server to renew a licence that is already out there - no code typed, because
/// the licence never stopped being this peer's, it has only stopped being usable. The install key
/// is both the identity that must match the licence's own SubjectKey, and the proof of it: the
/// signature is over the fields below, made with the install key's own private half.
///
/// Signature scheme: ECDSA (P-256) over
/// SHA-256(("seltero-refresh-band-v1\n" when BandId is non-empty, else "seltero-refresh-v1\n")
/// + "install=" + InstallKey + "\n" + "band=" + BandId + "\n" + "issued=" + ISO-8601 IssuedUtc UTC + "\n"),
/// base64 - "band=" only when BandId is non-empty, so a personal peer's signing bytes are unchanged.
/// </summary>
public sealed class RefreshRequest
{
    /// <summary>The canonical bytes the request is signed over - see the class comment above.</summary>
    public byte[] CanonicalBytes()
    {
        var sb = new StringBuilder();
        // Omitting "band=" for a personal peer keeps its signed bytes the same as before band
        // renewal existed.
        sb.Append(BandId.Length > 0 ? "seltero-refresh-band-v1\n" : "seltero-refresh-v1\n");
        sb.Append("install=").Append(InstallKey).Append('\n');
        if (BandId.Length > 0) sb.Append("band=").Append(BandId).Append('\n');
        sb.Append("issued=").Append(IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Does this request's own signature check out against its InstallKey, over CanonicalBytes()?</summary>
    public bool SignatureValid() => PeerKey.Verify(InstallKey, CanonicalBytes(), Signature);

    /// <summary>The key whose licence is being renewed - the same key that signed this.</summary>
    public string InstallKey { get; set; } = "";

    /// <summary>When the request was made - part of what is signed.</summary>
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The band being renewed - empty for a personal peer.</summary>
    public string BandId { get; set; } = "";

    /// <summary>The InstallKey's own ECDSA signature over CanonicalBytes(), base64.</summary>
    public string Signature { get; set; } = "";
}

/// <summary>
/// Asks the licence server for a trial that is bound to one band - the room and the key.
/// The length of the trial is not in the request - the server decides that itself.
/// Signed so a trial is never granted to a key the caller does not hold.
///
/// Scheme for the licence server: ECDSA (P-256) over
/// SHA-256("seltero-trial-v1\n" + "install=" + InstallKey + "\n" + "band=" + BandId + "\n" + "nonce=" + Nonce + "\n" + "issued=" + ISO-8601 IssuedUtc UTC + "\n"), base64.
/// </summary>
public sealed class TrialRequest
{
    public string InstallKey { get; set; } = "";
    public string BandId { get; set; } = "";

    /// <summary>A random string of the peer's own, part of what is signed.</summary>
    public string Nonce { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Signature { get; set; } = "";

    /// <summary>
    /// Every field is written in a fixed order, even when empty. The server must rebuild these
    /// bytes exactly, header included.
    /// </summary>
    public byte[] CanonicalBytes()
    {
        var sb = new StringBuilder();
        sb.Append("seltero-trial-v1\n");
        sb.Append("install=").Append(InstallKey).Append('\n');
        sb.Append("band=").Append(BandId).Append('\n');
        sb.Append("nonce=").Append(Nonce).Append('\n');
        sb.Append("issued=").Append(IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// This proves that the caller holds InstallKey's private key. It says nothing about whether
    /// that key should get a trial.
    /// </summary>
    public bool SignatureValid() => PeerKey.Verify(InstallKey, CanonicalBytes(), Signature);
}

/// <summary>
/// The owner of a signed classroom or orchestra licence gives the band's assistant their own
/// seat. What grants the seat is not the caller's own word but a signature, over these very
/// bytes, by the InstallKey the band's own signed licence names as its SubjectKey.
///
/// Scheme for the licence server: ECDSA (P-256) over
/// SHA-256("seltero-seat-v1\n" + "install=" + InstallKey + "\n" + "band=" + BandId + "\n" + "seat=" + SeatKey + "\n" + "issued=" + ISO-8601 IssuedUtc UTC + "\n"), base64.
/// </summary>
public sealed class SeatRequest
{
    public string InstallKey { get; set; } = "";
    public string BandId { get; set; } = "";

    /// <summary>The seat being granted - the assistant's key.</summary>
    public string SeatKey { get; set; } = "";
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Signature { get; set; } = "";

    public byte[] CanonicalBytes()
    {
        var sb = new StringBuilder();
        // A separate header from every other request, so a signature made for a trial or a refresh
        // can never pass as a seat grant.
        sb.Append("seltero-seat-v1\n");
        sb.Append("install=").Append(InstallKey).Append('\n');
        sb.Append("band=").Append(BandId).Append('\n');
        sb.Append("seat=").Append(SeatKey).Append('\n');
        sb.Append("issued=").Append(IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// This checks only that InstallKey signed the request. Whether InstallKey is the band
    /// licence's SubjectKey has to be checked against that licence.
    /// </summary>
    public bool SignatureValid() => PeerKey.Verify(InstallKey, CanonicalBytes(), Signature);
}

/// <summary>
/// A band's code, turned into a one-way lookup id and a key that seals the band's address, so
/// only the code's own holders can read back where the band is.
/// </summary>
public static class BandLookup
{
    private const string Salt = "seltero-rendezvous-v1";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>PBKDF2-SHA256 of the code: the lookup id (hex) and the sealing key.</summary>
    public static (string Lookup, byte[] SealKey) Derive(string code)
    {
        // 64 bytes from 100,000 rounds. The salt is fixed, so the same code always gives the same
        // lookup, which is what lets peers find each other.
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code ?? ""), Encoding.UTF8.GetBytes(Salt), 100000, HashAlgorithmName.SHA256, 64);
        // The first 32 bytes become the 64-character hex lookup. The last 32 become an AES-256
        // key. The two halves do not overlap, so the key cannot be derived from the public lookup.
        return (Convert.ToHexString(derived, 0, 32).ToLowerInvariant(), derived[32..]);
    }

    public static string Key(string code) => Derive(code).Lookup;

    /// <summary>host:port, AES-GCM sealed under the lookup - nonce, ciphertext and tag, base64.</summary>
    public static string Seal(byte[] sealKey, string lookup, string host, int port)
    {
        // Port is written in invariant digits, so Open's NumberStyles.None parse reads it back.
        byte[] plain = Encoding.UTF8.GetBytes(host + ":" + port.ToString(CultureInfo.InvariantCulture));
        // A fresh random 12-byte nonce on every Seal. AES-GCM must never reuse a nonce under the
        // same key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagSize];
        using (var aes = new AesGcm(sealKey, TagSize))
        {
            // The salt and lookup are bound in as associated data, so sealed text moved under a
            // different lookup fails to open.
            aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(Salt + "\n" + lookup));
        }
        // The layout is nonce, then ciphertext, then tag. Open slices the data back apart in this
        // same order.
        byte[] packed = new byte[NonceSize + cipher.Length + TagSize];
        nonce.CopyTo(packed, 0);
        cipher.CopyTo(packed, NonceSize);
        tag.CopyTo(packed, NonceSize + cipher.Length);
        return Convert.ToBase64String(packed);
    }

    /// <summary>The address Seal sealed, or null when it does not open or is not an address.</summary>
    public static BandAddress Open(byte[] sealKey, string lookup, string sealedText)
    {
        try
        {
            byte[] packed = Convert.FromBase64String(sealedText);
            // The smallest address that parses is three bytes, for example "a:1", so anything
            // shorter is refused before decrypting.
            if (packed.Length < NonceSize + TagSize + 3) return null;
            ReadOnlySpan<byte> nonce = packed.AsSpan(0, NonceSize);
            ReadOnlySpan<byte> cipher = packed.AsSpan(NonceSize, packed.Length - NonceSize - TagSize);
            ReadOnlySpan<byte> tag = packed.AsSpan(packed.Length - TagSize);
            byte[] plain = new byte[cipher.Length];
            using (var aes = new AesGcm(sealKey, TagSize))
            {
                // Throws CryptographicException on a wrong key, a wrong lookup or altered bytes.
                // That exception becomes null below.
                aes.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(Salt + "\n" + lookup));
            }
            string text = Encoding.UTF8.GetString(plain);
            // The last colon is used, so a host containing colons (an IPv6 literal, for example)
            // keeps all but the port.
            int colon = text.LastIndexOf(':');
            // NumberStyles.None rejects signs and whitespace. The range check keeps the port
            // between 1 and 65535, and an empty host is refused.
            if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port <= 0 || port > 65535)
                return null;
            return new BandAddress { Host = text.Substring(0, colon), Port = port };
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }
}

/// <summary>
/// A band registers where it can be found: under a one-way lookup derived from its code (see
/// BandLookup), with its address sealed, so only the code's own holders can read it back.
///
/// Scheme for the rendezvous authority: ECDSA (P-256) over
/// SHA-256("seltero-announce-v1\n" + "install=" + InstallKey + "\n" + "band=" + BandId + "\n" + "nonce=" + Nonce + "\n" + "lookup=" + Lookup + "\n" + "sealed=" + Sealed + "\n" + "issued=" + ISO-8601 IssuedUtc UTC + "\n"), base64.
/// </summary>
public sealed class BandAnnounceRequest
{
    public string InstallKey { get; set; } = "";
    public string BandId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Lookup { get; set; } = "";
    public string Sealed { get; set; } = "";
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Signature { get; set; } = "";

    public byte[] CanonicalBytes()
    {
        var sb = new StringBuilder();
        // Nonce, lookup and sealed text are all signed, so none of them can be swapped under
        // another band's signature.
        sb.Append("seltero-announce-v1\n");
        sb.Append("install=").Append(InstallKey).Append('\n');
        sb.Append("band=").Append(BandId).Append('\n');
        sb.Append("nonce=").Append(Nonce).Append('\n');
        sb.Append("lookup=").Append(Lookup).Append('\n');
        sb.Append("sealed=").Append(Sealed).Append('\n');
        sb.Append("issued=").Append(IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public bool SignatureValid() => PeerKey.Verify(InstallKey, CanonicalBytes(), Signature);
}

/// <summary>All a peer has to send to find a band by its own code.</summary>
public sealed class BandFindRequest
{
    public string Lookup { get; set; } = "";
}

/// <summary>One address a band member answers on.</summary>
public sealed class BandAddress
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
}

/// <summary>The answer to a BandFindRequest - Ok false and a message when nothing is found behind Lookup.
/// Sealed holds the sealed addresses, which the server cannot read; Addresses is the older, unsealed shape of the same answer.</summary>
public sealed class BandFindReply
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public List<string> Sealed { get; set; } = new();
    /// <summary>
    /// Kept for older peers. Newer peers read Sealed and open each entry with BandLookup.Open.
    /// </summary>
    public List<BandAddress> Addresses { get; set; } = new();
}

/// <summary>The licence server's answer: a licence, or a message saying why not.</summary>
public sealed class LicenceReply
{
    public bool Ok { get; set; }
    public Licence Licence { get; set; }
    public string Message { get; set; } = "";

    /// <summary>What the request still needs, when the answer is no.</summary>
    public string Needs { get; set; } = "";
}

/// <summary>An account's device cap, its count of registered devices, and which account those numbers are for.</summary>
public sealed class AccountReply
{
    public bool Ok { get; set; }
    public int DeviceCap { get; set; }
    public int DevicesUsed { get; set; }
    public string Message { get; set; } = "";
    public string AccountId { get; set; } = "";
}

/// <summary>Where the licence service and the product's pages live.</summary>
public static class LicenceSite
{
    public const string ServiceUrl = "https://seltero.example/api/licence";
    public const string BuyUrl = "https://seltero.example/licence.html";
    public const string AccountUrl = "https://seltero.example/account/";
    public const string DownloadUrl = "https://seltero.example/download.html";
    public const string VersionUrl = "https://seltero.example/downloads/version.json";
}
