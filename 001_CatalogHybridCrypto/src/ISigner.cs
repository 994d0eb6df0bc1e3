/*
 * Contract for signing a message with a private key and profile.
 */
namespace Catalog.HybridCrypto;

public interface ISigner
{
    byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> privateKey, SigningProfile profile);
}
