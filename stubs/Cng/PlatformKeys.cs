/*
 * Stand-in for the TPM's key storage behind CNG (CngKey, CngProvider, ECDsaCng and their
 * parameters), which Mono does not implement. Only the members DeviceKey.cs calls. P-256 keys are
 * kept per user as files under the stand-in's own folder, one per provider and key name; key
 * creation, signing and public-key export are done by BouncyCastle.
 */
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    sealed class CngProvider
    {
        internal CngProvider(string provider) { Provider = provider; }
        internal string Provider { get; }
    }

    sealed class CngAlgorithm
    {
        internal static readonly CngAlgorithm ECDsaP256 = new CngAlgorithm();
        internal static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    sealed class CngKeyBlobFormat
    {
        internal static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    enum CngExportPolicies { None }

    enum CngKeyUsages { Signing }

    sealed class CngKeyCreationParameters
    {
        internal CngProvider Provider { get; set; }
        internal CngExportPolicies ExportPolicy { get; set; }
        internal CngKeyUsages KeyUsage { get; set; }
    }

    sealed class CngKey : IDisposable
    {
        static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        internal readonly ECPrivateKeyParameters Key;

        CngKey(BigInteger secret)
        {
            Key = new ECPrivateKeyParameters(secret, new ECDomainParameters(Curve));
        }

        static string FileOf(string name, CngProvider provider)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "tpm-standin", provider.Provider, name + ".key");
        }

        internal static bool Exists(string name, CngProvider provider) { return File.Exists(FileOf(name, provider)); }

        internal static CngKey Open(string name, CngProvider provider)
        {
            try { return new CngKey(new BigInteger(File.ReadAllText(FileOf(name, provider)).Trim(), 16)); }
            catch (IOException error) { throw new CryptographicException(error.Message); }
        }

        /// <summary>
        /// Ignores the algorithm, the export policy and the key usage, and always makes a P-256 key
        /// whose private scalar is written as hex text to a file, whereas CNG keeps a key created
        /// with export policy None from being exported.
        /// </summary>
        internal static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters parameters)
        {
            var file = FileOf(name, parameters.Provider);
            var secret = new BigInteger(256, new SecureRandom()).Mod(Curve.N.Subtract(BigInteger.One)).Add(BigInteger.One);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var output = new FileStream(file, FileMode.CreateNew))
                using (var writer = new StreamWriter(output, Encoding.ASCII)) writer.Write(secret.ToString(16));
            }
            catch (IOException error) { throw new CryptographicException(error.Message); }
            return new CngKey(secret);
        }

        /// <summary>
        /// The format argument is ignored; the blob is always the P-256 public layout of magic, key
        /// length, X and Y.
        /// </summary>
        internal byte[] Export(CngKeyBlobFormat format)
        {
            var point = Curve.G.Multiply(Key.D).Normalize();
            return Arrays.ConcatenateAll(Encoding.ASCII.GetBytes("ECS1"), BitConverter.GetBytes(32u),
                BigIntegers.AsUnsignedByteArray(32, point.AffineXCoord.ToBigInteger()),
                BigIntegers.AsUnsignedByteArray(32, point.AffineYCoord.ToBigInteger()));
        }

        public void Dispose() { }
    }

    sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;
        internal ECDsaCng(CngKey key) { this.key = key; }
        /// <summary>
        /// Never read here; SignData always hashes with SHA-256, whereas ECDsaCng uses this
        /// property.
        /// </summary>
        internal CngAlgorithm HashAlgorithm { get; set; }

        /// <summary>SHA-256 ECDSA with a deterministic nonce, returned as r and s of 32 bytes each.</summary>
        internal byte[] SignData(byte[] data)
        {
            var digest = new Sha256Digest();
            var hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, key.Key);
            var rs = signer.GenerateSignature(hash);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
        }

        public void Dispose() { }
    }
}
