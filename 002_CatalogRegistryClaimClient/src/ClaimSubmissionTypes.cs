namespace Catalog.RegistryClaimClient;

/// <summary>The body of one claim submission that <see cref="IRegistryClaimClient"/> sends.</summary>
public sealed record ClaimSubmissionBody;

/// <summary>The principal a submission authenticates as (DPoP or PAT).</summary>
public sealed record RegistryAuthPrincipal;
