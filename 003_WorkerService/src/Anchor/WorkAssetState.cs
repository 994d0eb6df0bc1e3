namespace WorkerService.Anchor;

/// <summary>
/// Current state of a work asset: its latest claim, kind and claim count.
/// </summary>
public sealed record WorkAssetState(
    string LatestClaimId,
    string Kind,
    int ClaimCount);
