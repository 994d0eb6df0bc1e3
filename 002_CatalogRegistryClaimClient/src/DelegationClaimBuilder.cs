using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// Builds the canonical <c>Delegation::Grant</c> / <c>Delegation::Revoke</c> claim — the client half of
/// the asset/stream OWNERSHIP model (asset-ownership plan Rule 7; accepted pin
/// <c>docs/ASSET-OWNERSHIP-PROTOCOL.md</c>).
///
/// <para>THE CLAIM, NOT A PRIMITIVE. <c>Delegation::Grant</c> lets the account holder let another party's combined
/// public key act for the account on a named stream, rate-limited or durable-record, revocably. Built on the
/// EXISTING signed-envelope grammar.</para>
///
/// <para><b>THE OPERATIONS SET (asset-ownership plan D4).</b> <c>operations[]</c> carries ANY NONEMPTY SUBSET of
/// the three INDEPENDENT capabilities, each one <c>{op, optional qualifier}</c>:
/// <list type="bullet"><item><c>anchor</c> — assert state under an OWNED key (optional <c>registry_types[]</c>).</item>
/// <item><c>store</c> — write content under an owned key's HEAD (optional <c>roles[]</c> / <c>labels[]</c>).</item>
/// <item><c>register</c> — declare a <b>claim-graph invariant</b> over an owned key, on the user's OWN authority.
/// </item></list></para>
///
/// <para><b>TWO SHAPES, ONE OBJECT.</b> The SAME structure is the author's OWN durable notary attestation — a
/// SELF-grant against an asset key — and a DELEGATION when the grantee is another party's key. Only the scope
/// differs. The subject determines the default scope (asset-ownership plan D1):
/// <list type="bullet"><item>an <i>asset</i> subject — <b>subtree-scoped BY CONSTRUCTION</b>. An optional
/// <c>kind</c> label (<c>media|cards|publication|chat|mail|work|contract|library|infra</c>) names it — a
/// convenience discriminator, NEVER load-bearing. No range fields.</item>
/// <item>an <i>account-holder 32-byte key handle</i> — the one subject <b>NOT</b> subtree-scoped: the account
/// holder may SCOPE the grant with OPTIONAL inclusive <c>range_start</c> / <c>range_end</c> integers bounding the
/// account stream's <c>sequence_number</c> (absent = the whole stream).</item></list></para>
///
/// <para><b>THREAD FIELDS (asset-ownership plan DECISION D3).</b> A grant over an <b>asset</b> subject stamps NO
/// thread fields. An <b>account-stream</b> grant (key-handle subject) MUST stamp <c>sequence_number</c> ≥ 1, with
/// <c>previous_claim_id</c> required when <c>sequence_number</c> > 1.</para>
///
/// <para>LIFETIME: <c>expires_at</c> is written whenever <c>ExpiresAt</c> is set; open-ended is an explicit
/// opt-in by passing <c>ExpiresAt = null</c>.</para>
///
/// <para>Section refs to <c>RECORD_CLAIM_PROTOCOL.md</c>:
/// <list type="bullet">
/// <item>§2.1   — claim-body schema fields; <c>claim_type="delegation_grant"</c> / <c>"delegation_revoke"</c>.</item>
/// <item>§4.5   — <c>extensions</c> namespacing and key sort (the thread fields, asset-ownership plan D3).</item>
/// <item>§9.1   — <c>client_idempotency_key</c> format.</item>
/// <item>asset-ownership plan Rule 7 (operations set/qualifiers) + D1/D3 (subtree-scope/thread) — accepted pin
/// <c>docs/ASSET-OWNERSHIP-PROTOCOL.md</c>.</item>
/// </list></para>
/// </summary>
public static class DelegationClaimBuilder
{
    /// <summary>
    /// The grantable operation vocabulary — <c>grant.operations[].op</c> values. ANY nonempty subset, all
    /// three independently grantable.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedOperations =
        new[] { "anchor", "store", "register" };

    /// <summary>
    /// Optional asset <c>kind</c> labels on a leaf grant — a convenience discriminator, NEVER load-bearing.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedKinds =
        new[] { "media", "cards", "publication", "chat", "mail", "work", "contract", "library", "infra" };

