namespace Catalog.RegistryClaimClient;

using System;
using System.Security.Cryptography;

/// <summary>
/// The shared producer-side mint + validate for the protocol's 64-hex
/// <c>client_idempotency_key</c>.
///
/// 32 bytes from the OS CSPRNG -> 64 lowercase hex chars. <see cref="IsValid"/> checks
/// <c>^[0-9a-f]{64}$</c>: no prefix, no uppercase.
/// </summary>
public static class ClientIdempotencyToken
{
    /// <summary>Entropy before hex encoding.</summary>
    public const int EntropyBytes = 32;

    /// <summary>Fixed hex length (= 2 * <see cref="EntropyBytes"/>).</summary>
    public const int HexLength = 64;

    /// <summary>
    /// Mint a fresh token: 32 CSPRNG bytes, lowercase hex, 64 chars. Pure utility, no
    /// I/O. Mint ONCE before the first attempt of a logical write and reuse it
    /// verbatim on every retry (that is what makes the write replay-safe).
    /// </summary>
    public static string New()
    {
        // Each call draws fresh randomness, so a retry must reuse the stored token rather than
        // call this again, or the server sees a new logical write.
        byte[] bytes = RandomNumberGenerator.GetBytes(EntropyBytes);
        // 32 bytes become exactly 64 chars, two per byte, matching HexLength; lowercase output is
        // what IsValid accepts.
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Producer-side format check: <c>^[0-9a-f]{64}$</c>. Lets a caller validate a
    /// token they would hand to the client (e.g. one read back out of a config);
    /// <see cref="Require"/> is this same check as a throwing gate.
    /// </summary>
    public static bool IsValid(string token)
    {
        // Null and wrong-length input are rejected before the character scan, so the loop only
        // ever sees 64 chars.
        if (token == null || token.Length != HexLength)
        {
            return false;
        }
        foreach (char c in token)
        {
            // Uppercase A-F is rejected here even though it is valid hex, because the protocol
            // format is lowercase only.
            bool lower = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!lower)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Throwing gate for a caller-supplied override: returns <paramref name="token"/> unchanged
    /// only if <see cref="IsValid"/>, else throws with the protocol's exact message.
    /// Returns it (rather than void) so a validated override can be chained straight into
    /// a request body.
    /// </summary>
    public static string Require(string token, string paramName)
    {
        if (!IsValid(token))
        {
            // The message echoes the rejected token, which may be null and then prints as empty
            // quotes.
            throw new ArgumentException(
                $"client_idempotency_key must be exactly {HexLength} lowercase hex characters " +
                $"(use {nameof(ClientIdempotencyToken)}.{nameof(New)}()); got '{token}'.",
                paramName);
        }
        return token;
    }
}
