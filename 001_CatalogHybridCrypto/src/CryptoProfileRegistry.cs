#nullable enable

namespace Catalog.HybridCrypto;

/// <summary>
/// Registry of supported signing profiles and their associated verifiers.
/// Implements ISignatureVerifier so it can be used as a drop-in for signature verification
/// without knowing the specific profile in advance.
/// </summary>
public class CryptoProfileRegistry : ICryptoProfileRegistry, ISignatureVerifier
{
    /// <summary>
    /// Keyed by SigningProfile equality, so a lookup only finds a verifier when the profile
    /// compares equal to the one registered.
    /// </summary>
    private readonly Dictionary<SigningProfile, ISignatureVerifier> _verifiers = new();

    /// <summary>
    /// Register a verifier for a signing profile.
    /// </summary>
    public void Register(SigningProfile profile, ISignatureVerifier verifier)
    {
        // TryAdd refuses duplicates, so a second registration for the same profile throws instead
        // of replacing the first verifier.
        if (!_verifiers.TryAdd(profile, verifier))
        {
            throw new ArgumentException($"Profile already registered: {profile.Algorithm}/{profile.ParameterSet}");
        }
    }

    /// <summary>
    /// Get the verifier for a profile, or null if not registered.
    /// </summary>
    public ISignatureVerifier? GetVerifier(SigningProfile profile)
    {
        return _verifiers.GetValueOrDefault(profile);
    }

    /// <summary>
    /// Check if a profile is supported.
    /// </summary>
    public bool IsSupported(SigningProfile profile)
    {
        // Membership means a verifier was registered, not that it accepts every parameter set of
        // that algorithm.
        return _verifiers.ContainsKey(profile);
    }

    /// <summary>
    /// Get all supported profiles.
    /// </summary>
    public IReadOnlyCollection<SigningProfile> SupportedProfiles => _verifiers.Keys;

    /// <inheritdoc />
    public bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey, SigningProfile profile)
    {
        if (!_verifiers.TryGetValue(profile, out var verifier))
        {
            // An unknown profile throws rather than returning false, so callers can tell an
            // unsupported profile from a bad signature.
            throw new UnsupportedProfileException(profile);
        }

        // The same profile is passed on, because each verifier checks it again and may throw for a
        // profile it does not handle.
        return verifier.Verify(message, signature, publicKey, profile);
    }
}
