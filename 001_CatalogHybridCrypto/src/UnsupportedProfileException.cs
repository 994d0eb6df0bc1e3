#nullable enable

namespace Catalog.HybridCrypto;

/// <summary>
/// Exception thrown when an unsupported signing profile is encountered.
/// </summary>
public class UnsupportedProfileException : Exception
{
    /// <summary>
    /// The message names both algorithm and parameter set, since several profiles share an
    /// algorithm name.
    /// </summary>
    public UnsupportedProfileException(SigningProfile profile)
        : base($"Unsupported signing profile: {profile.Algorithm}/{profile.ParameterSet}")
    {
        Profile = profile;
    }

    /// <summary>
    /// The profile is kept so that callers can react to which profile failed without parsing the
    /// message.
    /// </summary>
    public SigningProfile Profile { get; }
}