    public static JsonObject BuildGrantClaim(DelegationGrantInputs inputs)
    {
        // The fingerprint is validated before the idempotency key, so a bad fingerprint is
        // reported first when both inputs are wrong.
        ValidateGranteeFingerprint(inputs.GranteeKeyFingerprint);

        var idempotencyKey = ClientIdempotencyToken.Require(inputs.ClientIdempotencyKey, nameof(inputs));

        // ---- operations[] — the nonempty-subset vocabulary, each entry {op, optional qualifier}.
        var operations = new JsonArray();
        var seenOperations = new HashSet<string>(System.StringComparer.Ordinal);
        // A null list and an empty list are both rejected. A grant with no operations is never
        // emitted.
        if (inputs.Operations == null || inputs.Operations.Count == 0)
            throw new System.ArgumentException(
                "grant.operations must be a non-empty subset of: "
                + string.Join(", ", AllowedOperations) + ".",
                nameof(inputs));

        foreach (var op in inputs.Operations)
        {
            // Ops are matched ordinally and case-sensitively, so "Anchor" is an unknown op.
            if (!AllowedOperations.Contains(op, System.StringComparer.Ordinal))
                throw new System.ArgumentException(
                    $"Unknown grant operation '{op}'; expected one of: "
                    + string.Join(", ", AllowedOperations) + ".",
                    nameof(inputs));
            // Duplicates are rejected rather than merged, so each op appears at most once in
            // operations[].
            if (!seenOperations.Add(op))
                throw new System.ArgumentException(
                    "Duplicate grant operation '" + op + "'.", nameof(inputs));

            // Each grantable entry is {"op": …} plus its OPTIONAL qualifier — absent means "all" (asset-ownership
            // plan D4).
            var entry = new JsonObject { ["op"] = op };
            // Qualifiers attach only to their own op. The register op never takes a qualifier
            // here.
            if (op == "store" && inputs.StoreRoles != null)
                entry["roles"] = Qualifier(inputs.StoreRoles, "store.roles");
            if (op == "store" && inputs.StoreLabels != null)
                entry["labels"] = Qualifier(inputs.StoreLabels, "store.labels", labelShape: true);
            if (op == "anchor" && inputs.AnchorRegistryTypes != null)
                entry["registry_types"] = Qualifier(inputs.AnchorRegistryTypes, "anchor.registry_types");
            // Entries keep the caller's order; the list is not sorted.
            operations.Add(entry);
        }

        // A qualifier supplied for an operation the grant does NOT delegate is a caller bug — an invalid grant is
        // never emitted.
        if (inputs.StoreRoles != null && !seenOperations.Contains("store"))
            throw new System.ArgumentException(
                "StoreRoles was supplied but the grant does not delegate 'store'.", nameof(inputs));
        // These checks run after the loop because only then is the full set of delegated ops
        // known. A qualifier for an op the grant does not include would otherwise be dropped
        // silently.
        if (inputs.StoreLabels != null && !seenOperations.Contains("store"))
            throw new System.ArgumentException(
                "StoreLabels was supplied but the grant does not delegate 'store'.", nameof(inputs));
        if (inputs.AnchorRegistryTypes != null && !seenOperations.Contains("anchor"))
            throw new System.ArgumentException(
                "AnchorRegistryTypes was supplied but the grant does not delegate 'anchor'.", nameof(inputs));

        var grant = new JsonObject
        {
            ["grantee_key_fingerprint"] = inputs.GranteeKeyFingerprint,
            ["operations"] = operations,
        };

        // A null ExpiresAt leaves expires_at out entirely, which makes the grant open-ended.
        if (inputs.ExpiresAt is not null)
            grant["expires_at"] = RegistryAnchorClaimBuilder.FormatUtcSecond(inputs.ExpiresAt.Value);

        // ---- Scope by subject kind (asset-ownership plan D1) — The one scope-law difference. An ASSET subject
        // (anything that is NOT a 32-byte hex key handle) is subtree-scoped BY CONSTRUCTION and REJECTS
        // range_start/range_end. An ACCOUNT-HOLDER subject (a 32-byte key handle) accepts an OPTIONAL inclusive
        // range over the ACCOUNT STREAM's sequence_number; both present or both absent (partial is a caller bug).
        var isKeyHandle = IsKeyHandle(inputs.Subject);
        // Range checks run only when a range bound is set, so an asset subject with no range
        // passes straight through. Checking the key-handle case first means an asset subject with
        // only one bound is reported as the wrong subject kind, not as a partial range.
        if (inputs.RangeStart != null || inputs.RangeEnd != null)
        {
            if (!isKeyHandle)
                throw new System.ArgumentException(
                    "range_start/range_end are only legal on a key-handle (account-stream) subject; an asset " +
                    "subject is subtree-scoped by construction.",
                    nameof(inputs));
            if (inputs.RangeStart is null || inputs.RangeEnd is null)
                throw new System.ArgumentException(
                    "a range-scoped grant requires BOTH range_start and range_end.", nameof(inputs));
            var rs = inputs.RangeStart.Value;
            var re = inputs.RangeEnd.Value;
            // The range is inclusive and may cover a single point. For example, start 5 and end 5
            // covers sequence number 5 only, and start 0 is allowed.
            if (rs < 0 || rs > re)
                throw new System.ArgumentException(
                    "range_start must be non-negative and <= range_end (the range is inclusive).", nameof(inputs));
            grant["range_start"] = rs;
            grant["range_end"] = re;
        }

        // An unlisted kind is rejected, not dropped. Nothing here stops a kind being set on a
        // key-handle subject.
        if (inputs.Kind != null)
        {
            if (!AllowedKinds.Contains(inputs.Kind, System.StringComparer.Ordinal))
                throw new System.ArgumentException(
                    $"Unknown asset kind '{inputs.Kind}'; expected one of: "
                    + string.Join(", ", AllowedKinds) + ".",
                    nameof(inputs));
            grant["kind"] = inputs.Kind;
        }

        // A new object is built on every call. The thread extensions are computed last, so
        // thread-field errors surface only after all grant checks pass.
        return new JsonObject
        {
            // ---- Common envelope
            ["protocol_version"] = 1,
            ["subject"] = inputs.Subject,
            ["operator_id"] = inputs.CprOperatorId,
            ["client_idempotency_key"] = idempotencyKey,
            ["claim_type"] = "delegation_grant",
            // ---- Common §2.1 field — RECOMMENDED
            ["client_asserted_time"] = RegistryAnchorClaimBuilder.FormatUtcSecond(inputs.ClientAssertedTime),
            // ---- The grant object
            ["grant"] = grant,
            // THREAD FIELDS (asset-ownership plan D3) — an account-stream grant (key-handle subject) carries
            // sequence_number and, past genesis, previous_claim_id; an asset-subject grant carries an empty
            // extensions object.
            ["extensions"] = ThreadExtensions(
                isKeyHandle, inputs.SequenceNumber, inputs.PreviousClaimId, nameof(inputs)),
        };
    }

