namespace Catalog.RegistryClaimClient;

/// <summary>
/// Claim id shape: <c>claim_id = &lt;subject&gt;.&lt;operator_id&gt;.&lt;ordinal&gt;</c>,
/// keyed by the claim ordinal. <c>subject</c> and <c>operator_id</c> must be non-empty and
/// contain no <c>.</c>; the ordinal is a positive integer.
/// </summary>
public static class ClaimIds
{
    /// <summary>
    /// Compose <c>&lt;subject&gt;.&lt;operator_id&gt;.&lt;ordinal&gt;</c>.
    /// </summary>
    public static string Compose(string subject, string operatorId, long ordinal)
    {
        // No validation here: a subject or operator containing '.' yields an id that TryParse
        // rejects, since it then splits into more than three segments.
        return $"{subject}.{operatorId}.{ordinal}";
    }

    /// <summary>
    /// Split a <c>claim_id</c> into its three dot-separated segments. Returns false unless
    /// there are exactly three segments, the first two are non-empty and the last is an
    /// integer of at least 1. Pure parse.
    /// </summary>
    public static bool TryParse(string claimId, out string subject, out string operatorId, out long ordinal)
    {
        subject = operatorId = "";
        ordinal = 0;
        // Outputs are set to empty and zero first so every false return leaves them defined.
        if (string.IsNullOrEmpty(claimId))
        {
            return false;
        }

        var parts = claimId.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        int last = parts.Length - 1;
        int operatorOrdinalStart = last - 1;
        // Empty subject or operator, as in "..5" or "a..5", fails here.
        if (parts[0].Length == 0 || parts[operatorOrdinalStart].Length == 0)
        {
            return false;
        }

        // Zero, negatives and values beyond long range all fail; for example "a.b.0" is rejected
        // and "a.b.7" gives ordinal 7.
        if (!long.TryParse(parts[operatorOrdinalStart + 1], out long value) || value < 1)
        {
            return false;
        }

        // With exactly three parts this join takes just parts[0], so the subject never contains a
        // dot.
        subject = string.Join('.', parts, 0, operatorOrdinalStart);
        operatorId = parts[operatorOrdinalStart];
        ordinal = value;
        return true;
    }

    /// <summary>
    /// Extract just the ordinal, or null if the claim id does not parse. Pure parse.
    /// </summary>
    public static long? OrdinalOf(string claimId)
    {
        return TryParse(claimId, out _, out _, out long ordinal) ? ordinal : null;
    }
}
