// Stand-in for EFS's package-lifecycle API (a server that can't be had here). It plans the files it
// is given into parts, and on each in-order append encrypts the part's files with the project's
// hybrid KEM to its identity's efsEncrypt keys into the package's working copy. State is in memory.
using System.Security.Cryptography;
using System.Text.Json;
using Catalog.HybridCrypto;
using Catalog.HybridCrypto.Kem;
using NSec.Cryptography;

namespace Security.Stubs;

public sealed class EfsStandIn
{
    /// <summary>Files per part in a plan.</summary>
    public const int FilesPerPart = 2;

    private sealed class Package
    {
        public required string Id { get; init; }
        public required long SubmissionId { get; init; }
        public required string Dir { get; init; }
        public required int PartCount { get; init; }
        public int NextPart { get; set; } = 1;
        public string State { get; set; } = "open";
    }

    private readonly object _lock = new();
    private readonly string _root;
    private readonly Dictionary<string, Package> _packages = new(StringComparer.Ordinal);
    private readonly Dictionary<long, Package> _bySubmission = new();
    private readonly byte[] _recipientPublicKey;
    private readonly object _identity;
    private long _counter;

    public EfsStandIn(string root)
    {
        _root = root;
        using var x25519 = Key.Create(KeyAgreementAlgorithm.X25519);
        using var mlKem = MLKem.GenerateKey(MLKemAlgorithm.MLKem1024);
        var classical = x25519.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var pq = mlKem.ExportEncapsulationKey();
        _recipientPublicKey = [.. classical, .. pq];
        var (signingKey, _) = HybridKeyGenerator.Generate();
        _identity = new
        {
            cid = "cid-efs-standin",
            signingKeyFingerprint = HybridKeyGenerator.ComputeFingerprint(signingKey),
            signingKeyPublicKey = Convert.ToBase64String(signingKey),
            sessionId = Guid.NewGuid().ToString("N"),
            efsEncrypt = new { classicalPublicKey = Convert.ToBase64String(classical), pqPublicKey = Convert.ToBase64String(pq) },
        };
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/identity/current", () => Results.Json(new { status = "ok", identity = _identity }));
        app.MapPost("/api/packages/plan", (PlanBody body) => Plan(body.FilePaths ?? []));
        app.MapPost("/api/packages/open", (JsonElement body) => Open(body));
        app.MapPost("/api/packages/{id}/parts/append", (string id, AppendBody body) => Append(id, body));
        app.MapPost("/api/packages/{id}/seal", (string id) => Settle(id, sealing: true));
        app.MapPost("/api/packages/{id}/discard", (string id) => Settle(id, sealing: false));
        app.MapGet("/api/submissions/{id:long}", (long id) =>
        {
            lock (_lock)
            {
                return _bySubmission.TryGetValue(id, out var p)
                    ? Results.Json(new { submissionId = id, state = p.State, partsSent = p.NextPart - 1 })
                    : Results.NotFound();
            }
        });
    }

    private static IResult Refuse(int status, string error, string message) =>
        Results.Json(new { error, message }, statusCode: status);

    private static IResult Plan(IReadOnlyList<string> filePaths)
    {
        var missing = filePaths.FirstOrDefault(p => !File.Exists(p));
        if (missing != null) return Refuse(404, "file-not-found", $"no file at {missing}");
        var files = filePaths.Select((p, i) => new { fileNumber = i + 1, path = p, bytes = new FileInfo(p).Length }).ToList();
        var parts = files.Chunk(FilesPerPart).Select((chunk, i) => new
        {
            fileNumberOffset = i * FilesPerPart,
            files = chunk,
            projectedCiphertextBytes = chunk.Sum(f => f.bytes + HybridKemWire.HeaderSize + HybridKemSizes.AeadTagSize),
        }).ToList();
        return Results.Json(new { parts, totalPlaintextBytes = files.Sum(f => f.bytes) });
    }

    private IResult Open(JsonElement body)
    {
        var partCount = body.TryGetProperty("plan", out var plan) && plan.TryGetProperty("parts", out var parts)
            ? parts.GetArrayLength() : 0;
        lock (_lock)
        {
            var id = Guid.NewGuid().ToString("N");
            var package = new Package
            {
                Id = id, SubmissionId = ++_counter, Dir = Path.Combine(_root, id), PartCount = partCount,
            };
            Directory.CreateDirectory(package.Dir);
            _packages[id] = package;
            _bySubmission[package.SubmissionId] = package;
            return Results.Json(new { packageId = id, localPackageId = _counter, submissionId = package.SubmissionId, workingCopyDir = package.Dir });
        }
    }

    private IResult Append(string id, AppendBody body)
    {
        lock (_lock)
        {
            if (!_packages.TryGetValue(id, out var package)) return Refuse(404, "package-not-found", $"no package {id}");
            if (package.State != "open") return Refuse(409, "package-sealed", $"package {id} is {package.State}");
            if (body.PartNr != package.NextPart)
                return Refuse(409, "part-nr-out-of-sequence", $"expected part {package.NextPart}, got {body.PartNr}");
            var ciphertext = new MemoryStream();
            foreach (var file in body.Files ?? [])
            {
                if (!File.Exists(file.Path)) return Refuse(404, "file-not-found", $"no file at {file.Path}");
                var aad = System.Text.Encoding.UTF8.GetBytes($"{id}|{body.PartNr}|{file.FileNumber}");
                var blob = HybridKemWire.Write(HybridKemEncapsulate.Encapsulate(
                    _recipientPublicKey, File.ReadAllBytes(file.Path), "efs-part"u8, aad));
                File.WriteAllBytes(Path.Combine(package.Dir, $"part{body.PartNr:D4}_file{file.FileNumber:D4}.bin"), blob);
                ciphertext.Write(blob);
            }
            package.NextPart++;
            var bytes = ciphertext.ToArray();
            return Results.Json(new
            {
                partNr = body.PartNr,
                canonicalCiphertextDigestHex = Convert.ToHexStringLower(SHA512.HashData(bytes)),
                ciphertextSizeBytes = bytes.LongLength,
            });
        }
    }

    private IResult Settle(string id, bool sealing)
    {
        lock (_lock)
        {
            if (!_packages.TryGetValue(id, out var package)) return Refuse(404, "package-not-found", $"no package {id}");
            if (package.State != "open") return Refuse(409, "package-sealed", $"package {id} is {package.State}");
            if (!sealing)
            {
                package.State = "discarded";
                Directory.Delete(package.Dir, recursive: true);
                return Results.Json(new { discarded = true });
            }
            if (package.NextPart - 1 != package.PartCount)
                return Refuse(409, "PartCountOutOfRange", $"{package.NextPart - 1} of {package.PartCount} parts appended");
            package.State = "sealed";
            return Results.Json(new { packageId = id, partCount = package.PartCount, sealedAt = DateTime.UtcNow.ToString("o") });
        }
    }

    public sealed record PlanBody(List<string>? FilePaths, string? OperatorId);

    public sealed record PlannedFile(int FileNumber, string Path, long Bytes);

    public sealed record AppendBody(long SubmissionId, int PartNr, int FileNumberOffset, List<PlannedFile>? Files);
}
