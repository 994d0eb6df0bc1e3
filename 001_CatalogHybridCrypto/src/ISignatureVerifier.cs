/*
 * Contract that checks a message's signature against a public key and profile.
 */
namespace Catalog.HybridCrypto;

public interface ISignatureVerifier
{
    bool Verify(
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> publicKey,
        SigningProfile profile);
}
