/*
 * Checks the registry claim client library piece by piece: claim id syntax, the order-free claims
 * root, idempotency tokens, the delegation and anchor claim builders with their input rules,
 * canonical JSON, the HTTP submitter's mapping of responses to result types, the SHA-512 Merkle
 * tree, salted range commitments and the hybrid seed signer. The Grant and Anchor helpers supply
 * valid baselines, and each refusal case changes one field of them with a with-expression, so a
 * failure points at a single rule. Submit sends through an in-process HttpMessageHandler, so the
 * submitter's parsing runs without any network.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Catalog.CanonicalJson;
using Catalog.HybridCrypto;
using Catalog.RegistryClaimClient;

namespace Security.Tests;

public class RegistryClaimClientTests
{
    /// <summary>
    /// 128 lowercase hex characters, the shape the grant builder accepts for a grantee fingerprint;
    /// BadGrants shows that the same value uppercased is refused.
    /// </summary>
    private const string Fingerprint =
        "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    /// <summary>
    /// 32 lowercase hex characters. As a grant or revoke subject, the tests expect it to require a
    /// thread (SequenceNumber, and PreviousClaimId after the first) and to allow RangeStart and
    /// RangeEnd, which an asset-style subject such as "asset1" may not carry.
    /// </summary>
    private const string KeyHandle = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The 500 ms part checks that asserted times are written in whole seconds by truncation: 58.5
    /// s comes out as ":58Z", not ":59Z".
    /// </summary>
    private static readonly DateTime At = new(2026, 1, 27, 7, 0, 58, 500, DateTimeKind.Utc);

    [Fact]
    public void Claim_ids_compose_and_parse()
    {
        // Compose joins subject, operation and ordinal with dots, in that order.
        var id = ClaimIds.Compose("asset1", "op", 7);
        Assert.Equal("asset1.op.7", id);
        Assert.True(ClaimIds.TryParse(id, out var subject, out var op, out var ordinal));
        Assert.Equal(("asset1", "op", 7L), (subject, op, ordinal));
        Assert.Equal(7, ClaimIds.OrdinalOf(id));
        // Each string breaks one rule: empty, only two parts, an ordinal of zero or below, an
        // empty subject or operation, an extra part, or an ordinal that is not a number.
        foreach (var bad in new[] { "", "a.b", "a.b.0", "a.b.-1", "a..1", ".b.1", "a.b.c.1", "a.b.x" })
        {
            Assert.False(ClaimIds.TryParse(bad, out _, out _, out _));
            // OrdinalOf gives null, not an exception, for every id that TryParse refuses.
            Assert.Null(ClaimIds.OrdinalOf(bad));
        }
    }

    [Fact]
    public void Claims_root_ignores_order_and_counts_duplicates()
    {
        // The root is a multiset hash: the order of pairs does not matter, but every repeat is
        // counted.
        var a = ClaimsRoot.Compute([("x.op.1", "op"), ("y.op2.1", "op2")]);
        // Swapping the two pairs leaves the root unchanged, so the pairs are sorted before
        // hashing.
        Assert.Equal(a, ClaimsRoot.Compute([("y.op2.1", "op2"), ("x.op.1", "op")]));
        Assert.NotEqual(a, ClaimsRoot.Compute([("x.op.1", "op"), ("y.op2.1", "op2"), ("x.op.1", "op")]));
        // Expected value traced: each pair becomes "id|type" plus a newline, "x.op.1" sorts before
        // "y.op2.1", and the joined UTF-8 text is hashed with SHA-512 and written as lowercase
        // hex.
        Assert.Equal(Convert.ToHexStringLower(SHA512.HashData("x.op.1|op\ny.op2.1|op2\n"u8)), a);
        // An empty list is not special-cased; it hashes zero bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA512.HashData([])), ClaimsRoot.Compute([]));
    }

    [Fact]
    public void Idempotency_tokens_are_64_lowercase_hex()
    {
        var token = ClientIdempotencyToken.New();
        Assert.True(ClientIdempotencyToken.IsValid(token));
        // Two tokens in a row differ, so New draws fresh randomness on each call.
        Assert.NotEqual(token, ClientIdempotencyToken.New());
        // Require returns the very same string instance when the token is valid.
        Assert.Same(token, ClientIdempotencyToken.Require(token, "t"));
        // Uppercase hex and a 63-character token both fail, so the check is exact on case and on
        // length.
        Assert.False(ClientIdempotencyToken.IsValid(token.ToUpperInvariant()));
        Assert.False(ClientIdempotencyToken.IsValid(token[1..]));
        // null is answered with false rather than an exception.
        Assert.False(ClientIdempotencyToken.IsValid(null!));
        // Replacing the first character with "g" keeps the length but leaves hex; Require throws
        // ArgumentException whose ParamName is the name passed to it.
        Assert.Equal("t", Assert.Throws<ArgumentException>(() => ClientIdempotencyToken.Require("g" + token[1..], "t")).ParamName);
    }

    /// <summary>
    /// A grant that passes every check: both "anchor" and "store" operations, each with its own
    /// detail list, an expiry 30 days after At, and Kind "work"; the subject argument lets callers
    /// switch to the key-handle form.
    /// </summary>
    private static DelegationGrantInputs Grant(string subject = "asset1") => new(
        subject, "op", ClientIdempotencyToken.New(), Fingerprint, ["anchor", "store"], At,
        ExpiresAt: At.AddDays(30), AnchorRegistryTypes: ["work_session"], StoreRoles: ["master"], Kind: "work");

    [Fact]
    public void Delegation_grant_and_revoke_claims_are_built()
    {
        var claim = DelegationClaimBuilder.BuildGrantClaim(Grant());
        Assert.Equal("delegation_grant", (string?)claim["claim_type"]);
        // client_asserted_time drops At's milliseconds.
        Assert.Equal("2026-01-27T07:00:58Z", (string?)claim["client_asserted_time"]);
        var grant = claim["grant"]!;
        Assert.Equal(Fingerprint, (string?)grant["grantee_key_fingerprint"]);
        // expires_at is At plus 30 days, also cut to whole seconds.
        Assert.Equal("2026-02-26T07:00:58Z", (string?)grant["expires_at"]);
        Assert.Equal("work", (string?)grant["kind"]);
        // Each operation becomes an object in the order given, carrying only its own detail:
        // registry_types for anchor, roles for store.
        Assert.Equal("""[{"op":"anchor","registry_types":["work_session"]},{"op":"store","roles":["master"]}]""",
            grant["operations"]!.ToJsonString());
        // A grant on an asset-style subject has no thread, so extensions is an empty object rather
        // than being left out.
        Assert.Equal("{}", claim["extensions"]!.ToJsonString());

        // A key-handle grant is accepted with a one-value range (start equal to end), sequence 2,
        // and a previous claim id under the same subject.
        var accountGrant = DelegationClaimBuilder.BuildGrantClaim(Grant(KeyHandle) with
            { RangeStart = 5, RangeEnd = 5, SequenceNumber = 2, PreviousClaimId = $"{KeyHandle}.op.1", StoreLabels = [KeyHandle] });
        Assert.Equal(5, (long)accountGrant["grant"]!["range_start"]!);
        // The thread fields go into extensions, not into grant; the $$ raw string keeps single
        // braces literal and interpolates only {{KeyHandle}}.
        Assert.Equal($$"""{"sequence_number":2,"previous_claim_id":"{{KeyHandle}}.op.1"}""", accountGrant["extensions"]!.ToJsonString());

        // A revoke on a key-handle subject at sequence 1 needs no previous claim id.
        var revoke = DelegationClaimBuilder.BuildRevokeClaim(new DelegationRevokeInputs(
            KeyHandle, "op", ClientIdempotencyToken.New(), "asset1.op.2", At, SequenceNumber: 1));
        Assert.Equal("delegation_revoke", (string?)revoke["claim_type"]);
        Assert.Equal("asset1.op.2", (string?)revoke["revokes_grant_claim_id"]);
        // At sequence 1 the builder writes no previous_claim_id at all.
        Assert.Equal("""{"sequence_number":1}""", revoke["extensions"]!.ToJsonString());
    }

    /// <summary>
    /// Every entry is the valid baseline with one rule broken: an uppercase fingerprint; a short
    /// idempotency key; empty, uppercase or repeated operations; a detail list for an operation not
    /// requested; a malformed store label; empty, uppercase or repeated roles; a range on an asset
    /// subject, a range without an end, or a start above the end; an unknown kind; a sequence on an
    /// asset subject; a key-handle subject without a sequence; a previous id at sequence 1; a blank
    /// previous id later on.
    /// </summary>
    public static TheoryData<DelegationGrantInputs> BadGrants()
    {
        var g = Grant();
        return new()
        {
            g with { GranteeKeyFingerprint = Fingerprint.ToUpperInvariant() },
            g with { ClientIdempotencyKey = "short" },
            g with { Operations = [] },
            g with { Operations = ["Anchor"] },
            g with { Operations = ["anchor", "anchor"], StoreRoles = null },
            g with { Operations = ["anchor"] },
            g with { Operations = ["store"], AnchorRegistryTypes = null, StoreLabels = ["not-a-label"] },
            g with { StoreRoles = [] },
            g with { StoreRoles = ["Master"] },
            g with { StoreRoles = ["a", "a"] },
            g with { RangeStart = 1, RangeEnd = 2 },
            g with { Subject = KeyHandle, RangeStart = 1, SequenceNumber = 1 },
            g with { Subject = KeyHandle, RangeStart = 3, RangeEnd = 2, SequenceNumber = 1 },
            g with { Kind = "movies" },
            g with { SequenceNumber = 1 },
            g with { Subject = KeyHandle },
            g with { Subject = KeyHandle, SequenceNumber = 1, PreviousClaimId = "x.op.1" },
            g with { Subject = KeyHandle, SequenceNumber = 2, PreviousClaimId = " " },
        };
    }

    /// <summary>
    /// Each BadGrants case must be refused with ArgumentException, rather than with another
    /// exception or a built claim.
    /// </summary>
    [Theory]
    [MemberData(nameof(BadGrants))]
    public void Delegation_grant_refuses_invalid_inputs(DelegationGrantInputs inputs) =>
        Assert.Throws<ArgumentException>(() => DelegationClaimBuilder.BuildGrantClaim(inputs));

    [Fact]
    public void Delegation_revoke_refuses_missing_grant_and_bad_thread()
    {
        // A revoke that would build; each assertion below changes one field of it.
        var r = new DelegationRevokeInputs("asset1", "op", ClientIdempotencyToken.New(), "asset1.op.2", At);
        // A blank grant id is refused in the same way as a missing one.
        Assert.Throws<ArgumentException>(() => DelegationClaimBuilder.BuildRevokeClaim(r with { RevokesGrantClaimId = " " }));
        // An asset-style subject may not carry a sequence number.
        Assert.Throws<ArgumentException>(() => DelegationClaimBuilder.BuildRevokeClaim(r with { SequenceNumber = 1 }));
        // A key-handle subject must carry one.
        Assert.Throws<ArgumentException>(() => DelegationClaimBuilder.BuildRevokeClaim(r with { Subject = KeyHandle }));
    }

    /// <summary>
    /// A valid anchor at sequence 2 that follows "s1.op.2". The interval runs from five minutes
    /// before At up to At, and the Merkle root is 128 hex characters. Callers vary the sequence and
    /// the previous id to test the thread rule.
    /// </summary>
    private static RegistryAnchorInputs Anchor(long seq = 2, string? previous = "s1.op.2") => new(
        "s1", "op", ClientIdempotencyToken.New(), "work_session", "catalog-work", seq, previous,
        At.AddMinutes(-5), At, 3, new string('a', 128), At, GrantedBy: "g.op.1");

    [Fact]
    public void Anchor_claim_carries_its_fields_in_extensions_and_canonicalizes()
    {
        var claim = RegistryAnchorClaimBuilder.BuildClaim(Anchor());
        Assert.Equal("2026-01-27T07:00:58Z", (string?)claim["client_asserted_time"]);
        var ext = claim["extensions"]!;
        Assert.Equal(2, (long)ext["sequence_number"]!);
        Assert.Equal("s1.op.2", (string?)ext["previous_claim_id"]);
        // interval_start traced: At minus five minutes, with the 500 ms dropped.
        Assert.Equal("2026-01-27T06:55:58Z", (string?)ext["interval_start"]);
        Assert.Equal(new string('a', 128), (string?)ext["merkle_root"]);
        // The algorithm name is written by the builder; it is not one of the inputs.
        Assert.Equal("SHA-512", (string?)ext["merkle_algorithm"]);
        Assert.Equal("g.op.1", (string?)ext["granted_by"]);
        // At sequence 1, with no previous id and no GrantedBy, the claim builds and granted_by is
        // left out of extensions.
        Assert.Null(RegistryAnchorClaimBuilder.BuildClaim(Anchor(1, null) with { GrantedBy = null })["extensions"]!["granted_by"]);

        // The canonical form sorts keys at every depth, so claim_type comes first, granted_by
        // leads extensions, and subject sorts after protocol_version at the end.
        var jcs = Encoding.UTF8.GetString(new JcsSerializer().Canonicalize(claim.ToJsonString()));
        Assert.StartsWith("{\"claim_type\":\"registry_anchor\",\"client_asserted_time\":", jcs);
        Assert.Contains("\"extensions\":{\"granted_by\":\"g.op.1\",\"interval_end\":", jcs);
        Assert.EndsWith("\"protocol_version\":1,\"subject\":\"s1\"}", jcs);
    }

    [Fact]
    public void Anchor_claim_refuses_bad_token_and_thread()
    {
        // Too short to be an idempotency token.
        Assert.Throws<ArgumentException>(() => RegistryAnchorClaimBuilder.BuildClaim(Anchor() with { ClientIdempotencyKey = "x" }));
        // Sequences start at 1.
        Assert.Throws<ArgumentException>(() => RegistryAnchorClaimBuilder.BuildClaim(Anchor(0, null)));
        // The first claim of a thread has no predecessor.
        Assert.Throws<ArgumentException>(() => RegistryAnchorClaimBuilder.BuildClaim(Anchor(1, "s1.op.1")));
        // Any later claim must name its predecessor.
        Assert.Throws<ArgumentException>(() => RegistryAnchorClaimBuilder.BuildClaim(Anchor(2, null)));
    }

    [Theory]
    [InlineData("""{"b":1,"a":2,"\u00e9":0,"B":3}""", """{"B":3,"a":2,"b":1,"é":0}""")]
    [InlineData("""[1.0,-0,1e21,1e-7,123456789012345680000,0.000001,1.5E+300,-2.5e-10]""", """[1,0,1e+21,1e-7,123456789012345680000,0.000001,1.5e+300,-2.5e-10]""")]
    [InlineData("""["\u0001\"\\\/\n\t€😀",true,null,false]""", "[\"\\u0001\\\"\\\\/\\n\\t€😀\",true,null,false]")]
    [InlineData("{\"\\ud83d\\ude00\":1,\"\\ufb33\":2}", "{\"\U0001F600\":1,\"\uFB33\":2}")]
    public void Jcs_sorts_keys_and_writes_numbers_and_strings_canonically(string json, string expected)
    {
        var jcs = new JcsSerializer();
        Assert.Equal(expected, Encoding.UTF8.GetString(jcs.Canonicalize(json)));
        using var doc = JsonDocument.Parse(json);
        // The string and JsonElement overloads must produce the same bytes.
        Assert.Equal(jcs.Canonicalize(json), jcs.Canonicalize(doc.RootElement));
    }

    /// <summary>
    /// Hands every request to the given delegate, so an HttpClient built on it never opens a
    /// connection.
    /// </summary>
    private sealed class Responder(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => respond(request, ct);
    }

    /// <summary>
    /// Each call builds a new submitter and client. The handler checks that the request is a PUT to
    /// v1/claims, joined to the base with a single slash, then answers with the given status and
    /// body and an auth-expiry header of 60.
    /// </summary>
    private static Task<SubmitClaimResult> Submit(HttpStatusCode status, string body, TimeSpan? timeout = null) =>
        new HttpClaimSubmitter().SubmitAsync(
            new HttpClient(new Responder(async (r, ct) =>
            {
                Assert.Equal(HttpMethod.Put, r.Method);
                Assert.Equal("http://cpr.test/v1/claims", r.RequestUri!.ToString());
                // When a timeout is given, the handler waits 5 s on the cancellation token, so the
                // client's shorter timeout cancels the request first.
                if (timeout != null) await Task.Delay(TimeSpan.FromSeconds(5), ct);
                var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
                // The submitter reads this header into AuthExpiresInSeconds.
                response.Headers.Add("X-Registry-Auth-Expires-In", "60");
                return response;
            })) { Timeout = timeout ?? TimeSpan.FromSeconds(30) },
            "http://cpr.test/", "{}"u8.ToArray());

    [Fact]
    public async Task Submitter_maps_each_response()
    {
        var accepted = Assert.IsType<SubmitAccepted>(await Submit(HttpStatusCode.OK,
            """{"status":"accepted","claim_id":"s.op.2","claim_digest":"d","subject":"s","server_received_time":"2026-01-27T07:00:58Z","ack":{"claim_id":"s.op.2","claim_digest":"d","algorithm":"a","parameter_set":"p","public_key":"k","signature":"g"}}"""));
        // ClaimId and ClaimDigest come from the body; the 60 comes from the header.
        Assert.Equal(("s.op.2", "d", 60L), (accepted.ClaimId, accepted.ClaimDigest, accepted.AuthExpiresInSeconds!.Value));
        Assert.Equal("g", accepted.Ack!.Signature);
        // accepted_replay maps to its own result type.
        Assert.IsType<SubmitReplayAccepted>(await Submit(HttpStatusCode.OK, """{"status":"accepted_replay","claim_id":"c","claim_digest":"d"}"""));

        var rejected = Assert.IsType<SubmitRejected>(await Submit(HttpStatusCode.Conflict,
            """{"error_code":"ORDINAL_CONFLICT","path":"/claim","message":"m","debit_applied":true}"""));
        // The 409 status is carried into HttpStatus along with the body's fields.
        Assert.Equal(("ORDINAL_CONFLICT", "/claim", true, 409), (rejected.ErrorCode, rejected.Path, rejected.DebitApplied, rejected.HttpStatus));
        // A 400 whose body lacks error_code is still a rejection, with code "UNKNOWN".
        Assert.Equal("UNKNOWN", Assert.IsType<SubmitRejected>(await Submit(HttpStatusCode.BadRequest, "{}")).ErrorCode);

        // 503 and 429 are retryable, and the reason carries the status.
        Assert.StartsWith("http 503", Assert.IsType<SubmitTransientFailure>(await Submit(HttpStatusCode.ServiceUnavailable, "busy")).Reason);
        Assert.StartsWith("http 429", Assert.IsType<SubmitTransientFailure>(await Submit(HttpStatusCode.TooManyRequests, "")).Reason);
        // A 400 whose body is not JSON counts as transient, not as a rejection.
        Assert.StartsWith("non-json", Assert.IsType<SubmitTransientFailure>(await Submit(HttpStatusCode.BadRequest, "<html>")).Reason);
        // A 200 with no known status, or with a body that does not parse, is transient too.
        Assert.StartsWith("malformed_200", Assert.IsType<SubmitTransientFailure>(await Submit(HttpStatusCode.OK, """{"claim_id":"c"}""")).Reason);
        Assert.StartsWith("malformed_200", Assert.IsType<SubmitTransientFailure>(await Submit(HttpStatusCode.OK, "not json")).Reason);
        // The 50 ms client timeout against the 5 s delay yields "http_timeout".
        Assert.Equal("http_timeout", Assert.IsType<SubmitTransientFailure>(await Submit(HttpStatusCode.OK, "{}", TimeSpan.FromMilliseconds(50))).Reason);
        // A base URL that does not parse becomes a transient failure result rather than an
        // exception.
        Assert.StartsWith("invalid-operator-url", Assert.IsType<SubmitTransientFailure>(
            await new HttpClaimSubmitter().SubmitAsync(new HttpClient(), "not a url", [])).Reason);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    [InlineData(4)]
    public void Merkle_tree_proves_every_leaf(int count)
    {
        var tree = new MerkleDigestTreeBuilder();
        // The leaves are 64-byte SHA-512 digests of the single bytes 0, 1, 2, and so on.
        var leaves = Enumerable.Range(0, count).Select(i => SHA512.HashData([(byte)i])).ToList();
        leaves.ForEach(tree.AddLeaf);
        var root = tree.Build();
        // Build returns the root, and GetRootHash returns the same value afterwards.
        Assert.Equal(root, tree.GetRootHash());
        // A single leaf is its own root, with no further hashing.
        if (count == 1) Assert.Equal(Convert.ToHexStringLower(leaves[0]), root);
        if (count == 3)
        {
            var pad = SHA512.HashData([]);
            // Three leaves traced: the odd level is padded with the SHA-512 of empty input, and
            // each parent is the SHA-512 of the left child's bytes followed by the right child's.
            var expected = SHA512.HashData([.. SHA512.HashData([.. leaves[0], .. leaves[1]]), .. SHA512.HashData([.. leaves[2], .. pad])]);
            Assert.Equal(Convert.ToHexStringLower(expected), root);
        }
        for (var i = 0; i < count; i++)
        {
            var proof = tree.GetProof(i)!;
            Assert.True(MerkleDigestTreeBuilder.VerifyProof(proof));
            // Replacing only the leaf hash must make the same path fail.
            proof.LeafHash = Convert.ToHexStringLower(SHA512.HashData("x"u8));
            Assert.False(MerkleDigestTreeBuilder.VerifyProof(proof));
        }
        // A negative index gives null rather than throwing.
        Assert.Null(tree.GetProof(-1));
    }

    [Fact]
    public void Merkle_tree_built_again_after_another_leaf_matches_a_fresh_tree()
    {
        var leaves = Enumerable.Range(0, 4).Select(i => SHA512.HashData([(byte)i])).ToList();
        var tree = new MerkleDigestTreeBuilder();
        leaves.Take(3).ToList().ForEach(tree.AddLeaf);
        tree.Build();
        // Adding a leaf after Build must make the next Build start from all four leaves, not
        // extend the earlier result.
        tree.AddLeaf(leaves[3]);
        var fresh = new MerkleDigestTreeBuilder();
        leaves.ForEach(fresh.AddLeaf);
        Assert.Equal(fresh.Build(), tree.Build());
    }

    [Fact]
    public void Merkle_tree_of_nothing_is_the_empty_hash()
    {
        var tree = new MerkleDigestTreeBuilder();
        // An empty tree's root is the SHA-512 of zero bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA512.HashData([])), tree.Build());
        // With no leaves there is nothing to prove.
        Assert.Null(tree.GetProof(0));
        // A 32-byte leaf is refused, while the 64-byte digests above are accepted.
        Assert.Throws<ArgumentException>(() => tree.AddLeaf(new byte[32]));
    }

    /// <summary>
    /// A deterministic IRandomSource: it writes 0, 1, 2 and onward across calls, wraps after 255
    /// through byte overflow, and each new instance starts again at 0.
    /// </summary>
    private sealed class CountingRandom : IRandomSource
    {
        private byte _next;
        public void NextBytes(Span<byte> destination)
        {
            for (var i = 0; i < destination.Length; i++) destination[i] = _next++;
        }
    }

    [Fact]
    public void Range_commitment_builds_rebuilds_and_opens()
    {
        // Two entries, each an integer with a kind; an empty kind is allowed.
        var entries = new[] { new RangeCommitmentEntry(5, "price"), new RangeCommitmentEntry(9, "") };
        var built = RangeCommitment.Build(entries, new CountingRandom());
        // Two fresh CountingRandom instances give the same bytes, so the same entries must give
        // the same root.
        Assert.Equal(built.RootHex, RangeCommitment.Build(entries, new CountingRandom()).RootHex);
        // PrivateState alone is enough to recompute the root.
        var rebuilt = RangeCommitment.Rebuild(built.PrivateState);
        Assert.Equal(built.RootHex, rebuilt.RootHex);
        foreach (var o in built.Openings)
            Assert.True(RangeCommitment.VerifyOpening(built.RootHex, o.AssetInteger, o.Kind, o.SaltHex, o.Path));
        var first = built.Openings[0];
        // Each refusal below changes one part of a valid opening: the integer, the kind, the path
        // cut to four steps, a negative integer, or the Side of every step.
        Assert.False(RangeCommitment.VerifyOpening(built.RootHex, 6, first.Kind, first.SaltHex, first.Path));
        Assert.False(RangeCommitment.VerifyOpening(built.RootHex, first.AssetInteger, "other", first.SaltHex, first.Path));
        Assert.False(RangeCommitment.VerifyOpening(built.RootHex, first.AssetInteger, first.Kind, first.SaltHex, first.Path!.Take(4).ToList()));
        Assert.False(RangeCommitment.VerifyOpening(built.RootHex, -1, first.Kind, first.SaltHex, first.Path));
        Assert.False(RangeCommitment.VerifyOpening(built.RootHex, first.AssetInteger, first.Kind, first.SaltHex,
            first.Path!.Select(p => p with { Side = "X" }).ToList()));
        // An empty list is refused, and so is a repeated integer even when the kinds differ, and
        // so are 33 entries.
        Assert.Throws<ArgumentException>(() => RangeCommitment.Build([]));
        Assert.Throws<ArgumentException>(() => RangeCommitment.Build([new(1, ""), new(1, "x")]));
        Assert.Throws<ArgumentException>(() => RangeCommitment.Build(Enumerable.Range(0, 33).Select(i => new RangeCommitmentEntry(i, "")).ToList()));
    }

    [Fact]
    public void Range_commitment_refuses_malformed_private_state()
    {
        // The private state of a one-entry commitment is parsed so that single fields can be
        // altered.
        var state = JsonNode.Parse(RangeCommitment.Build([new(5, "k")], new CountingRandom()).PrivateState)!;
        // Each variant alters a deep copy, so every case differs from the valid state by exactly
        // one change.
        string With(Action<JsonNode> change)
        {
            var copy = state.DeepClone();
            change(copy);
            return copy.ToJsonString();
        }
        // Refused: empty text, non-JSON, JSON null, v set to 2, s set to 16, no entries, one dummy
        // removed, a negative integer, non-hex salt, slot 32, a dummy placed on the entry's slot,
        // and a dummy hash that is too short.
        foreach (var bad in new[]
        {
            "", "not json", "null",
            With(s => s["v"] = 2),
            With(s => s["s"] = 16),
            With(s => s["entries"] = new JsonArray()),
            With(s => s["dummies"]!.AsArray().RemoveAt(0)),
            With(s => s["entries"]![0]!["i"] = -1),
            With(s => s["entries"]![0]!["salt"] = "zz"),
            With(s => s["entries"]![0]!["slot"] = 32),
            With(s => s["dummies"]![0]!["slot"] = (int)s["entries"]![0]!["slot"]!),
            With(s => s["dummies"]![0]!["h"] = "00"),
        })
            Assert.Throws<ArgumentException>(() => RangeCommitment.Rebuild(bad));
    }

    [Fact]
    public void Hybrid_seed_signer_signs_the_canonical_claim()
    {
        // Generate returns the public key and seed pair that the signer takes unchanged.
        var (publicKey, seed) = HybridKeyGenerator.Generate();
        IRegistryClaimSigner signer = new HybridSeedClaimSigner(publicKey, seed);
        // The signed bytes are the JCS form of the claim, not its plain ToJsonString output.
        var bytes = new JcsSerializer().Canonicalize(RegistryAnchorClaimBuilder.BuildClaim(Anchor()).ToJsonString());
        var signature = signer.Sign(bytes);
        // The signature is checked against the signer's combined public key under the hybrid
        // Ed25519 and ML-DSA-65 profile.
        Assert.True(new HybridEd25519MlDsa65SignatureVerifier().Verify(bytes, signature, signer.CombinedPublicKey, SigningProfiles.HybridEd25519MlDsa65));
        // Dropping one byte from the public key, or from the seed, is refused at construction.
        Assert.Throws<ArgumentException>(() => new HybridSeedClaimSigner(publicKey[1..], seed));
        Assert.Throws<ArgumentException>(() => new HybridSeedClaimSigner(publicKey, seed[1..]));
    }
}
