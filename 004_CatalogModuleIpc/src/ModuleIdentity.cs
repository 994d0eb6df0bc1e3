using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Catalog.ModuleIpc;

/// <summary>A module's Ed25519 identity: its public key and signatures, both base64.</summary>
public sealed class ModuleIdentity
{
    private readonly Ed25519PrivateKeyParameters _privateKey;

    /// <summary>Builds the identity from its 32-byte private seed.</summary>
    public ModuleIdentity(byte[] seed)
    {
        if (seed is null || seed.Length != Ed25519PrivateKeyParameters.KeySize)
            throw new ArgumentException("An Ed25519 seed is 32 bytes.", nameof(seed));
        _privateKey = new Ed25519PrivateKeyParameters(seed, 0);
        PublicKeyBase64 = Convert.ToBase64String(_privateKey.GeneratePublicKey().GetEncoded());
    }

    /// <summary>A fresh identity from the system's random source.</summary>
    public static ModuleIdentity Generate()
    {
        var seed = new byte[Ed25519PrivateKeyParameters.KeySize];
        new SecureRandom().NextBytes(seed);
        return new ModuleIdentity(seed);
    }

    public string PublicKeyBase64 { get; }

    public string SignBase64(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _privateKey);
        signer.BlockUpdate(message, 0, message.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }
}
