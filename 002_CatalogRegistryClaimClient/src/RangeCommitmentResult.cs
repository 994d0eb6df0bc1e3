/*
 * Immutable result carrying a commitment root as hex text, its openings, and a private-state
 * string.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Catalog.RegistryClaimClient;

public sealed record RangeCommitmentResult(
    string RootHex,
    IReadOnlyList<RangeCommitmentOpening> Openings,
    string PrivateState);
