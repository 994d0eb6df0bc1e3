namespace Catalog.HybridCrypto;

/// <summary>
/// Maps SigningProfile to the concrete ISignatureVerifier responsible for
/// verifying signatures from that profile.
/// </summary>
public interface ICryptoProfileRegistry
{
    void Register(SigningProfile profile, ISignatureVerifier verifier);
    ISignatureVerifier GetVerifier(SigningProfile profile);
    /// <summary>
    /// IsSupported lets a caller test a profile before asking for its verifier.
    /// </summary>
    bool IsSupported(SigningProfile profile);
    IReadOnlyCollection<SigningProfile> SupportedProfiles { get; }
}
