#nullable enable

using System.Security.Cryptography;

namespace Catalog.HybridCrypto;

/// <summary>
/// ML-DSA signature verifier using .NET's MLDsa.VerifyData.
/// </summary>
public class MlDsaSignatureVerifier : ISignatureVerifier
{
    /// <summary>ML-DSA-65 public key, signature and private seed sizes (FIPS 204).</summary>
    public const int PublicKeySize = 1952;
    public const int SignatureSize = 3309;
    public const int PrivateSeedSize = 32;

    /// <inheritdoc />
    public bool Verify(
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> publicKey,
        SigningProfile profile)
    {
        // Only the algorithm family is checked here; the exact parameter set is chosen by the
        // switch below.
        if (profile.Algorithm != "ML-DSA")
        {
            throw new UnsupportedProfileException(profile);
        }

        // Each parameter set fixes the key and signature sizes checked below; unknown names throw
        // instead of returning false.
        var algorithm = profile.ParameterSet switch
        {
            "ML-DSA-44" => MLDsaAlgorithm.MLDsa44,
            "ML-DSA-65" => MLDsaAlgorithm.MLDsa65,
            "ML-DSA-87" => MLDsaAlgorithm.MLDsa87,
            _ => throw new UnsupportedProfileException(profile)
        };

        // Boundary validation: reject empty and wrong-length inputs
        // as "invalid signature" rather than letting .NET throw unexpected exceptions
        if (publicKey.IsEmpty || signature.IsEmpty)
        {
            return false;
        }

        // For example, ML-DSA-65 needs a 1952-byte public key; any other length is rejected before
        // import.
        if (publicKey.Length != algorithm.PublicKeySizeInBytes)
        {
            return false;
        }

        // A truncated or padded signature gives false before any cryptographic work is done.
        if (signature.Length != algorithm.SignatureSizeInBytes)
        {
            return false;
        }

        try
        {
            using var key = MLDsa.ImportMLDsaPublicKey(algorithm, publicKey);
            return key.VerifyData(message, signature);
        }
        catch (CryptographicException)
        {
            // Key import failures and verification errors reaching this point
            // (after size validation) indicate invalid input, not internal errors.
            // ArgumentNullException/ArgumentException are not caught here as they
            // indicate programming bugs that shouldn't be silently absorbed.
            return false;
        }
    }
}
