using System.Collections.Generic;

namespace WorkerService.Anchor;

/// <summary>An active grant and the operations it carries.</summary>
public sealed record WorkActiveGrant(
    string GrantClaimId,
    string Kind,
    string IssuerStreamGenesisId,
    IReadOnlyList<WorkGrantOperation> Operations);

/// <summary>One delegated operation scope carried by a grant claim.</summary>
public sealed record WorkGrantOperation(
    string Op,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> RegistryTypes);
