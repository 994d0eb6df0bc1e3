/*
 * Immutable principal record holding Cid, IdentityType, OrgCid and an offset-aware ExpiresAt
 * timestamp.
 */
using System;

namespace WorkerService.Auth;

public sealed record WorkSessionPrincipal(string Cid, string IdentityType, string OrgCid, DateTimeOffset ExpiresAt);
