/*
 * Immutable positional record grouping the inputs for one registry anchor: subject, operators,
 * sequence position, interval, operation count and Merkle root.
 */
using System;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// PreviousClaimId and GrantedBy may be null; MerkleAlgorithm is "SHA-512" unless a caller passes
/// another value.
/// </summary>
public sealed record RegistryAnchorInputs(
    string Subject,
    string CprOperatorId,
    string ClientIdempotencyKey,
    string RegistryType,
    string RegistryOperator,
    long SequenceNumber,
    string? PreviousClaimId,
    DateTime IntervalStart,
    DateTime IntervalEnd,
    long OperationCount,
    string MerkleRoot,
    DateTime ClientAssertedTime,
    string MerkleAlgorithm = "SHA-512",
    string? GrantedBy = null);
