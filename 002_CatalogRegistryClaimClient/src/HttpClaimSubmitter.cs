/*
 * Sends one serialized claim envelope to the operator with a PUT and turns the HTTP outcome into a
 * result record. SubmitAsync handles the transport side: it checks the URL, sends the request,
 * reads the auth-expiry header and the body, and then branches on the status code. A 200 goes to
 * MapAccepted, and any other code that is not retryable goes to MapRejected. Both mappers read
 * fields through TryGetString, which treats a missing or non-string value as absent. A body that
 * cannot be parsed becomes a transient failure rather than an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// Default <see cref="IClaimSubmitter"/> that PUTs the envelope JSON to
/// <c>{operatorBaseUrl}/v1/claims</c> via the supplied <see cref="HttpClient"/>
/// and maps the response:
///
/// <list type="bullet">
///   <item>200 OK + status="accepted"        → <see cref="SubmitAccepted"/></item>
///   <item>200 OK + status="accepted_replay" → <see cref="SubmitReplayAccepted"/></item>
///   <item>5xx / 429 / network error / timeout → <see cref="SubmitTransientFailure"/></item>
///   <item>any other status                  → <see cref="SubmitRejected"/></item>
/// </list>
///
/// A rejection without an <c>error_code</c> is reported as <c>UNKNOWN</c>.
/// </summary>
public sealed class HttpClaimSubmitter : IClaimSubmitter
{
    public async Task<SubmitClaimResult> SubmitAsync(
        HttpClient http,
        string operatorBaseUrl,
        byte[] envelopeJson,
        CancellationToken ct = default)
    {
        // A relative or malformed base such as "registry/api" fails this check and is returned as
        // a transient failure instead of throwing from the Uri constructor below.
        if (!Uri.TryCreate(operatorBaseUrl, UriKind.Absolute, out _))
            return new SubmitTransientFailure($"invalid-operator-url: '{operatorBaseUrl}'");

        // Trimming trailing slashes keeps a base ending in '/' from producing "//v1/claims".
        var uri = new Uri(operatorBaseUrl.TrimEnd('/') + "/v1/claims", UriKind.Absolute);

        using var content = new ByteArrayContent(envelopeJson);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        using var request = new HttpRequestMessage(HttpMethod.Put, uri) { Content = content };

        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // When the caller's token is not cancelled, a TaskCanceledException comes from
            // HttpClient's own timeout, so it is reported as http_timeout.
            return new SubmitTransientFailure("http_timeout");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Cancellation by the caller also lands here, as OperationCanceledException, and is
            // returned as a transient failure rather than rethrown.
            return new SubmitTransientFailure($"http_error: {ex.Message}");
        }

        using (resp)
        {
            long? authExpiresInSeconds = null;
            // Only the first header value is parsed. A missing or non-numeric value leaves the
            // expiry null.
            if (resp.Headers.TryGetValues("X-Registry-Auth-Expires-In", out var values)
                && long.TryParse(values.FirstOrDefault(), out var secs))
            {
                authExpiresInSeconds = secs;
            }

            string bodyText;
            try
            {
                // The body is read before branching so that every outcome, including transient
                // ones, can carry its text.
                bodyText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                return new SubmitTransientFailure($"http_error: {ex.Message}");
            }

            if (resp.StatusCode == HttpStatusCode.OK)
            {
                return MapAccepted(bodyText, authExpiresInSeconds);
            }

            // For example, 503 and 429 are transient, while 404, 3xx and even 201 fall through to
            // MapRejected, because only exactly 200 counts as accepted.
            if ((int)resp.StatusCode >= 500 ||
                resp.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new SubmitTransientFailure($"http {(int)resp.StatusCode}: {bodyText}");
            }

            return MapRejected(bodyText, (int)resp.StatusCode);
        }
    }

    private static SubmitClaimResult MapAccepted(string bodyText, long? authExpiresInSeconds)
    {
        try
        {
            using var doc = JsonDocument.Parse(bodyText);
            var root = doc.RootElement;

            if (!TryGetString(root, "claim_id", out var claimId) ||
                !TryGetString(root, "claim_digest", out var claimDigest))
            {
                // A 200 whose body lacks the id or the digest is treated as retryable, not as
                // accepted.
                return new SubmitTransientFailure("malformed_200_response: missing required field");
            }

            // A missing status defaults to accepted, and only the exact string "accepted_replay"
            // selects the replay result.
            var status = TryGetString(root, "status", out var s) ? s : "accepted";
            var subject = TryGetString(root, "subject", out var subj) ? subj : "";
            // An absent or unparseable timestamp yields default(DateTime) rather than failing the
            // response.
            var serverTime = root.TryGetProperty("server_received_time", out var stEl) &&
                             stEl.TryGetDateTime(out var dt)
                ? dt
                : default;

            ClaimAck? ack = ParseAck(root);

            return status == "accepted_replay"
                ? new SubmitReplayAccepted(claimId, subject, claimDigest, serverTime,
                                            authExpiresInSeconds, ack)
                : new SubmitAccepted(claimId, subject, claimDigest, serverTime,
                                      authExpiresInSeconds, ack);
        }
        catch (JsonException ex)
        {
            return new SubmitTransientFailure($"malformed_200_response: {ex.Message}");
        }
    }

    private static ClaimAck? ParseAck(JsonElement root)
    {
        if (!root.TryGetProperty("ack", out var ackEl) || ackEl.ValueKind != JsonValueKind.Object)
            return null;
        // The ack is all-or-nothing: if any one of the six fields is missing or not a string, the
        // ack becomes null while the acceptance itself still stands.
        if (!TryGetString(ackEl, "claim_id", out var aCid) ||
            !TryGetString(ackEl, "claim_digest", out var aDigest) ||
            !TryGetString(ackEl, "algorithm", out var aAlg) ||
            !TryGetString(ackEl, "parameter_set", out var aParams) ||
            !TryGetString(ackEl, "public_key", out var aPub) ||
            !TryGetString(ackEl, "signature", out var aSig))
        {
            return null;
        }
        return new ClaimAck(aCid, aDigest, aAlg, aParams, aPub, aSig);
    }

    private static SubmitClaimResult MapRejected(string bodyText, int httpStatus)
    {
        try
        {
            using var doc = JsonDocument.Parse(bodyText);
            var root = doc.RootElement;

            var code = TryGetString(root, "error_code", out var c) ? c : "UNKNOWN";
            // path may be absent or null on the wire; keep it null in that case
            // rather than substituting the empty string.
            string? path = TryGetString(root, "path", out var p) ? p : null;
            var msg = TryGetString(root, "message", out var m) ? m : "";
            // Only a JSON literal true counts, so a string value "true" reads as false.
            var debitApplied = root.TryGetProperty("debit_applied", out var dEl) &&
                               dEl.ValueKind == JsonValueKind.True;

            return new SubmitRejected(code, path, msg, debitApplied, httpStatus);
        }
        catch (JsonException)
        {
            // A rejection body that is not JSON becomes a transient failure carrying the status
            // and the raw body.
            return new SubmitTransientFailure(
                $"non-json response ({httpStatus}): {bodyText}");
        }
    }

    private static bool TryGetString(JsonElement root, string property, out string value)
    {
        // A non-object root, such as an array body, makes every lookup fail. MapAccepted then
        // reports a missing field, and MapRejected falls back to UNKNOWN.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(property, out var el) &&
            el.ValueKind == JsonValueKind.String)
        {
            value = el.GetString()!;
            return true;
        }
        value = "";
        return false;
    }
}
