/*
 * Tests the Catalog.HybridCrypto signers, verifiers, profile registry, SHA-512 digest and hybrid
 * KEM, checking them against keys made directly with NSec and .NET's MLDsa, SlhDsa and MLKem
 * types. Verifiers are expected to return false for a wrong message or a shortened key or
 * signature, and to throw UnsupportedProfileException when given a profile they do not serve.
 * Signers throw CryptographicException on seeds of the wrong length. The KEM tests send an
 * envelope through the wire format and back, and check its length, version and field-size guards.
 */
using System.Security.Cryptography;
using Catalog.HybridCrypto;
using Catalog.HybridCrypto.Kem;
using NSec.Cryptography;

namespace Security.Tests;

public class HybridCryptoTests
{
    private static readonly byte[] Message = "anchor me"u8.ToArray();

    [Fact]
    public void Ed25519_signs_and_verifies_and_refuses_bad_input()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        // NSec derives the public key from the raw 32-byte seed separately from the signer under
        // test, so a passing verify checks the two against each other.
        using var key = NSec.Cryptography.Key.Import(SignatureAlgorithm.Ed25519, seed, KeyBlobFormat.RawPrivateKey);
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var signature = new Ed25519Signer().Sign(Message, seed, SigningProfiles.Ed25519);
        var verifier = new Ed25519SignatureVerifier();

