namespace Catalog.RegistryClaimClient;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Compute the <c>claims_root</c> input.
///
/// <para>
/// Canonical form: each claim contributes one UTF-8 line,
/// <c>&lt;claim_id&gt;|&lt;operator_id&gt;\n</c>, and the whole set is sorted by operator_id, then claim_id
/// (ordinal/byte order) before hashing with SHA-512; the root is the lowercase hex of that hash.
/// </para>
/// </summary>
public static class ClaimsRoot
{
    /// <summary>
    /// Compute the claims root from an already-known claim set.
    /// </summary>
    public static string Compute(IEnumerable<(string ClaimId, string OperatorId)> claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        var sb = new StringBuilder();
        // Ordinal comparers keep the order independent of culture, so every client hashes the same
        // bytes for the same set, whatever the input order.
        foreach (var (claimId, operatorId) in claims.OrderBy(c => c.OperatorId, StringComparer.Ordinal)
                     .ThenBy(c => c.ClaimId, StringComparer.Ordinal))
        {
            // Duplicate pairs are not removed, so each one adds its own line and changes the root.
            sb.Append(claimId).Append('|').Append(operatorId).Append('\n');
        }
        // An empty set hashes zero bytes and still returns a 128-char root.
        byte[] hash = SHA512.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexStringLower(hash);
    }
}
