/*
 * Immutable record that pairs a WorkActingIdentity with a free-text reason string.
 */
using WorkerService.Stack;

namespace WorkerService.Auth;

public sealed record ActingIdentityStatus(WorkActingIdentity Identity, string Reason);
