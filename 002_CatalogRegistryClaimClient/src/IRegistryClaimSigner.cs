namespace Catalog.RegistryClaimClient;

/// <summary>
/// Signs a claim's canonical bytes and names the combined public key the proof carries.
/// </summary>
public interface IRegistryClaimSigner
{
    byte[] CombinedPublicKey { get; }

    byte[] Sign(ReadOnlySpan<byte> message);
}
