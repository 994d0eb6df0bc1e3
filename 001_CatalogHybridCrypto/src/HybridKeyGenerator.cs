#nullable enable

using System.Security.Cryptography;
using NSec.Cryptography;

namespace Catalog.HybridCrypto;

/// <summary>
/// Hybrid key generation: combines Ed25519 and ML-DSA-65 key pairs into a
/// combined public key and a single 64-byte combined seed.
/// Also computes the lowercase hex fingerprint of a combined public key.
/// </summary>
public static class HybridKeyGenerator
{
	public const int Ed25519PublicKeySize = 32;
	public const int Ed25519SeedSize = 32;
	public const int MlDsa65PublicKeySize = 1952;
	public const int MlDsa65SeedSize = 32;
	/// <summary>
	/// 32 + 1952 = 1984 bytes, with the Ed25519 key first; fingerprints depend on this order.
	/// </summary>
	public const int CombinedPublicKeySize = Ed25519PublicKeySize + MlDsa65PublicKeySize;
	/// <summary>
	/// 32 + 32 = 64 bytes: the Ed25519 seed first, then the ML-DSA seed.
	/// </summary>
	public const int CombinedSeedSize = Ed25519SeedSize + MlDsa65SeedSize;
	public const int FingerprintSize = 64;

	/// <summary>
	/// Generate a fresh hybrid keypair from OS entropy, returning the combined
	/// 1984-byte public key (ed_pk(32) || mldsa_pk(1952)) and the combined
	/// 64-byte seed (ed_seed(32) || mldsa_seed(32)).
	/// </summary>
	public static (byte[] CombinedPublicKey, byte[] CombinedSeed) Generate()
	{
		// Plaintext export must be allowed, or exporting the raw seed below would throw.
		using var ed = NSec.Cryptography.Key.Create(NSec.Cryptography.SignatureAlgorithm.Ed25519, new KeyCreationParameters
		{
			ExportPolicy = KeyExportPolicies.AllowPlaintextExport
		});

		using var mldsa = MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);

		var edPublicKey = ed.PublicKey.Export(KeyBlobFormat.RawPublicKey);
		var edSeed = ed.Export(KeyBlobFormat.RawPrivateKey);

		var mldsaPublicKey = new byte[MlDsa65PublicKeySize];
		mldsa.ExportMLDsaPublicKey(mldsaPublicKey);

		var mldsaSeed = new byte[MlDsa65SeedSize];
		mldsa.ExportMLDsaPrivateSeed(mldsaSeed);

		var combinedPublicKey = new byte[CombinedPublicKeySize];
		// The order of the two parts is the wire layout; swapping it changes every fingerprint and
		// breaks splitting by offset.
		edPublicKey.CopyTo(combinedPublicKey, 0);
		mldsaPublicKey.CopyTo(combinedPublicKey, Ed25519PublicKeySize);

		var combinedSeed = new byte[CombinedSeedSize];
		edSeed.CopyTo(combinedSeed, 0);
		mldsaSeed.CopyTo(combinedSeed, Ed25519SeedSize);

		return (combinedPublicKey, combinedSeed);
	}

	/// <summary>
	/// Compute the lowercase hex fingerprint of a combined public key as the
	/// full 128-character (64-byte) SHA-512 digest.
	/// </summary>
	public static string ComputeFingerprint(ReadOnlySpan<byte> combinedPublicKey)
	{
		// The 64-byte SHA-512 output fits in a stack buffer, so no heap array is needed.
		Span<byte> digest = stackalloc byte[FingerprintSize];
		SHA512.HashData(combinedPublicKey, digest);
		// 64 digest bytes give a 128-character lowercase hex string.
		return Convert.ToHexStringLower(digest);
	}

	/// <summary>
	/// Compute the raw 64-byte SHA-512 digest of a combined public key.
	/// Callers needing hex representation should use ComputeFingerprint instead.
	/// </summary>
	public static byte[] ComputeFingerprintBytes(ReadOnlySpan<byte> combinedPublicKey)
	{
		return SHA512.HashData(combinedPublicKey);
	}
}
