/*
 * Tests licence checking, band licence coverage, the sync gate, peer ids and signatures, signed
 * requests, sealed band addresses, plan prices and the JSON wire form. Every test calls the
 * LicenceCheck, PeerKey, BandLookup and WireJson services directly with keys and documents it
 * builds itself. The constructor sets the trusted issuer key before each test. Signed builds a
 * personal licence, applies the requested change and only then signs it, so the change is covered
 * by the signature. The invalidity tests therefore alter fields after signing.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using SelteRo.Models;
using SelteRo.Services;
using Xunit;

namespace SelteRo.Tests;

/// <summary>
/// One class, so the tests that trust their own issuer key never run in parallel: the trusted key is
/// process-wide.
/// </summary>
public class SecurityTests
{
    /// <summary>
    /// Issuer and Other are static, so all tests share them. Other serves as a wrong subject key, a
    /// seat key and, in one test, a replacement issuer.
    /// </summary>
    private static readonly ECDsa Issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly ECDsa Other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Captured once for the whole run, so every test compares against the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// A new instance is created for each test, so each test signs with its own subject key.
    /// </summary>
    private readonly ECDsa subject = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Runs before every test and resets trust to Issuer. This matters because
    /// AnswerCachedUnderAnOldIssuerKeyIsNotReused switches trust to Other.
    /// </summary>
    public SecurityTests() => LicenceCheck.TrustForTesting(Public(Issuer));

    /// <summary>
    /// Keys are passed around as base64 SubjectPublicKeyInfo, the same form LicenceCheck and
    /// PeerKey receive.
    /// </summary>
    private static string Public(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// SignData without a format argument produces the fixed-length IEEE P1363 form.
    /// PeerIdAndSignatures shows that PeerKey.Verify refuses the DER form of the same signature.
    /// </summary>
    private static string Sign(ECDsa key, byte[] data) => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));

    /// <summary>A paid personal licence for this test's subject, changed as asked, then signed by the issuer.</summary>
    private Licence Signed(Action<Licence> change = null)
    {
        // Defaults are a paid licence for this test's subject that expires thirty days after Now.
        // IssuedUtc is left at its default unless a change sets it.
        var licence = new Licence { SubjectKey = Public(subject), Kind = LicenceKind.Paid, AccountId = "account", ExpiresUtc = Now.AddDays(30) };
        change?.Invoke(licence);
        // The signature covers CanonicalBytes as they stand at this point, so any later edit to a
        // signed field must make the check fail.
        licence.Signature = Sign(Issuer, licence.CanonicalBytes());
        return licence;
    }

    [Fact]
    public void PersonalLicenceCheck()
    {
        string me = Public(subject);
        Licence licence = Signed();
        Assert.Equal(LicenceState.Paid, LicenceCheck.Check(licence, me, Now));
        Assert.Equal(LicenceState.Trial, LicenceCheck.Check(Signed(l => l.Kind = LicenceKind.Trial), me, Now));
        // Passing ExpiresUtc itself as the time yields Expired, so the expiry instant is not
        // included in the valid period.
        Assert.Equal(LicenceState.Expired, LicenceCheck.Check(licence, me, licence.ExpiresUtc));
        Assert.Equal(LicenceState.Invalid, LicenceCheck.Check(licence, Public(Other), Now));
        Assert.Equal(LicenceState.None, LicenceCheck.Check(null, me, Now));
        // A licence with no signature is treated as no licence (None) rather than as Invalid.
        Assert.Equal(LicenceState.None, LicenceCheck.Check(new Licence { SubjectKey = me }, me, Now));
    }

    [Theory]
    [InlineData("subject"), InlineData("account"), InlineData("kind"), InlineData("issued"), InlineData("expires")]
    [InlineData("band"), InlineData("members"), InlineData("seat")]
    public void AnySignedFieldChangedAfterSigningIsInvalid(string field)
    {
        string me = Public(subject);
        // Band, member count and seat are all given non-default values so that each theory case
        // has something to alter.
        Licence licence = Signed(l => { l.Kind = LicenceKind.Trial; l.BandId = "class"; l.MaxMembers = 50; l.SeatKey = Public(Other); });
        Assert.Equal(LicenceState.Trial, LicenceCheck.Check(licence, me, Now));
        switch (field)
        {
            // The checked key moves with the subject, so the failure can come only from the
            // signature and not from a subject mismatch.
            case "subject": licence.SubjectKey = licence.SeatKey; me = licence.SeatKey; break;
            case "account": licence.AccountId = "another"; break;
            case "kind": licence.Kind = LicenceKind.Paid; break;
            // The test expects even a one-tick shift in the issue time to break the signature.
            case "issued": licence.IssuedUtc = licence.IssuedUtc.AddTicks(1); break;
            case "expires": licence.ExpiresUtc = licence.ExpiresUtc.AddDays(365); break;
            // Clearing the band or the seat to an empty string must also fail, so an empty value
            // is signed differently from a set one.
            case "band": licence.BandId = ""; break;
            case "members": licence.MaxMembers = 500; break;
            case "seat": licence.SeatKey = ""; break;
        }
        Assert.Equal(LicenceState.Invalid, LicenceCheck.Check(licence, me, Now));
    }

    [Fact]
    public void ClassroomLicenceServesItsSeatAndABandLicenceDoesNot()
    {
        string seat = Public(Other);
        // The two licences differ in band id and member count. The test expects only the first one
        // to serve its seat key.
        Licence classroom = Signed(l => { l.BandId = "class"; l.MaxMembers = 11; l.SeatKey = seat; });
        Assert.Equal(LicenceState.Paid, LicenceCheck.Check(classroom, seat, Now));
        Licence band = Signed(l => { l.BandId = "band"; l.MaxMembers = 10; l.SeatKey = seat; });
        Assert.Equal(LicenceState.Invalid, LicenceCheck.Check(band, seat, Now));
    }

    [Fact]
    public void AnswerCachedUnderAnOldIssuerKeyIsNotReused()
    {
        Licence licence = Signed();
        Assert.Equal(LicenceState.Paid, LicenceCheck.Check(licence, Public(subject), Now));
        // The same licence was Paid a moment ago. After trust moves to Other it must come back
        // Invalid, so a result obtained under the earlier key is not reused.
        LicenceCheck.TrustForTesting(Public(Other));
        Assert.Equal(LicenceState.Invalid, LicenceCheck.Check(licence, Public(subject), Now));
    }

    [Fact]
    public void BandLicenceCoversUpToItsMaxMembers()
    {
        string owner = Public(subject);
        Licence band = Signed(l => { l.BandId = "band"; l.MaxMembers = 10; });
        Assert.Equal(LicenceState.Paid, LicenceCheck.CheckBand(band, "band", owner, Now));
        // The member limit is inclusive: 10 members fit a licence for 10, and 11 do not, with the
        // reason giving both counts.
        Assert.True(LicenceCheck.CoversBand(band, "band", owner, 10, Now, out string reason));
        Assert.Equal("", reason);
        Assert.False(LicenceCheck.CoversBand(band, "band", owner, 11, Now, out reason));
        Assert.Equal("the band license covers 10 members and this band has 11", reason);
    }

    [Fact]
    public void BandLicenceRefusals()
    {
        string owner = Public(subject);
        Licence band = Signed(l => { l.BandId = "band"; l.MaxMembers = 10; });
        Assert.Equal(LicenceState.Invalid, LicenceCheck.CheckBand(band, "another band", owner, Now));
        // A personal licence with no band id is refused even when the requested band id is empty.
        // A band id without a member count, which stays at its default, is refused too.
        Assert.Equal(LicenceState.Invalid, LicenceCheck.CheckBand(Signed(), "", owner, Now));
        Assert.Equal(LicenceState.Invalid, LicenceCheck.CheckBand(Signed(l => l.BandId = "band"), "band", owner, Now));

        // Expiry, a wrong owner and a missing licence each produce their own reason text.
        Assert.False(LicenceCheck.CoversBand(band, "band", owner, 1, band.ExpiresUtc, out string reason));
        Assert.Equal("the band license has expired", reason);
        Assert.False(LicenceCheck.CoversBand(band, "band", Public(Other), 1, Now, out reason));
        Assert.Equal("the band license does not check out", reason);
        Assert.False(LicenceCheck.CoversBand(null, "band", owner, 1, Now, out reason));
        Assert.Equal("the band has no band license", reason);
    }

    [Fact]
    public void SyncGate()
    {
        string me = Public(subject);
        Assert.True(LicenceCheck.PeerMaySync(Signed(), me, out string reason));
        Assert.Equal("", reason);
        // PeerMaySync takes no time argument, so this expiry is set a day before the real clock
        // rather than relative to Now.
        Assert.False(LicenceCheck.PeerMaySync(Signed(l => l.ExpiresUtc = DateTimeOffset.UtcNow.AddDays(-1)), me, out reason));
        Assert.Equal("their license has expired", reason);
        Assert.False(LicenceCheck.PeerMaySync(Signed(), Public(Other), out reason));
        Assert.Equal("their license does not check out", reason);
        Assert.False(LicenceCheck.PeerMaySync(null, me, out reason));
        Assert.Equal("they have no license", reason);
    }

    [Fact]
    public void PeerIdAndSignatures()
    {
        byte[] key = subject.ExportSubjectPublicKeyInfo();
        string id = PeerKey.PeerIdFor(key);
        // An id is 32 lowercase hex characters. Raw bytes and their base64 form give the same id,
        // and text that is not base64 gives an empty string.
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, PeerKey.PeerIdFor(Convert.ToBase64String(key)));
        Assert.Equal("", PeerKey.PeerIdFor("not base64!"));

        byte[] data = { 1, 2, 3 };
        string signature = Sign(subject, data);
        Assert.True(PeerKey.Verify(Public(subject), data, signature));
        // Covers an empty key, text that is not base64, base64 that is not a key, and a valid but
        // different key.
        foreach (string wrongKey in new[] { "", "not base64!", "AAAA", Public(Other) })
            Assert.False(PeerKey.Verify(wrongKey, data, signature));
        string der = Convert.ToBase64String(subject.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(PeerKey.Verify(Public(subject), data, der));
    }

    [Fact]
    public void SignedRequestsCheckOutUntilChangedAndOnlyAsTheirOwnKind()
    {
        string me = Public(subject);
        DateTimeOffset issued = Now;
        var refresh = new RefreshRequest { InstallKey = me, IssuedUtc = issued };
        var bandRefresh = new RefreshRequest { InstallKey = me, BandId = "band", IssuedUtc = issued };
        var trial = new TrialRequest { InstallKey = me, BandId = "band", Nonce = "n", IssuedUtc = issued };
        var seat = new SeatRequest { InstallKey = me, BandId = "band", SeatKey = "n", IssuedUtc = issued };
        var announce = new BandAnnounceRequest { InstallKey = me, BandId = "band", Nonce = "n", Lookup = "l", Sealed = "s", IssuedUtc = issued };
        refresh.Signature = Sign(subject, refresh.CanonicalBytes());
        bandRefresh.Signature = Sign(subject, bandRefresh.CanonicalBytes());
        trial.Signature = Sign(subject, trial.CanonicalBytes());
        seat.Signature = Sign(subject, seat.CanonicalBytes());
        announce.Signature = Sign(subject, announce.CanonicalBytes());
        Assert.True(refresh.SignatureValid() && bandRefresh.SignatureValid() && trial.SignatureValid() && seat.SignatureValid() && announce.SignatureValid());

        // Another kind's signature, made by the same key over the same values.
        Assert.False(new RefreshRequest { InstallKey = me, BandId = "band", IssuedUtc = issued, Signature = trial.Signature }.SignatureValid());
        // Each signature is reused on a request of another kind carrying the same values and must
        // fail, so the kind is part of the signed bytes.
        Assert.False(new TrialRequest { InstallKey = me, BandId = "band", Nonce = "n", IssuedUtc = issued, Signature = seat.Signature }.SignatureValid());
        Assert.False(new SeatRequest { InstallKey = me, BandId = "band", SeatKey = "n", IssuedUtc = issued, Signature = bandRefresh.Signature }.SignatureValid());
        Assert.False(new BandAnnounceRequest { InstallKey = me, BandId = "band", Nonce = "n", IssuedUtc = issued, Signature = trial.Signature }.SignatureValid());

        // One signed field changes on each request, and every one must then fail.
        refresh.IssuedUtc = issued.AddTicks(1);
        bandRefresh.BandId = "another";
        trial.Nonce = "m";
        seat.SeatKey = "m";
        announce.Sealed = "t";
        Assert.False(refresh.SignatureValid() || bandRefresh.SignatureValid() || trial.SignatureValid() || seat.SignatureValid() || announce.SignatureValid());
    }

    [Fact]
    public void BandAddressOpensOnlyUnderItsOwnCode()
    {
        (string lookup, byte[] key) = BandLookup.Derive("code one");
        // The lookup is 64 lowercase hex characters, and Key returns the same lookup that Derive
        // does for a given code.
        Assert.Matches("^[0-9a-f]{64}$", lookup);
        Assert.Equal(lookup, BandLookup.Key("code one"));
        (string otherLookup, byte[] otherKey) = BandLookup.Derive("code two");
        Assert.NotEqual(lookup, otherLookup);

        BandAddress address = BandLookup.Open(key, lookup, BandLookup.Seal(key, lookup, "::1", 4000));
        Assert.Equal(("::1", 4000), (address.Host, address.Port));

        string sealedText = BandLookup.Seal(key, lookup, "host", 4000);
        // Opening with another code's key or another lookup fails, so the lookup is bound into the
        // sealed text along with the key.
        Assert.Null(BandLookup.Open(otherKey, lookup, sealedText));
        Assert.Null(BandLookup.Open(key, otherLookup, sealedText));
        byte[] altered = Convert.FromBase64String(sealedText);
        // Flipping a single bit must make Open return null, so the sealed text is authenticated
        // and not just encrypted.
        altered[13] ^= 1;
        Assert.Null(BandLookup.Open(key, lookup, Convert.ToBase64String(altered)));
        Assert.Null(BandLookup.Open(key, lookup, Convert.ToBase64String(new byte[30])));
        Assert.Null(BandLookup.Open(key, lookup, "not base64!"));
        // Seal accepts port 0 and an empty host, but Open turns such addresses down.
        Assert.Null(BandLookup.Open(key, lookup, BandLookup.Seal(key, lookup, "host", 0)));
        Assert.Null(BandLookup.Open(key, lookup, BandLookup.Seal(key, lookup, "", 4000)));
    }

    [Fact]
    public void PlansStateTheirPrices()
    {
        // The price strings are asserted exactly, so any change to a plan's prices must update
        // these expectations.
        Assert.Equal("$1.99 a month or $21.50 a year", LicencePlans.Personal.PriceText);
        Assert.Equal("$3.99 a month or $43 a year", LicencePlans.Band.PriceText);
        Assert.Equal("$5.99 a month or $65 a year", LicencePlans.Classroom.PriceText);
    }

    [Fact]
    public void WireFormReadsBackAndStillChecks()
    {
        Licence licence = Signed(l => { l.BandId = "band"; l.MaxMembers = 5; });
        string json = JsonSerializer.Serialize(new LicenceReply { Ok = true, Licence = licence }, WireJson.Options);
        // The space after the colon and the enum name show that WireJson.Options writes indented
        // JSON with enums as names. Computed properties are left out of the output.
        Assert.Contains("\"Kind\": \"Paid\"", json);
        foreach (string computed in new[] { "SubjectPeerId", "IsTrial", "IsBand", "IsClassroom" })
            Assert.DoesNotContain(computed, json);
        // Lowercasing the property name checks that reading matches property names without regard
        // to case. The licence still checks after the round trip, so its signed values survive
        // serialization.
        LicenceReply reply = JsonSerializer.Deserialize<LicenceReply>(json.Replace("\"Licence\"", "\"licence\""), WireJson.Options);
        Assert.Equal(LicenceState.Paid, LicenceCheck.CheckBand(reply.Licence, "band", Public(subject), Now));

        (string lookup, byte[] key) = BandLookup.Derive("code one");
        // Sealed is filled by a collection initializer, so a new BandFindReply already holds a
        // list to add to.
        var find = new BandFindReply { Ok = true, Sealed = { BandLookup.Seal(key, lookup, "localhost", 4000) } };
        BandFindReply found = JsonSerializer.Deserialize<BandFindReply>(JsonSerializer.Serialize(find, WireJson.Options), WireJson.Options);
        Assert.Equal("localhost", BandLookup.Open(key, lookup, found.Sealed[0]).Host);
    }
}
