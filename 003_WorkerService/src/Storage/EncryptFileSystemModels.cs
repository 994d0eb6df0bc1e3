/*
 * Immutable records for a package workflow. EfsPartPlan turns a JSON plan into numbered parts with
 * file offsets, optional file lists and byte totals. The remaining records carry the results of
 * opening, appending a part, sealing and submission status. FromJson parses text and hands a
 * detached element to Parse.
 */
using System.Text.Json;

namespace WorkerService.Storage;

public sealed record EfsPartPlan(
    JsonElement Raw,
    IReadOnlyList<EfsPlannedPart> Parts,
    JsonElement? GlobalFiles,
    long TotalPlaintextBytes)
{
    public int PartCount => Parts.Count;

    public string RawJson => Raw.GetRawText();

    public static EfsPartPlan FromJson(string rawJson)
    {
        // Clone detaches the root from the JsonDocument, so Raw and RawJson stay valid however
        // long the plan lives after the document is disposed.
        using var doc = JsonDocument.Parse(rawJson);
        return Parse(doc.RootElement.Clone());
    }

    /// <summary>
    /// Raw is stored as given, so a caller passing an element from a live JsonDocument must clone
    /// it first, as FromJson does.
    /// </summary>
    public static EfsPartPlan Parse(JsonElement raw)
    {
        var parts = new List<EfsPlannedPart>();
        // A missing or non-array "parts" yields an empty list and PartCount 0.
        if (EfsJson.TryGet(raw, "parts", out var partsElement) &&
            partsElement.ValueKind == JsonValueKind.Array)
        {
            // Parts are numbered from 1 in array order, so three entries get PartNr 1, 2 and 3.
            var partNr = 1;
            foreach (var item in partsElement.EnumerateArray())
            {
                parts.Add(new EfsPlannedPart(
                    partNr++,
                    EfsJson.GetInt32(item, "fileNumberOffset"),
                    EfsJson.TryGet(item, "files", out var files) ? files.Clone() : default,
                    EfsJson.GetInt64(item, "projectedCiphertextBytes")));
            }
        }

        // An explicit JSON null and an absent key both become a C# null here.
        JsonElement? globalFiles = EfsJson.TryGet(raw, "globalFiles", out var global) &&
                                   global.ValueKind != JsonValueKind.Null
            ? global.Clone()
            : null;

        return new EfsPartPlan(
            raw,
            parts,
            globalFiles,
            EfsJson.GetInt64(raw, "totalPlaintextBytes"));
    }
}

public sealed record EfsOpenedPackage(
    string PackageId,
    int Serial,
    long LocalPackageId,
    long SubmissionId,
    string WorkingCopyDir);

public sealed record EfsAppendedPart(
    int PartNr,
    string CanonicalCiphertextDigestHex,
    long CiphertextSizeBytes,
    bool OperatorAlreadyIngested,
    long DebitedMilliBit);

public sealed record EfsSealedPackage(
    string PackageId,
    int PartCount,
    string SealedAt);

public sealed record EfsSubmissionStatus(
    long SubmissionId,
    string State,
    int PartsSent,
    int PartsProcessed,
    bool WorkerOwned,
    string? LastError);
