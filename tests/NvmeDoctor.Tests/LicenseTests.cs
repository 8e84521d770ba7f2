/*
 * Tests LicenseCore's sign-and-validate round trip with a P-256 pair that BouncyCastle generates
 * on each run. The static constructor packs the pair into the byte blobs LicenseCore takes, and
 * Key signs a payload for a given machine ID. The facts check machine binding, expiry, lifetime
 * keys, tampering and malformed keys. A last fact checks that AppLicense refuses a key signed with
 * the test's key.
 */
using System;
using System.Text;
using NvmeDoctor;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

public class LicenseTests
{
    // The test's own P-256 pair as Windows ECS1 (public) / ECS2 (private) blobs; the program's
    // own key is never involved in signing.
    static readonly byte[] Pub, Priv;
    /// <summary>
    /// Serves both as the payload's expiry and as the "now" passed to Validate, so a key checked on
    /// this day is still valid.
    /// </summary>
    static readonly DateTime Expiry = new DateTime(2031, 6, 30);

    static LicenseTests()
    {
        var g = new ECKeyPairGenerator();
        // secp256r1 is the P-256 curve.
        g.Init(new ECKeyGenerationParameters(new ECDomainParameters(ECNamedCurveTable.GetByName("secp256r1")), new SecureRandom()));
        var kp = g.GenerateKeyPair();
        // Normalize gives affine coordinates, so X and Y can be read out as integers.
        var q = ((ECPublicKeyParameters)kp.Public).Q.Normalize();
        Pub = Blob(0x31534345, q.AffineXCoord.ToBigInteger(), q.AffineYCoord.ToBigInteger());
        Priv = Blob(0x32534345, q.AffineXCoord.ToBigInteger(), q.AffineYCoord.ToBigInteger(), ((ECPrivateKeyParameters)kp.Private).D);
    }

    // Magic and cbKey little-endian, then each value big-endian, left-padded to 32 bytes.
    static byte[] Blob(int magic, params Org.BouncyCastle.Math.BigInteger[] v)
    {
        // Each value takes 32 bytes, so the public blob is 8 + 64 = 72 bytes and the private one 8
        // + 96 = 104.
        byte[] b = new byte[8 + 32 * v.Length];
        BitConverter.GetBytes(magic).CopyTo(b, 0);
        BitConverter.GetBytes(32).CopyTo(b, 4);
        for (int i = 0; i < v.Length; i++)
        {
            byte[] x = v[i].ToByteArrayUnsigned();
            // ToByteArrayUnsigned drops leading zeros; a 31-byte value is copied one byte in,
            // leaving a zero pad byte in front.
            x.CopyTo(b, 8 + 32 * i + 32 - x.Length);
        }
        return b;
    }

    static string Key(string machineId)
    {
        return LicenseCore.Sign(Priv, LicenseCore.BuildPayload(machineId, "Ada Lovelace", Expiry, new DateTime(2025, 1, 15)));
    }

    [Fact]
    public void SignedKeyValidatesOnlyForItsMachineUntilExpiry()
    {
        // The key is issued for a lower-case ID and checked with the upper-case one; it still
        // validates, and errors show the ID upper-cased.
        string key = Key("ab12-cd34-ef56-7890");
        LicenseInfo ok = LicenseCore.Validate(key, Pub, "AB12-CD34-EF56-7890", Expiry);
        Assert.True(ok.Valid, ok.Error);
        Assert.Equal("Ada Lovelace", ok.Customer);

        LicenseInfo r = LicenseCore.Validate(key, Pub, "0000-0000-0000-0000", Expiry);
        Assert.False(r.Valid);
        Assert.Equal("This license was issued for another PC (Machine ID AB12-CD34-EF56-7890).", r.Error);

        // Valid on the expiry day itself, refused the day after.
        r = LicenseCore.Validate(key, Pub, "AB12-CD34-EF56-7890", Expiry.AddDays(1));
        Assert.False(r.Valid);
        Assert.Equal("This license expired on 2031-06-30.", r.Error);

        // A null expiry makes a lifetime key, which still validates at a far later date.
        string lifetime = LicenseCore.Sign(Priv, LicenseCore.BuildPayload("AB12-CD34-EF56-7890", "Ada", null, new DateTime(2025, 1, 15)));
        Assert.True(LicenseCore.Validate(lifetime, Pub, "AB12-CD34-EF56-7890", new DateTime(2099, 1, 1)).Lifetime);
    }

    [Fact]
    public void TamperedOrMalformedKeysAreRefused()
    {
        // A key is three dot-separated parts; the middle one is the base64url payload.
        string[] p = Key("AB12-CD34-EF56-7890").Split('.');
        byte[] payload = LicenseCore.FromB64Url(p[1]);
        // Flipping one payload bit leaves the signature part untouched, so only the signature
        // check can catch it.
        payload[payload.Length - 1] ^= 1;   // the issue date's last digit
        LicenseInfo r = LicenseCore.Validate(p[0] + "." + LicenseCore.B64Url(payload) + "." + p[2], Pub, "AB12-CD34-EF56-7890", Expiry);
        Assert.False(r.Valid);
        Assert.Equal("The license key is not genuine (signature check failed).", r.Error);

        // Empty text, no dots, another prefix and a missing signature part all fail the format
        // check before any decoding.
        foreach (string bad in new[] { "", "hello", "NVD2." + p[1] + "." + p[2], p[0] + "." + p[1] })
            Assert.Equal("This is not a valid NVMe Doctor license key.", LicenseCore.Validate(bad, Pub, "AB12-CD34-EF56-7890", Expiry).Error);
        // A single base64url character cannot be decoded, so this fails as unreadable rather than
        // as badly formed.
        r = LicenseCore.Validate(p[0] + ".A." + p[2], Pub, "AB12-CD34-EF56-7890", Expiry);
        Assert.StartsWith("The license key could not be read: ", r.Error);

        // An empty signature on a short payload is refused by the signature check, not by parsing
        // the payload.
        string unsigned = p[0] + "." + LicenseCore.B64Url(Encoding.UTF8.GetBytes("NVD1|x")) + ".";
        Assert.Equal("The license key is not genuine (signature check failed).", LicenseCore.Validate(unsigned, Pub, "AB12-CD34-EF56-7890", Expiry).Error);
    }

    [Fact]
    public void AppLicenseRefusesAKeyNotSignedByTheProgramsKey()
    {
        // Valid for this PC under the test's key, so only the signature can fail.
        LicenseInfo r = AppLicense.Activate(Key(AppLicense.MachineId));
        Assert.False(r.Valid);
        Assert.Equal("The license key is not genuine (signature check failed).", r.Error);
        // A failed activation leaves the program out of Pro mode.
        Assert.False(AppLicense.IsPro);
    }
}
