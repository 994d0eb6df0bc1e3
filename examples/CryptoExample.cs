/*
 * Runs two self-checks. First, a hybrid key pair signs a message and the signature is verified.
 * Then a random 32-byte content key is encapsulated to a combined X25519 and ML-KEM-1024
 * recipient, serialized to wire bytes, parsed back and decapsulated. Both outcomes are printed as
 * booleans.
 */
using System.Security.Cryptography;
using Catalog.HybridCrypto;
using Catalog.HybridCrypto.Kem;
using NSec.Cryptography;

namespace Security.Examples;

/// <summary>Catalog.HybridCrypto: a hybrid key signs and verifies, and a key is wrapped through the KEM wire.</summary>
public static class CryptoExample
{
    public static void Run()
    {
        var (publicKey, seed) = HybridKeyGenerator.Generate();
        var message = "work session 42"u8.ToArray();
        var signature = new HybridEd25519MlDsa65Signer().Sign(message, seed, SigningProfiles.HybridEd25519MlDsa65);
        var valid = new HybridEd25519MlDsa65SignatureVerifier().Verify(message, signature, publicKey, SigningProfiles.HybridEd25519MlDsa65);
        Console.WriteLine($"fingerprint: {HybridKeyGenerator.ComputeFingerprint(publicKey)}");
        Console.WriteLine($"signature:   {signature.Length} bytes, verifies: {valid}");

        // Plaintext export is allowed so that the raw private key can be concatenated below.
        using var x25519 = NSec.Cryptography.Key.Create(KeyAgreementAlgorithm.X25519,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        using var mlKem = MLKem.GenerateKey(MLKemAlgorithm.MLKem1024);
        // Recipient keys are the raw X25519 key followed by the ML-KEM key, public and private in
        // the same order, so both sides split them at the same point.
        byte[] recipientPublic = [.. x25519.PublicKey.Export(KeyBlobFormat.RawPublicKey), .. mlKem.ExportEncapsulationKey()];
        byte[] recipientPrivate = [.. x25519.Export(KeyBlobFormat.RawPrivateKey), .. mlKem.ExportDecapsulationKey()];

        var cek = RandomNumberGenerator.GetBytes(32);
        var blob = HybridKemWire.Write(HybridKemEncapsulate.Encapsulate(recipientPublic, cek, "example"u8, "aad"u8));
        // Decapsulate gets the same context and associated-data bytes as Encapsulate; the
        // comparison below reports whether the unwrapped key equals cek.
        var unwrapped = HybridKemDecapsulate.Decapsulate(recipientPrivate, HybridKemWire.Parse(blob), "example"u8, "aad"u8);
        Console.WriteLine($"kem blob:    {blob.Length} bytes, key unwrapped intact: {unwrapped.AsSpan().SequenceEqual(cek)}");
    }
}
