// Stand-in for the Windows CNG types LicenseCore uses to sign and check licence keys
// (CngKey, ECDsaCng). Mono's System.Core declares them but every call throws
// NotImplementedException, so off Windows these types of the same names take their place
// (CS0436 is suppressed in the csproj) and hand ECDSA P-256 / SHA-256 to BouncyCastle.
// Only the members LicenseCore calls exist; keys and signatures use the Windows formats, so
// keys issued on Windows check here and the other way round.
#if STANDIN
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BigInt = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    internal sealed class CngKeyBlobFormat
    {
        // The BCRYPT_ECCKEY_BLOB magic of each format: "ECS1" public, "ECS2" private (P-256).
        internal readonly uint Magic;
        CngKeyBlobFormat(uint magic) { Magic = magic; }
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat(0x31534345);
        public static readonly CngKeyBlobFormat EccPrivateBlob = new CngKeyBlobFormat(0x32534345);
    }

    internal sealed class CngAlgorithm
    {
        // Only SHA-256 exists: it is the only hash LicenseCore sets, so ECDsaCng always uses it.
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    internal sealed class CngKey : IDisposable
    {
        internal ECPublicKeyParameters Public;
        internal ECPrivateKeyParameters Private;   // null for a public blob

        /// <summary>Reads a BCRYPT_ECCKEY_BLOB: magic, cbKey = 32 (both little-endian), X, Y and for the private form D, each 32 bytes big-endian.</summary>
        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            int parts = format == CngKeyBlobFormat.EccPrivateBlob ? 3 : 2;
            if (blob == null || blob.Length != 8 + 32 * parts || BitConverter.ToUInt32(blob, 0) != format.Magic || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("The key blob is not a P-256 " + (parts == 3 ? "private" : "public") + " key.");
            try
            {
                X9ECParameters x9 = ECNamedCurveTable.GetByName("secp256r1");
                var dom = new ECDomainParameters(x9);
                // The uncompressed point encoding is 04 || X || Y; DecodePoint rejects a point off the curve.
                byte[] enc = new byte[65];
                enc[0] = 4;
                Array.Copy(blob, 8, enc, 1, 64);
                var k = new CngKey();
                k.Public = new ECPublicKeyParameters(x9.Curve.DecodePoint(enc), dom);
                if (parts == 3) k.Private = new ECPrivateKeyParameters(new BigInt(1, blob, 72, 32), dom);
                return k;
            }
            catch (ArgumentException ex) { throw new CryptographicException("The key blob holds an invalid P-256 key: " + ex.Message); }
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;
        public ECDsaCng(CngKey key) { this.key = key; }
        public CngAlgorithm HashAlgorithm { get; set; }

        // "PLAIN-ECDSA" encodes the signature as CNG does: r || s, 32 bytes each, big-endian.
        static ISigner Signer(bool sign, ICipherParameters k)
        {
            ISigner s = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            s.Init(sign, k);
            return s;
        }

        public byte[] SignData(byte[] data)
        {
            if (key.Private == null) throw new CryptographicException("The key has no private part.");
            ISigner s = Signer(true, new ParametersWithRandom(key.Private, new SecureRandom()));
            s.BlockUpdate(data, 0, data.Length);
            return s.GenerateSignature();
        }

        public bool VerifyData(byte[] data, byte[] signature)
        {
            // A signature of the wrong size or with r or s out of range is simply not genuine.
            if (signature == null || signature.Length != 64) return false;
            try
            {
                ISigner s = Signer(false, key.Public);
                s.BlockUpdate(data, 0, data.Length);
                return s.VerifySignature(signature);
            }
            catch (Exception) { return false; }
        }

        public void Dispose() { }
    }
}
#endif
