/*
 * Builds the exact byte form of registry request and response envelopes, and computes the SHA-512
 * digests that some of those envelopes carry. Every Build method hands its values to Encode in a
 * fixed order: envelope type, destination, request id, sender id, operation name, timestamp, then
 * the operation's own fields. Encode replaces nulls with empty strings, joins the parts with '|'
 * and returns the UTF-8 bytes. The digest helpers return base64 strings meant to be passed into
 * builders such as BuildCreateChatAddress, BuildCreateMailAddress, BuildIssueChatCert and
 * BuildGetClaims. The class holds no state, so the same inputs always give the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Catalog.ModuleIpc;

public static class CrossModuleCanonical
{
    /// <summary>
    /// First segment of every envelope built here except the register-module response.
    /// </summary>
    private const string RequestType = "registry-request";
    /// <summary>
    /// Used only by BuildRegisterModuleResponse; it is the one thing that makes a response differ
    /// from a request built from the same values.
    /// </summary>
    private const string ResponseType = "registry-response";

    /// <summary>
    /// With illustrative values this gives "registry-request|m1|r1|u1|register-module|t1|KEY", with
    /// the declared base64 key as the seventh and last segment.
    /// </summary>
    public static byte[] BuildRegisterModuleRequest(
        string to, string requestId, string requesterId, string requestedAt,
        string declaredPubkeyBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "register-module", requestedAt, declaredPubkeyBase64);
    }

    /// <summary>
    /// Has the same seven segments as the request, with the responder id and response time in the
    /// request's sender and time slots.
    /// </summary>
    public static byte[] BuildRegisterModuleResponse(
        string to, string requestId, string responderId, string respondedAt,
        string declaredPubkeyBase64)
    {
        return Encode(
            ResponseType, to, requestId, responderId,
            "register-module", respondedAt, declaredPubkeyBase64);
    }

    /// <summary>
    /// The claim UUID, fingerprint and base64 challenge follow the timestamp in that order, giving
    /// nine segments.
    /// </summary>
    public static byte[] BuildSignChallenge(
        string to, string requestId, string requesterId, string requestedAt,
        string claimUuid, string fingerprint, string challengeBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "sign-challenge", requestedAt, claimUuid, fingerprint, challengeBase64);
    }

    /// <summary>
    /// Carries base64 digests of the blob and of the associated data, not the data itself, after
    /// the key fingerprint.
    /// </summary>
    public static byte[] BuildSignBlob(
        string to, string requestId, string requesterId, string requestedAt,
        string fingerprint, string blobDigestBase64, string aadDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "sign-blob", requestedAt, fingerprint, blobDigestBase64, aadDigestBase64);
    }

    /// <summary>
    /// The target operator id, fingerprint and asset id are placed after the timestamp in that
    /// order.
    /// </summary>
    public static byte[] BuildFetchPurchaseReceipt(
        string to, string requestId, string requesterId, string requestedAt,
        string targetOperatorId, string fingerprint, string assetId)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "fetch-purchase-receipt", requestedAt,
            targetOperatorId, fingerprint, assetId);
    }

    public static byte[] BuildAcquireAssetId(
        string to, string requestId, string requesterId, string requestedAt,
        long count, string format, string idempotencyToken, string? kind = null)
    {
        // Formats the count with the invariant culture, so 1000 becomes "1000" with no group
        // separator and -5 uses a plain hyphen on every machine. An empty kind is not treated as
        // null: it still adds a tenth, empty segment, so the bytes end in '|'.
        var c = count.ToString(CultureInfo.InvariantCulture);
        // When `kind` is provided it is appended as an extra segment; when `kind` is null the
        // shorter legacy shape is emitted.
        return kind is null
            ? Encode(RequestType, to, requestId, requesterId,
                "acquire-asset-id", requestedAt,
                c, format, idempotencyToken)
            : Encode(RequestType, to, requestId, requesterId,
                "acquire-asset-id", requestedAt,
                c, format, idempotencyToken, kind);
    }

    /// <summary>
    /// Because parentAssetId defaults to an empty string, the parent segment is always present: an
    /// asset with no parent produces bytes ending in "token|".
    /// </summary>
    public static byte[] BuildRegisterAsset(
        string to, string requestId, string requesterId, string requestedAt,
        string assetId, string filesDigestBase64, string idempotencyToken,
        string parentAssetId = "")
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "register-asset", requestedAt,
            assetId, filesDigestBase64, idempotencyToken,
            parentAssetId);
    }

    /// <summary>
    /// The fields match BuildReparentAsset; only the operation name tells the two apart.
    /// </summary>
    public static byte[] BuildAttachAsset(
        string to, string requestId, string requesterId, string requestedAt,
        string assetId, string newParentAssetId)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "attach-asset", requestedAt,
            assetId, newParentAssetId);
    }

    /// <summary>
    /// The label is the last of four payload segments, after the idempotency token.
    /// </summary>
    public static byte[] BuildStoreAsset(
        string to, string requestId, string requesterId, string requestedAt,
        string assetId, string filesDigestBase64, string idempotencyToken,
        string label)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "store-asset", requestedAt,
            assetId, filesDigestBase64, idempotencyToken, label);
    }

    /// <summary>
    /// Has no payload, only the six header segments.
    /// </summary>
    public static byte[] BuildListAssets(
        string to, string requestId, string requesterId, string requestedAt)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "list-assets", requestedAt);
    }

    /// <summary>
    /// The asset id, package id and role follow the timestamp in that order.
    /// </summary>
    public static byte[] BuildRetrieveAsset(
        string to, string requestId, string requesterId, string requestedAt,
        string assetId, string packageId, string role)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "retrieve-asset", requestedAt,
            assetId, packageId, role);
    }

    /// <summary>
    /// Takes one base64 digest that stands for a set of asset ids, followed by the role.
    /// </summary>
    public static byte[] BuildAssetStatus(
        string to, string requestId, string requesterId, string requestedAt,
        string assetIdsDigestBase64, string role)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "asset-status", requestedAt,
            assetIdsDigestBase64, role);
    }

    /// <summary>
    /// The longest envelope here, with 14 segments. The expiry value is passed through exactly as
    /// the caller formatted it.
    /// </summary>
    public static byte[] BuildShareAsset(
        string to, string requestId, string requesterId, string requestedAt,
        string assetId, string role, string granularity, string packageId,
        string recipientCid, string scope, string operatorId, string expiresAt)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "share-asset", requestedAt,
            assetId, role, granularity, packageId,
            recipientCid, scope, operatorId, expiresAt);
    }

    /// <summary>Builds the describe-asset envelope; the recursive flag is encoded as
    /// "true" or "false".</summary>
    public static byte[] BuildDescribeAsset(
        string to, string requestId, string requesterId, string requestedAt,
        string assetId, bool recursive)
    {
        // Writes literal lowercase text. bool.ToString() would give "True" or "False", which would
        // produce different bytes.
        return Encode(
            RequestType, to, requestId, requesterId,
            "describe-asset", requestedAt,
            assetId, recursive ? "true" : "false");
    }

    /// <summary>
    /// The recipient CID comes before the asset id.
    /// </summary>
    public static byte[] BuildListKeyWraps(
        string to, string requestId, string requesterId, string requestedAt,
        string recipientCid, string assetId)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "list-key-wraps", requestedAt,
            recipientCid, assetId);
    }

    /// <summary>
    /// The numeric key-wrap id is formatted with the invariant culture so its digits do not depend
    /// on the local culture. The five key-wrap fields that follow keep the caller's strings
    /// unchanged.
    /// </summary>
    public static byte[] BuildRevokeKeyWrap(
        string to, string requestId, string requesterId, string requestedAt,
        long keyWrapId, string innerKind, string innerId, string outerKind,
        string outerId, string rowIssuedAt)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "revoke-key-wrap", requestedAt,
            keyWrapId.ToString(CultureInfo.InvariantCulture),
            innerKind, innerId, outerKind, outerId, rowIssuedAt);
    }

    /// <summary>
    /// A single payload segment, the asset id, giving seven segments.
    /// </summary>
    public static byte[] BuildReadAsset(
        string to, string requestId, string requesterId, string requestedAt, string assetId)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "read-asset", requestedAt, assetId);
    }

    /// <summary>
    /// The new parent id is the second payload segment; the layout is the same as attach-asset.
    /// </summary>
    public static byte[] BuildReparentAsset(
        string to, string requestId, string requesterId, string requestedAt,
        string assetId, string newParentAssetId)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "reparent-asset", requestedAt,
            assetId, newParentAssetId);
    }

    /// <summary>
    /// Has no payload, only the six header segments, like list-assets.
    /// </summary>
    public static byte[] BuildListContainers(
        string to, string requestId, string requesterId, string requestedAt)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "list-containers", requestedAt);
    }

    /// <summary>
    /// The context string is the only payload segment.
    /// </summary>
    public static byte[] BuildListSchemas(
        string to, string requestId, string requesterId, string requestedAt, string context)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "list-schemas", requestedAt, context);
    }

    /// <summary>
    /// The identity string is the only payload segment.
    /// </summary>
    public static byte[] BuildGetSchema(
        string to, string requestId, string requesterId, string requestedAt, string identity)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "get-schema", requestedAt, identity);
    }

    /// <summary>
    /// The pubkey digest, wrapped-key digest and AAD digest are digests, while hkdfInfo is the raw
    /// info string, placed third of the four payload fields.
    /// </summary>
    public static byte[] BuildDecapsulateEfsEncrypt(
        string to, string requestId, string requesterId, string requestedAt,
        string recipientPubkeyDigest, string wrappedKeyDigestBase64,
        string hkdfInfo, string aadDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "decapsulate-efs-encrypt", requestedAt,
            recipientPubkeyDigest, wrappedKeyDigestBase64,
            hkdfInfo, aadDigestBase64);
    }

    /// <summary>
    /// Builds the get-active-identity envelope. No payload — active identity is implied.
    /// </summary>
    public static byte[] BuildGetActiveIdentity(
        string to, string requestId, string requesterId, string requestedAt)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "get-active-identity", requestedAt);
    }

    /// <summary>
    /// Carries only a base64 digest of the derivation info, not the info itself.
    /// </summary>
    public static byte[] BuildDerive(
        string to, string requestId, string requesterId, string requestedAt,
        string infoDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "derive", requestedAt, infoDigestBase64);
    }

    /// <summary>
    /// The OIDC request id is the only payload segment.
    /// </summary>
    public static byte[] BuildOidcConsent(
        string to, string requestId, string requesterId, string requestedAt,
        string oidcRequestId)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "oidc-consent", requestedAt, oidcRequestId);
    }

    /// <summary>
    /// The single payload segment is a CID-set digest in the form that ComputeCidsDigest returns.
    /// </summary>
    public static byte[] BuildGetClaims(
        string to, string requestId, string requesterId, string requestedAt,
        string cidsDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "get-claims", requestedAt, cidsDigestBase64);
    }

    /// <summary>
    /// The operation name on the wire is "issue-cert", while the mail form uses "issue-mail-cert".
    /// </summary>
    public static byte[] BuildIssueChatCert(
        string to, string requestId, string requesterId, string requestedAt,
        string subkeyPubkeyDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "issue-cert", requestedAt,
            subkeyPubkeyDigestBase64);
    }

    /// <summary>
    /// The fields and their order match BuildDecapsulateEfsEncrypt exactly; only the operation name
    /// differs.
    /// </summary>
    public static byte[] BuildDecapChatEpoch(
        string to, string requestId, string requesterId, string requestedAt,
        string recipientPubkeyDigest, string wrappedKeyDigestBase64,
        string hkdfInfo, string aadDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "decap-chat-epoch", requestedAt,
            recipientPubkeyDigest, wrappedKeyDigestBase64,
            hkdfInfo, aadDigestBase64);
    }

    /// <summary>
    /// The address digest is computed by ComputeChatAddressDigest from the peer CID and the address
    /// value.
    /// </summary>
    public static byte[] BuildCreateChatAddress(
        string to, string requestId, string requesterId, string requestedAt,
        string chatAddressDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "create-chat-address", requestedAt,
            chatAddressDigestBase64);
    }

    /// <summary>
    /// Reference canonicalization for the chat-address digest:
    /// base64 of SHA-512 over <c>peerCid + "|" + chatAddressValue</c>.
    /// </summary>
    public static string ComputeChatAddressDigest(string peerCid, string chatAddressValue)
    {
        // For peerCid "p1" and value "x" the hashed material is the UTF-8 bytes of "p1|x".
        var material = Encoding.UTF8.GetBytes(peerCid + "|" + chatAddressValue);
        // A SHA-512 hash is 64 bytes, so the returned base64 string is always 88 characters long.
        return Convert.ToBase64String(SHA512.HashData(material));
    }

    /// <summary>
    /// Reference canonicalization for subkey-pubkey digest: base64 of <c>SHA-512(subkey_pubkey)</c>.
    /// </summary>
    public static string ComputeSubkeyPubkeyDigest(ReadOnlySpan<byte> subkeyPubkey) =>
        Convert.ToBase64String(SHA512.HashData(subkeyPubkey));

    /// <summary>
    /// Mail-side mirror of <see cref="BuildIssueChatCert"/>.
    /// </summary>
    public static byte[] BuildIssueMailCert(
        string to, string requestId, string requesterId, string requestedAt,
        string subkeyPubkeyDigestBase64)
    {
        // Uses "issue-mail-cert", where the chat form uses "issue-cert".
        return Encode(
            RequestType, to, requestId, requesterId,
            "issue-mail-cert", requestedAt,
            subkeyPubkeyDigestBase64);
    }

    /// <summary>
    /// Mail-side mirror of <see cref="BuildCreateChatAddress"/>.
    /// </summary>
    public static byte[] BuildCreateMailAddress(
        string to, string requestId, string requesterId, string requestedAt,
        string mailAddressDigestBase64)
    {
        // Pairs with ComputeMailAddressDigest, which hashes only the address value, unlike the
        // chat form, which also hashes the peer CID.
        return Encode(
            RequestType, to, requestId, requesterId,
            "create-mail-address", requestedAt,
            mailAddressDigestBase64);
    }

    /// <summary>
    /// Reference canonicalization for mail-address digest: base64 of
    /// <c>SHA-512(addressValue)</c>.
    /// </summary>
    public static string ComputeMailAddressDigest(string mailAddressValue) =>
        Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(mailAddressValue)));

    /// <summary>
    /// Canonicalization helper for a set of <paramref name="cids"/>: the CIDs are sorted
    /// ordinally (locale-independent), joined with commas, hashed with SHA-512 and
    /// base64-wrapped.
    /// </summary>
    public static string ComputeCidsDigest(IEnumerable<string> cids)
    {
        // Ordinal sorting makes the digest independent of input order and of locale. For example,
        // {"b","a","B"} joins as "B,a,b", because uppercase letters sort before lowercase ones.
        // Duplicates are kept, so {"a","a"} gives a different digest from {"a"}. An empty set
        // hashes the empty string.
        var sorted = string.Join(",", cids.OrderBy(c => c, StringComparer.Ordinal));
        return Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(sorted)));
    }

    /// <summary>
    /// This has the same shape as BuildGetActiveCidSigningKey; only the operation name differs.
    /// </summary>
    public static byte[] BuildGetActiveSigningKey(
        string to, string requestId, string requesterId, string requestedAt)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "get-active-signing-key", requestedAt);
    }

    /// <summary>
    /// Has no payload, only the six header segments.
    /// </summary>
    public static byte[] BuildGetActiveCidSigningKey(
        string to, string requestId, string requesterId, string requestedAt)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "get-active-cid-signing-key", requestedAt);
    }

    /// <summary>
    /// The fingerprint, base64 public key, label and machine fingerprint follow the timestamp in
    /// that order.
    /// </summary>
    public static byte[] BuildRegisterRegistryKey(
        string to, string requestId, string requesterId, string requestedAt,
        string fingerprint, string publicKeyBase64, string label, string machineFingerprint)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "register-registry-key", requestedAt,
            fingerprint, publicKeyBase64, label, machineFingerprint);
    }

    /// <summary>
    /// The reason is the last segment, after the claim UUID.
    /// </summary>
    public static byte[] BuildKeyRevoked(
        string to, string requestId, string requesterId, string requestedAt,
        string claimUuid, string reason)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "key-revoked", requestedAt,
            claimUuid, reason);
    }

    /// <summary>
    /// This has the same layout as BuildKeyRepublished; only the operation name separates them.
    /// </summary>
    public static byte[] BuildKeyUnpublished(
        string to, string requestId, string requesterId, string requestedAt,
        string claimUuid)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "key-unpublished", requestedAt, claimUuid);
    }

    /// <summary>
    /// The claim UUID is the only payload segment.
    /// </summary>
    public static byte[] BuildKeyRepublished(
        string to, string requestId, string requesterId, string requestedAt,
        string claimUuid)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "key-republished", requestedAt, claimUuid);
    }

    /// <summary>
    /// The identity context kind is the only payload segment.
    /// </summary>
    public static byte[] BuildCeremonyAuthorityStatus(
        string to, string requestId, string requesterId, string requestedAt,
        string identityContextKind)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "ceremony-authority-status", requestedAt, identityContextKind);
    }

    /// <summary>
    /// The key label follows the identity context kind.
    /// </summary>
    public static byte[] BuildCeremonyGenerateAuthorityKey(
        string to, string requestId, string requesterId, string requestedAt,
        string identityContextKind, string keyLabel)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "ceremony-generate-authority-key", requestedAt,
            identityContextKind, keyLabel);
    }

    /// <summary>
    /// The expected authority fingerprint comes before the ceremony kind, and the claims are
    /// carried only as a base64 digest.
    /// </summary>
    public static byte[] BuildSignCeremonyClaims(
        string to, string requestId, string requesterId, string requestedAt,
        string identityContextKind, string expectedAuthorityFp,
        string ceremonyKind, string claimsDigestBase64)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "sign-ceremony-claims", requestedAt,
            identityContextKind, expectedAuthorityFp,
            ceremonyKind, claimsDigestBase64);
    }

    /// <summary>
    /// The ceremony commit uses six payload fields and ends with the authority fingerprint, making
    /// 12 segments in all.
    /// </summary>
    public static byte[] BuildCeremonyCommit(
        string to, string requestId, string requesterId, string requestedAt,
        string identityContextKind, string ceremonyKind,
        string streamGenesisId, string streamOperatorId,
        string streamHandle, string authorityFingerprint)
    {
        return Encode(
            RequestType, to, requestId, requesterId,
            "ceremony-commit", requestedAt,
            identityContextKind, ceremonyKind,
            streamGenesisId, streamOperatorId, streamHandle,
            authorityFingerprint);
    }

    /// <summary>
    /// Copies the values into a new array and writes an empty string for each null, so the segment
    /// count stays fixed. For example, Encode("a", null, "c") gives "a||c".
    /// </summary>
    private static byte[] Encode(params string[] parts)
    {
        var safe = new string[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            safe[i] = parts[i] ?? "";
        // Joins with the single character '|' and adds nothing before the first part or after the
        // last.
        var joined = string.Join('|', safe);
        // Encoding.UTF8.GetBytes writes no byte-order mark, so the result holds only the encoded
        // characters.
        return Encoding.UTF8.GetBytes(joined);
    }

}
