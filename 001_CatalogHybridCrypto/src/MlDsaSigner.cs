#nullable enable

using System.Security.Cryptography;

namespace Catalog.HybridCrypto;

/// <summary>
/// ML-DSA signer using .NET's MLDsa.
/// Supports ML-DSA-44, ML-DSA-65, and ML-DSA-87 parameter sets.
/// Imports the private key from its 32-byte FIPS 204 seed.
/// </summary>
public sealed class MlDsaSigner : ISigner
{
	/// <inheritdoc />
	public byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> privateKey, SigningProfile profile)
	{
		if (profile.Algorithm != "ML-DSA")
		{
			throw new UnsupportedProfileException(profile);
		}

		var algorithm = profile.ParameterSet switch
		{
			"ML-DSA-44" => MLDsaAlgorithm.MLDsa44,
			"ML-DSA-65" => MLDsaAlgorithm.MLDsa65,
			"ML-DSA-87" => MLDsaAlgorithm.MLDsa87,
			_ => throw new UnsupportedProfileException(profile)
		};

		// Only the 32-byte seed form is accepted, not an expanded private key; a wrong length
		// throws.
		if (privateKey.Length != algorithm.PrivateSeedSizeInBytes)
		{
			throw new System.Security.Cryptography.CryptographicException(
				$"ML-DSA private key length {privateKey.Length} does not match " +
				$"the {algorithm.PrivateSeedSizeInBytes}-byte seed size for " +
				$"{profile.ParameterSet}.");
		}

		using var key = MLDsa.ImportMLDsaPrivateSeed(algorithm, privateKey);
		// The buffer is sized exactly to the parameter set's signature length, which SignData
		// fills.
		var signature = new byte[algorithm.SignatureSizeInBytes];
		key.SignData(message, signature);
		return signature;
	}
}
