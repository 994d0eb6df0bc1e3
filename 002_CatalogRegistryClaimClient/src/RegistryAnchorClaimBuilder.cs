using System.Globalization;
using System.Text.Json.Nodes;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// Builds the registry anchor claim: the common envelope with the anchor fields in
/// <c>extensions</c>, threaded by <c>sequence_number</c> and <c>previous_claim_id</c>.
/// </summary>
public static class RegistryAnchorClaimBuilder
{
    /// <summary>The UTC whole-second form, e.g. <c>2026-01-27T07:00:58Z</c>.</summary>
    public static string FormatUtcSecond(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    public static JsonObject BuildClaim(RegistryAnchorInputs inputs)
    {
        var idempotencyKey = ClientIdempotencyToken.Require(inputs.ClientIdempotencyKey, nameof(inputs));
        if (inputs.SequenceNumber < 1)
            throw new ArgumentException("an anchor claim requires extensions.sequence_number >= 1.", nameof(inputs));
        if (inputs.SequenceNumber == 1 && inputs.PreviousClaimId != null)
            throw new ArgumentException(
                "the genesis claim of a stream (sequence_number 1) must carry no previous_claim_id.", nameof(inputs));
        if (inputs.SequenceNumber > 1 && string.IsNullOrWhiteSpace(inputs.PreviousClaimId))
            throw new ArgumentException(
                "a non-genesis anchor claim must cite the stream's tip in previous_claim_id.", nameof(inputs));

        var extensions = new JsonObject
        {
            ["registry_type"] = inputs.RegistryType,
            ["registry_operator"] = inputs.RegistryOperator,
            ["sequence_number"] = inputs.SequenceNumber,
        };
        if (inputs.PreviousClaimId != null)
            extensions["previous_claim_id"] = inputs.PreviousClaimId;
        extensions["interval_start"] = FormatUtcSecond(inputs.IntervalStart);
        extensions["interval_end"] = FormatUtcSecond(inputs.IntervalEnd);
        extensions["operation_count"] = inputs.OperationCount;
        extensions["merkle_root"] = inputs.MerkleRoot;
        extensions["merkle_algorithm"] = inputs.MerkleAlgorithm;
        if (inputs.GrantedBy != null)
            extensions["granted_by"] = inputs.GrantedBy;

        return new JsonObject
        {
            ["protocol_version"] = 1,
            ["subject"] = inputs.Subject,
            ["operator_id"] = inputs.CprOperatorId,
            ["client_idempotency_key"] = idempotencyKey,
            ["claim_type"] = "registry_anchor",
            ["client_asserted_time"] = FormatUtcSecond(inputs.ClientAssertedTime),
            ["extensions"] = extensions,
        };
    }
}
