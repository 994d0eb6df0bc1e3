namespace WorkerService.Auth;

/// <summary>
/// One row of the workspace switcher.
/// </summary>
/// <param name="WorkspaceId">Stable workspace id.</param>
/// <param name="Kind"><c>personal</c> or <c>org</c>.</param>
/// <param name="Cid">Workspace cid.</param>
/// <param name="OrgCid">Org cid; <c>null</c> for a workspace without an org.</param>
/// <param name="DisplayName">Human-readable label.</param>
/// <param name="IsActive">True for the worker's current selection.</param>
/// <param name="IsSignedIn">True when this workspace is logged in.</param>
/// <param name="IsEnrolled">True when this workspace is enrolled.</param>
public sealed record WorkspaceView(
    string WorkspaceId,
    string Kind,
    string Cid,
    string? OrgCid,
    string DisplayName,
    bool IsActive,
    bool IsSignedIn,
    bool IsEnrolled);
