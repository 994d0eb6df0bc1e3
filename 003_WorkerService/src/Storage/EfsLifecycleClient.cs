/*
 * Calls the EFS package-lifecycle HTTP endpoints under the configured BaseUrl and maps their JSON
 * replies into typed results. Later calls take earlier results as input: OpenAsync needs a plan
 * and a publisher identity, and AppendPartAsync, SealAsync and DiscardAsync use the packageId and
 * submissionId returned by OpenAsync. Every POST goes through PostAsync and then ReadJsonAsync,
 * which throws EfsLifecycleException on a non-success status and returns a detached JsonElement
 * otherwise. EfsJson reads fields leniently and substitutes null, 0 or false when a field is
 * absent or has the wrong type.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace WorkerService.Storage;

/// <summary>Loopback client for EFS's public package-lifecycle API.</summary>
public sealed class EfsLifecycleClient
{
    private readonly HttpClient _http;
    private readonly EfsClientServiceOptions _options;

    public EfsLifecycleClient(HttpClient http, EfsClientServiceOptions options)
    {
        _http = http;
        _options = options;
    }

    public string BaseUrl => _options.BaseUrl;

    /// <summary>
    /// A reply whose "status" is not exactly "ok" is not an error here. It yields an unavailable
    /// snapshot whose reason defaults to "unavailable" and which keeps the server's "leg" value.
    /// </summary>
    public async Task<EfsIdentitySnapshot> GetIdentityAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(Url("/api/identity/current"), ct);
        var body = await ReadJsonAsync("identity", response, ct);
        var status = EfsJson.GetString(body, "status");
        if (!string.Equals(status, "ok", StringComparison.Ordinal))
        {
            return new EfsIdentitySnapshot(false, null, EfsJson.GetString(body, "reason") ?? "unavailable",
                EfsJson.GetString(body, "leg"));
        }
        if (!EfsJson.TryGet(body, "identity", out var identity))
            return new EfsIdentitySnapshot(false, null, "malformed-identity-response", null);
        // The return value is ignored on purpose. If "efsEncrypt" is missing, encrypt stays an
        // undefined element, GetString returns null for it, and both encryption keys become empty
        // strings.
        EfsJson.TryGet(identity, "efsEncrypt", out var encrypt);
        return new EfsIdentitySnapshot(true, new EfsPublisherIdentity(
            EfsJson.GetString(identity, "cid") ?? "",
            EfsJson.GetString(identity, "signingKeyFingerprint") ?? "",
            EfsJson.GetString(identity, "signingKeyPublicKey") ?? "",
            EfsJson.GetString(identity, "sessionId") ?? "",
            EfsJson.GetString(encrypt, "classicalPublicKey") ?? "",
            EfsJson.GetString(encrypt, "pqPublicKey") ?? ""), null, null);
    }

    public async Task<EfsPartPlan> PlanAsync(
        IReadOnlyList<string> filePaths,
        string operatorId,
        CancellationToken ct = default)
    {
        var body = await PostAsync("plan", "/api/packages/plan", new { filePaths, operatorId }, ct);
        return EfsPartPlan.Parse(body);
    }

    public async Task<EfsOpenedPackage> OpenAsync(
        string assetId,
        string role,
        string operatorId,
        EfsPublisherIdentity publisher,
        EfsPartPlan plan,
        JsonElement? purchaseOpening = null,
        CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["assetId"] = assetId,
            ["role"] = role,
            ["operatorId"] = operatorId,
            ["publisher"] = publisher.ToWire(),
            ["plan"] = plan.Raw,
        };
        // A JSON null is treated the same as no argument, so "purchaseOpening" is left out of the
        // payload.
        if (purchaseOpening is not null && purchaseOpening.Value.ValueKind != JsonValueKind.Null)
            payload["purchaseOpening"] = purchaseOpening.Value;
        var body = await PostAsync("open", "/api/packages/open", payload, ct);
        return new EfsOpenedPackage(
            EfsJson.GetString(body, "packageId") ?? "",
            EfsJson.GetInt32(body, "serial"),
            EfsJson.GetInt64(body, "localPackageId"),
            EfsJson.GetInt64(body, "submissionId"),
            EfsJson.GetString(body, "workingCopyDir") ?? "");
    }

    public async Task<EfsAppendedPart> AppendPartAsync(
        string packageId,
        long submissionId,
        int partNr,
        int fileNumberOffset,
        JsonElement files,
        bool isFirstPartOfMultiPart,
        JsonElement? globalFiles,
        EfsPublisherIdentity publisher,
        CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["submissionId"] = submissionId,
            ["partNr"] = partNr,
            ["fileNumberOffset"] = fileNumberOffset,
            ["files"] = files,
            ["isFirstPartOfMultiPart"] = isFirstPartOfMultiPart,
            ["publisher"] = publisher.ToWire(),
        };
        // globalFiles is sent only with the first part of a multi-part package. On any other part
        // it is dropped even when a value is passed.
        if (isFirstPartOfMultiPart && globalFiles is { } explicitGlobalFiles)
            payload["globalFiles"] = explicitGlobalFiles;
        var body = await PostAsync(
            "append",
            "/api/packages/" + Uri.EscapeDataString(packageId) + "/parts/append",
            payload, ct);
        return new EfsAppendedPart(
            EfsJson.GetInt32(body, "partNr"),
            EfsJson.GetString(body, "canonicalCiphertextDigestHex") ?? "",
            EfsJson.GetInt64(body, "ciphertextSizeBytes"),
            EfsJson.GetBool(body, "operatorAlreadyIngested"),
            EfsJson.GetInt64(body, "debitedMilliBit"));
    }

    public async Task<EfsSealedPackage> SealAsync(
        string packageId,
        string publisherCid,
        string sealingKeyFingerprint,
        int? partCountOverride = null,
        CancellationToken ct = default)
    {
        // With the web serializer defaults, a null partCountOverride is still written as
        // "partCountOverride": null.
        var body = await PostAsync(
            "seal",
            "/api/packages/" + Uri.EscapeDataString(packageId) + "/seal",
            new { publisherCid, sealingKeyFingerprint, partCountOverride }, ct);
        return new EfsSealedPackage(
            EfsJson.GetString(body, "packageId") ?? packageId,
            EfsJson.GetInt32(body, "partCount"),
            EfsJson.GetString(body, "sealedAt"));
    }

    public async Task<bool> DiscardAsync(
        string packageId,
        string publisherCid,
        CancellationToken ct = default)
    {
        var body = await PostAsync(
            "discard",
            "/api/packages/" + Uri.EscapeDataString(packageId) + "/discard",
            new { publisherCid }, ct);
        // An empty success body comes back from ReadJsonAsync as an undefined element, so this
        // returns false rather than throwing.
        return EfsJson.GetBool(body, "discarded");
    }

    public async Task<EfsSubmissionStatus?> GetSubmissionAsync(long submissionId, CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(Url($"/api/submissions/{submissionId}"), ct);
        // A 404 means there is no such submission and returns null before the body is read. Any
        // other failure status throws through ReadJsonAsync.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        var body = await ReadJsonAsync("submission", response, ct);
        return new EfsSubmissionStatus(
            EfsJson.GetInt64(body, "submissionId"),
            EfsJson.GetString(body, "state") ?? "",
            EfsJson.GetInt32(body, "partsSent"),
            EfsJson.GetInt32(body, "partsProcessed"),
            EfsJson.GetBool(body, "workerOwned"),
            EfsJson.GetString(body, "lastError"));
    }

    /// <summary>
    /// The strings are joined as they are, with no slash handling, so each path must start with "/"
    /// and BaseUrl must not end with one.
    /// </summary>
    private string Url(string path) => _options.BaseUrl + path;

    private async Task<JsonElement> PostAsync(
        string operation,
        string path,
        object body,
        CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(Url(path), body, JsonOptions, ct);
        return await ReadJsonAsync(operation, response, ct);
    }

    /// <summary>
    /// Reads the body before checking the status, so the error text is available when building the
    /// exception.
    /// </summary>
    private static async Task<JsonElement> ReadJsonAsync(
        string operation,
        HttpResponseMessage response,
        CancellationToken ct)
    {
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // If the body is blank, the message starts as the reason phrase, otherwise as the raw
            // body text. JSON fields below can replace it.
            string message = string.IsNullOrWhiteSpace(raw) ? response.ReasonPhrase ?? "" : raw;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                // The "error" field becomes the exception's Reason, which is what
                // EfsErrorClassifier matches against. The "message" field is preferred for the
                // text, then "reason". A body that is not JSON keeps the raw text and a null
                // reason.
                error = EfsJson.GetString(doc.RootElement, "error");
                message = EfsJson.GetString(doc.RootElement, "message")
                    ?? EfsJson.GetString(doc.RootElement, "reason")
                    ?? message;
            }
            catch (JsonException) { }
            throw new EfsLifecycleException(operation, response.StatusCode, error, message);
        }
        // A success with no body returns default(JsonElement). Every EfsJson getter then yields
        // null, 0 or false.
        if (string.IsNullOrWhiteSpace(raw)) return default;
        try
        {
            // Clone detaches the element from the parsed document, so the returned value stays
            // readable after this method returns and the document is disposed.
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            // A non-JSON body on success gets the reason "malformed-response". That reason is not
            // in the classifier's list, so the status decides the kind, usually Transient for a
            // 2xx.
            throw new EfsLifecycleException(
                operation, response.StatusCode, "malformed-response",
                "EFS returned a non-JSON success body.", ex);
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names on the anonymous payload types.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}

internal static class EfsJson
{
    /// <summary>
    /// Tries an exact property name first, then the first name in document order that matches
    /// ignoring case. Any parent that is not an object, including an undefined element, returns
    /// false.
    /// </summary>
    public static bool TryGet(JsonElement parent, string name, out JsonElement value)
    {
        if (parent.ValueKind == JsonValueKind.Object)
        {
            if (parent.TryGetProperty(name, out value)) return true;
            foreach (var p in parent.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = p.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    public static string? GetString(JsonElement parent, string name)
        => TryGet(parent, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A number present but outside the Int32 range makes JsonElement.GetInt32 throw
    /// FormatException instead of returning 0.
    /// </summary>
    public static int GetInt32(JsonElement parent, string name)
        => TryGet(parent, name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt32()
            : 0;

    public static long GetInt64(JsonElement parent, string name)
        => TryGet(parent, name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt64()
            : 0;

    /// <summary>
    /// Only a JSON true counts. The string "true", or 1, reads as false.
    /// </summary>
    public static bool GetBool(JsonElement parent, string name)
        => TryGet(parent, name, out var value) && value.ValueKind == JsonValueKind.True;
}
