using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Catalog.ModuleIpc;

/// <summary>
/// Ed25519 verify helper using BouncyCastle —
/// return-false on any exception (malformed bytes, wrong length, etc.).
/// </summary>
public static class Ed25519Verifier
{
    /// <summary>
    /// Any failure counts as "not verified", including a key that is not 32 bytes, an invalid
    /// point, or a signature of the wrong length. Null arguments also throw inside the try and come
    /// back as false.
    /// </summary>
    public static bool Verify(byte[] pubkey, byte[] message, byte[] signature)
    {
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(pubkey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }
}