    private static JsonArray Qualifier(IReadOnlyList<string> values, string name, bool labelShape = false)
    {
        // An empty list is rejected so it cannot be read as "nothing allowed", because an absent
        // qualifier already means "all".
        if (values.Count == 0)
            throw new System.ArgumentException(
                "grant.operations[]." + name
                + " must not be empty when present (absent means 'all').", nameof(values));
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var array = new JsonArray();
        foreach (var value in values)
        {
            // Comparing against the invariant lowercase form rejects any uppercase letter but lets
            // digits, punctuation and non-letters through; only label qualifiers get a stricter
            // shape check.
            if (string.IsNullOrEmpty(value) || !string.Equals(value, value.ToLowerInvariant(), System.StringComparison.Ordinal))
                throw new System.ArgumentException(
                    $"grant.operations[].{name} entries must be non-empty lowercase strings; got '{value}'.",
                    nameof(values));
            if (labelShape && !IsLineageLabel(value))
                throw new System.ArgumentException(
                    $"grant.operations[].{name} entries must be exactly 32 lowercase hex characters " +
                    $"(the pinned lineage-label grammar); got '{value}'.",
                    nameof(values));
            // Duplicates are compared ordinally after the lowercase check, so "a" and "A" never
            // both reach this point.
            if (!seen.Add(value))
                throw new System.ArgumentException(
                    $"Duplicate {name} entry '{value}'.", nameof(values));
            array.Add(value);
        }
        return array;
    }

    /// <summary>
    /// This is the same 32 lowercase hex shape as a key handle. Because the lowercase check in
    /// Qualifier runs first, an uppercase label fails with the lowercase message, not this one.
    /// </summary>
    private static bool IsLineageLabel(string value) =>
        value.Length == 32 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

