#nullable enable

using System.Security.Cryptography;

namespace Catalog.HybridCrypto;

/// <summary>
/// SLH-DSA signature verifier using .NET's SlhDsa.VerifyData.
/// </summary>
public class SlhDsaSignatureVerifier : ISignatureVerifier
{
    /// <inheritdoc />
    public bool Verify(
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> publicKey,
        SigningProfile profile)
    {
        // Only the family is checked; the switch maps the parameter-set name to a concrete
        // algorithm.
        if (profile.Algorithm != "SLH-DSA")
        {
            throw new UnsupportedProfileException(profile);
        }

        // Only these five parameter sets are mapped; any other SLH-DSA name throws even if the
        // family matches.
        var algorithm = profile.ParameterSet switch
        {
            "SLH-DSA-SHA2-128s" => SlhDsaAlgorithm.SlhDsaSha2_128s,
            "SLH-DSA-SHA2-128f" => SlhDsaAlgorithm.SlhDsaSha2_128f,
            "SLH-DSA-SHA2-192s" => SlhDsaAlgorithm.SlhDsaSha2_192s,
            "SLH-DSA-SHAKE-128s" => SlhDsaAlgorithm.SlhDsaShake128s,
            "SLH-DSA-SHAKE-128f" => SlhDsaAlgorithm.SlhDsaShake128f,
            _ => throw new UnsupportedProfileException(profile)
        };

        // Boundary validation: reject empty and wrong-length inputs
        // as "invalid signature" rather than letting .NET throw unexpected exceptions
        if (publicKey.IsEmpty || signature.IsEmpty)
        {
            return false;
        }

        // Sizes come from the chosen algorithm, so the s and f variants of one security level
        // enforce different signature lengths.
        if (publicKey.Length != algorithm.PublicKeySizeInBytes)
        {
            return false;
        }

        if (signature.Length != algorithm.SignatureSizeInBytes)
        {
            return false;
        }

        // A CryptographicException from import or verify is turned into false; argument exceptions
        // still escape.
        try
        {
            using var key = SlhDsa.ImportSlhDsaPublicKey(algorithm, publicKey);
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