        Assert.True(verifier.Verify(Message, signature, publicKey, SigningProfiles.Ed25519));
        Assert.False(verifier.Verify("other"u8, signature, publicKey, SigningProfiles.Ed25519));
        // Keys or signatures one byte short of 32 or 64 give false rather than an exception.
        Assert.False(verifier.Verify(Message, signature, publicKey[..31], SigningProfiles.Ed25519));
        Assert.False(verifier.Verify(Message, signature[..63], publicKey, SigningProfiles.Ed25519));
        // A profile mismatch throws instead of returning false.
        Assert.Throws<UnsupportedProfileException>(() => verifier.Verify(Message, signature, publicKey, SigningProfiles.MlDsa65));
        Assert.Throws<UnsupportedProfileException>(() => new Ed25519Signer().Sign(Message, seed, SigningProfiles.MlDsa44));
        // A 64-byte private key is refused; the signer accepts only the 32-byte seed.
        Assert.Throws<CryptographicException>(() => new Ed25519Signer().Sign(Message, new byte[64], SigningProfiles.Ed25519));
    }

    [Theory]
    [InlineData("ML-DSA-44")]
    [InlineData("ML-DSA-65")]
    [InlineData("ML-DSA-87")]
    public void MlDsa_signs_and_verifies_each_parameter_set(string parameterSet)
    {
        var profile = new SigningProfile("ML-DSA", parameterSet);
        var algorithm = parameterSet switch { "ML-DSA-44" => MLDsaAlgorithm.MLDsa44, "ML-DSA-65" => MLDsaAlgorithm.MLDsa65, _ => MLDsaAlgorithm.MLDsa87 };
        var seed = RandomNumberGenerator.GetBytes(32);
        // .NET expands the 32-byte ML-DSA seed into the key pair, giving a public key derived
        // apart from MlDsaSigner.
        using var key = MLDsa.ImportMLDsaPrivateSeed(algorithm, seed);
        var publicKey = key.ExportMLDsaPublicKey();

        var signature = new MlDsaSigner().Sign(Message, seed, profile);

        Assert.True(new MlDsaSignatureVerifier().Verify(Message, signature, publicKey, profile));
        Assert.False(new MlDsaSignatureVerifier().Verify("other"u8, signature, publicKey, profile));
        // Dropping the first byte of the signature makes verification fail.
        Assert.False(new MlDsaSignatureVerifier().Verify(Message, signature[1..], publicKey, profile));
    }

    [Fact]
    public void MlDsa_refuses_unknown_parameter_sets_and_bad_seeds()
    {
        var unknown = new SigningProfile("ML-DSA", "ML-DSA-99");
        // Even 1-byte inputs throw UnsupportedProfileException here, so the parameter set is
        // checked before any length.
        Assert.Throws<UnsupportedProfileException>(() => new MlDsaSignatureVerifier().Verify(Message, new byte[1], new byte[1], unknown));
        Assert.Throws<UnsupportedProfileException>(() => new MlDsaSigner().Sign(Message, new byte[32], unknown));
        // A 31-byte seed is refused.
        Assert.Throws<CryptographicException>(() => new MlDsaSigner().Sign(Message, new byte[31], SigningProfiles.MlDsa65));
    }

    /// <summary>
    /// Only verification is tested for these sets; the signatures come from .NET's SlhDsa keys.
    /// </summary>
    public static TheoryData<string> SlhDsaSets => new()
    {
        SigningParameterSets.SlhDsaSha2_128s, SigningParameterSets.SlhDsaSha2_128f, SigningParameterSets.SlhDsaSha2_192s,
        SigningParameterSets.SlhDsaShake128s, SigningParameterSets.SlhDsaShake128f,
    };

    [Theory]
    [MemberData(nameof(SlhDsaSets))]
    public void SlhDsa_verifies_each_parameter_set(string parameterSet)
    {
        var algorithm = parameterSet switch
        {
            "SLH-DSA-SHA2-128s" => SlhDsaAlgorithm.SlhDsaSha2_128s,
            "SLH-DSA-SHA2-128f" => SlhDsaAlgorithm.SlhDsaSha2_128f,
            "SLH-DSA-SHA2-192s" => SlhDsaAlgorithm.SlhDsaSha2_192s,
            "SLH-DSA-SHAKE-128s" => SlhDsaAlgorithm.SlhDsaShake128s,
            _ => SlhDsaAlgorithm.SlhDsaShake128f,
        };
        using var key = SlhDsa.GenerateKey(algorithm);
        var signature = key.SignData(Message);
        var profile = new SigningProfile("SLH-DSA", parameterSet);
        var verifier = new SlhDsaSignatureVerifier();

        Assert.True(verifier.Verify(Message, signature, key.ExportSlhDsaPublicKey(), profile));
        Assert.False(verifier.Verify("other"u8, signature, key.ExportSlhDsaPublicKey(), profile));
        // SHA2-256f is not one of the listed sets, and the verifier refuses it.
        Assert.Throws<UnsupportedProfileException>(() => verifier.Verify(Message, signature, key.ExportSlhDsaPublicKey(),
            new SigningProfile("SLH-DSA", "SLH-DSA-SHA2-256f")));
    }

    [Fact]
    public void Hybrid_key_signs_and_both_halves_must_verify()
    {
        var (publicKey, seed) = HybridKeyGenerator.Generate();
        Assert.Equal(HybridKeyGenerator.CombinedPublicKeySize, publicKey.Length);
        Assert.Equal(HybridKeyGenerator.CombinedSeedSize, seed.Length);
        var fingerprint = HybridKeyGenerator.ComputeFingerprint(publicKey);
        // The fingerprint is 128 lowercase hex characters, which is 64 bytes, and it equals the
        // hex form of ComputeFingerprintBytes.
        Assert.Matches("^[0-9a-f]{128}$", fingerprint);
        Assert.Equal(fingerprint, Convert.ToHexStringLower(HybridKeyGenerator.ComputeFingerprintBytes(publicKey)));

        var signature = new HybridEd25519MlDsa65Signer().Sign(Message, seed, SigningProfiles.HybridEd25519MlDsa65);
        var verifier = new HybridEd25519MlDsa65SignatureVerifier();
        Assert.Equal(HybridEd25519MlDsa65Signer.CombinedSignatureSize, signature.Length);
        Assert.True(verifier.Verify(Message, signature, publicKey, SigningProfiles.HybridEd25519MlDsa65));

        // Flipping the first byte and, separately, the last byte must each make verification fail,
        // as the test name says both halves are checked.
        var badEd = (byte[])signature.Clone();
        badEd[0] ^= 1;
        var badMl = (byte[])signature.Clone();
        badMl[^1] ^= 1;
        Assert.False(verifier.Verify(Message, badEd, publicKey, SigningProfiles.HybridEd25519MlDsa65));
        Assert.False(verifier.Verify(Message, badMl, publicKey, SigningProfiles.HybridEd25519MlDsa65));
        Assert.False(verifier.Verify(Message, signature, publicKey[1..], SigningProfiles.HybridEd25519MlDsa65));
        Assert.Throws<UnsupportedProfileException>(() => verifier.Verify(Message, signature, publicKey, SigningProfiles.Ed25519));
        // A seed one byte short is refused.
        Assert.Throws<CryptographicException>(() => new HybridEd25519MlDsa65Signer().Sign(Message, seed[1..], SigningProfiles.HybridEd25519MlDsa65));
    }

    [Fact]
    public void Profile_registry_dispatches_by_profile()
    {
        var registry = new CryptoProfileRegistry();
        registry.Register(SigningProfiles.HybridEd25519MlDsa65, new HybridEd25519MlDsa65SignatureVerifier());
        // Registering the same profile twice throws ArgumentException.
        Assert.Throws<ArgumentException>(() => registry.Register(SigningProfiles.HybridEd25519MlDsa65, new HybridEd25519MlDsa65SignatureVerifier()));

        var (publicKey, seed) = HybridKeyGenerator.Generate();
        var signature = new HybridEd25519MlDsa65Signer().Sign(Message, seed, SigningProfiles.HybridEd25519MlDsa65);
        // A profile built from strings is found, so profiles match by their values rather than by
        // reference.
        Assert.True(registry.IsSupported(new SigningProfile("Hybrid-Ed25519-MLDsa", "Hybrid-Ed25519-MLDsa65")));
        Assert.True(registry.Verify(Message, signature, publicKey, SigningProfiles.HybridEd25519MlDsa65));
        Assert.Null(registry.GetVerifier(SigningProfiles.Ed25519));
        // An unregistered profile gives null from GetVerifier, while Verify throws an exception
        // that carries the profile.
        var ex = Assert.Throws<UnsupportedProfileException>(() => registry.Verify(Message, signature, publicKey, SigningProfiles.Ed25519));
        Assert.Equal(SigningProfiles.Ed25519, ex.Profile);
    }

    [Fact]
    public void Digest_is_sha512_in_bytes_and_lowercase_hex()
    {
        var digest = new DigestComputer();
        Assert.Equal(SHA512.HashData(Message), digest.ComputeDigest(Message));
        Assert.Equal(Convert.ToHexString(SHA512.HashData(Message)).ToLowerInvariant(), digest.ComputeDigestHex(Message));
        // Even empty input gives a 128-character hex digest.
        Assert.Equal(128, digest.ComputeDigestHex(ReadOnlySpan<byte>.Empty).Length);
    }

    /// <summary>
    /// Both keys are an X25519 key followed by an ML-KEM-1024 key, the form HybridKemEncapsulate
    /// and HybridKemDecapsulate are given here.
    /// </summary>
    private static (byte[] PublicKey, byte[] PrivateKey) KemKeyPair()
    {
        using var x = NSec.Cryptography.Key.Create(KeyAgreementAlgorithm.X25519,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        using var kem = MLKem.GenerateKey(MLKemAlgorithm.MLKem1024);
        return ([.. x.PublicKey.Export(KeyBlobFormat.RawPublicKey), .. kem.ExportEncapsulationKey()],
            [.. x.Export(KeyBlobFormat.RawPrivateKey), .. kem.ExportDecapsulationKey()]);
    }

    [Fact]
    public void Kem_wraps_through_the_wire_and_unwraps()
    {
        var (publicKey, privateKey) = KemKeyPair();
        var cek = RandomNumberGenerator.GetBytes(32);
        var envelope = HybridKemEncapsulate.Encapsulate(publicKey, cek, "info"u8, "aad"u8);
        var blob = HybridKemWire.Write(envelope);
        // For a 32-byte content key the wire blob is expected to be exactly 1693 bytes.
        Assert.Equal(1693, blob.Length);

        Assert.Equal(cek, HybridKemDecapsulate.Decapsulate(privateKey, HybridKemWire.Parse(blob), "info"u8, "aad"u8));
        Assert.True(HybridKemWire.TryParse(blob, out var parsed));
        Assert.Equal(cek, HybridKemDecapsulate.Decapsulate(privateKey, parsed!, "info"u8, "aad"u8));
        // The info and aad values must match those used at encapsulation; ThrowsAny also accepts
        // subclasses of CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => HybridKemDecapsulate.Decapsulate(privateKey, parsed!, "other"u8, "aad"u8));
        Assert.ThrowsAny<CryptographicException>(() => HybridKemDecapsulate.Decapsulate(privateKey, parsed!, "info"u8, "other"u8));
    }

    [Fact]
    public void Kem_refuses_malformed_keys_blobs_and_envelopes()
    {
        var (publicKey, privateKey) = KemKeyPair();
        var blob = HybridKemWire.Write(HybridKemEncapsulate.Encapsulate(publicKey, new byte[16], "i"u8, "a"u8));
        // A public key one byte short is refused before any encapsulation.
        Assert.Throws<ArgumentException>(() => HybridKemEncapsulate.Encapsulate(publicKey[1..], new byte[16], "i"u8, "a"u8));

        var badVersion = (byte[])blob.Clone();
        // Setting the first byte to 2 makes Parse throw and TryParse return false with a null
        // envelope.
        badVersion[0] = 2;
        Assert.Throws<ArgumentException>(() => HybridKemWire.Parse(badVersion));
        // Cutting the blob to the header plus 15 bytes, or to 100 bytes, is also refused.
        Assert.Throws<ArgumentException>(() => HybridKemWire.Parse(blob[..(HybridKemWire.HeaderSize + 15)]));
        Assert.False(HybridKemWire.TryParse(badVersion, out var none));
        Assert.Null(none);
        Assert.False(HybridKemWire.TryParse(blob[..100], out _));

        var envelope = HybridKemWire.Parse(blob);
        // Write checks field lengths too, refusing a 31-byte salt and a 15-byte AEAD ciphertext.
        Assert.Throws<ArgumentException>(() => HybridKemWire.Write(envelope with { KdfSalt = new byte[31] }));
        Assert.Throws<ArgumentException>(() => HybridKemWire.Write(envelope with { AeadCiphertext = new byte[15] }));
        // Decapsulate refuses a private key one byte short, an 11-byte nonce and a 10-byte PQ
        // ciphertext with ArgumentException.
        Assert.Throws<ArgumentException>(() => HybridKemDecapsulate.Decapsulate(privateKey[1..], envelope, "i"u8, "a"u8));
        Assert.Throws<ArgumentException>(() => HybridKemDecapsulate.Decapsulate(privateKey, envelope with { AeadNonce = new byte[11] }, "i"u8, "a"u8));
        Assert.Throws<ArgumentException>(() => HybridKemDecapsulate.Decapsulate(privateKey, envelope with { PqCiphertext = new byte[10] }, "i"u8, "a"u8));
    }
}