    /// <summary>
    /// The grant's thread fields (asset-ownership plan D3), BY SUBJECT KIND. An account-stream grant
    /// (key-handle subject) MUST carry <c>sequence_number</c> ≥ 1, and MUST cite the tip
    /// (<c>previous_claim_id</c>) when <c>sequence_number</c> exceeds 1. An asset-subject grant stamps NO thread
    /// fields — a passed value is a caller bug, rejected here.
    /// </summary>
    private static JsonObject ThreadExtensions(
        bool isAccountStream, long? sequenceNumber, string previousClaimId, string paramName)
    {
        // Asset subjects must pass neither thread field; even an empty-string previous claim id is
        // non-null and is rejected.
        if (!isAccountStream)
        {
            if (sequenceNumber != null || previousClaimId != null)
                throw new System.ArgumentException(
                    "thread fields are only used on key-handle (account-stream) subjects; an asset-stream "
                    + "delegation claim carries an empty extensions object.", paramName);
            return new JsonObject();
        }
        // A null or zero sequence number on a key-handle subject is rejected here. For example,
        // sequence_number 0 fails, 1 is genesis, and 2 or more needs a predecessor id.
        if (!(sequenceNumber is { } seq && seq >= 1))
            throw new System.ArgumentException(
                "an account-stream delegation claim requires extensions.sequence_number >= 1 (asset-ownership "
                + "plan D3).", paramName);
        var json = new JsonObject { ["sequence_number"] = seq };
        if (seq == 1)
        {
            // The genesis claim of an account stream has no predecessor.
            if (previousClaimId != null)
                throw new System.ArgumentException(
                    "the genesis claim of an account stream (sequence_number 1) must carry no " +
                    "previous_claim_id.", paramName);
        }
        else
        {
            // Whitespace-only ids count as missing here, but the genesis branch above rejects any
            // non-null id, even an empty string.
            if (string.IsNullOrWhiteSpace(previousClaimId))
                throw new System.ArgumentException(
                    "a non-genesis account-stream claim must cite the stream's tip in previous_claim_id.",
                    paramName);
            json["previous_claim_id"] = previousClaimId;
        }
        return json;
    }

    /// <summary>
    /// True when <paramref name="subject"/> is an account-holder 32-byte hex key handle rather than an asset id
    /// — the one-line scope-law difference in <see cref="BuildGrantClaim"/>.
    /// </summary>
    private static bool IsKeyHandle(string subject) =>
        subject is { Length: 32 }
        && subject.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

    /// <summary>
    /// Build a <c>Delegation::Revoke</c> claim — the SAME <c>claim_type</c> for an author's own self-revoke and
    /// an account holder's delegation revoke.
    ///
    /// <para>Structurally minimal: the generic envelope plus the killed grant's claim id and the thread
    /// fields.</para>
    /// </summary>
    public static JsonObject BuildRevokeClaim(DelegationRevokeInputs inputs)
    {
        // This is checked before the idempotency key, so a missing grant id is reported first.
        if (string.IsNullOrWhiteSpace(inputs.RevokesGrantClaimId))
            throw new System.ArgumentException(
                "revokes_grant_claim_id is required — a revoke must name the grant it kills.", nameof(inputs));

        var idempotencyKey = ClientIdempotencyToken.Require(inputs.ClientIdempotencyKey, nameof(inputs));

        // Revokes share the thread rules with grants, so a key-handle subject's revoke also needs
        // a sequence number and, after genesis, a previous claim id.
        return new JsonObject
        {
            // ---- Common envelope
            ["protocol_version"] = 1,
            ["subject"] = inputs.Subject,
            ["operator_id"] = inputs.CprOperatorId,
            ["client_idempotency_key"] = idempotencyKey,
            ["claim_type"] = "delegation_revoke",
            ["client_asserted_time"] = RegistryAnchorClaimBuilder.FormatUtcSecond(inputs.ClientAssertedTime),
            ["revokes_grant_claim_id"] = inputs.RevokesGrantClaimId,
            ["extensions"] = ThreadExtensions(
                IsKeyHandle(inputs.Subject), inputs.SequenceNumber, inputs.PreviousClaimId, nameof(inputs)),
        };
    }

    private static void ValidateGranteeFingerprint(string fingerprint)
    {
        // This check accepts only exactly 128 lowercase hex characters. Uppercase or a null value
        // fails it.
        if (fingerprint is { Length: 128 }
            && fingerprint.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
            return;
        throw new System.ArgumentException(
            "grantee_key_fingerprint must be 128 lowercase hex characters " +
            "(SHA-512 of the grantee's combined public key).",
            nameof(fingerprint));
    }
}
