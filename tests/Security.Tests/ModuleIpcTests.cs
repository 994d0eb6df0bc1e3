/*
 * Tests the cross-module IPC layer: the canonical byte strings that requests and responses are
 * signed over, the register-module handler, the in-memory public-key directory, relay hub frame
 * writing and parsing, and the hub client's request timeout. RegisterRequest builds a request that
 * is valid and Ed25519-signed at a fixed clock instant. The refusal theory then breaks one field
 * at a time, so each refusal reason is checked against an otherwise valid input. The timeout test
 * borrows RecorderLibTests.SocketServer to stand up a hub that greets the client but never
 * answers.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Catalog.Dashboard;
using Catalog.ModuleIpc;
using Microsoft.Extensions.Logging.Abstractions;
using WorkerService.Hub;

namespace Security.Tests;

public class ModuleIpcTests
{
    /// <summary>
    /// Logger that discards all output; RecorderLibTests reuses it for every service it builds.
    /// </summary>
    internal static readonly CatalogLogger Log = new(NullLogger<CatalogLogger>.Instance);

    [Fact]
    public void Canonical_builders_join_fields_in_order()
    {
        // Fields are joined with '|' in argument order; the eighth argument is a trailing field
        // that is only present when passed, as the seven-argument call below shows.
        Assert.Equal("registry-request|cpr|r1|work|acquire-asset-id|t|1000|shuffled|tok|work",
            Encoding.UTF8.GetString(CrossModuleCanonical.BuildAcquireAssetId("cpr", "r1", "work", "t", 1000, "shuffled", "tok", "work")));
        Assert.Equal("registry-request|cpr|r1|work|acquire-asset-id|t|2|sequential|tok",
            Encoding.UTF8.GetString(CrossModuleCanonical.BuildAcquireAssetId("cpr", "r1", "work", "t", 2, "sequential", "tok")));
        // The field after "tok" is empty here, so the canonical string ends in a bare '|'.
        Assert.Equal("registry-request|cpr|r1|work|register-asset|t|a|d|tok|",
            Encoding.UTF8.GetString(CrossModuleCanonical.BuildRegisterAsset("cpr", "r1", "work", "t", "a", "d", "tok")));
        // A null last argument must give the same bytes as an empty string, so signer and verifier
        // agree whichever one they pass.
        Assert.Equal(CrossModuleCanonical.BuildSignBlob("cpr", "r", "w", "t", "fp", "d", null!), CrossModuleCanonical.BuildSignBlob("cpr", "r", "w", "t", "fp", "d", ""));
        // Response strings start with "registry-response" and put the requester ("work") before
        // the responder ("cpr"), the reverse of the request order.
        Assert.Equal("registry-response|work|r1|cpr|register-module|t|pk",
            Encoding.UTF8.GetString(CrossModuleCanonical.BuildRegisterModuleResponse("work", "r1", "cpr", "t", "pk")));
        Assert.EndsWith("|a|true", Encoding.UTF8.GetString(CrossModuleCanonical.BuildDescribeAsset("cpr", "r", "w", "t", "a", true)));
        Assert.EndsWith("|a|false", Encoding.UTF8.GetString(CrossModuleCanonical.BuildDescribeAsset("cpr", "r", "w", "t", "a", false)));
        // The ids are sorted and duplicates kept before joining with commas, so ["b","a","a"]
        // becomes "a,a,b"; the digest is the Base64 SHA-512 of that text, and input order does not
        // change it.
        Assert.Equal(CrossModuleCanonical.ComputeCidsDigest(["b", "a", "a"]),
            Convert.ToBase64String(SHA512.HashData("a,a,b"u8)));
        Assert.Equal(CrossModuleCanonical.ComputeChatAddressDigest("p", "v"), Convert.ToBase64String(SHA512.HashData("p|v"u8)));
        Assert.Equal(CrossModuleCanonical.ComputeMailAddressDigest("m"), Convert.ToBase64String(SHA512.HashData("m"u8)));
    }

    /// <summary>
    /// Fixed instant fed to the handler through FixedTime so the skew checks give the same result
    /// on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 27, 7, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// TimeProvider whose clock never moves, returning the instant passed to its constructor.
    /// </summary>
    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// The signature covers target "cpr", request id, requester "work", the timestamp and the
    /// signer's own key. The underscore fields carry the sending service and connection id; the
    /// handler compares the first with requesterId and files the key under the second.
    /// </summary>
    private static Dictionary<string, string> RegisterRequest(ModuleIdentity peer, DateTimeOffset at)
    {
        // Round-trip "o" format, so the exact text that was signed is sent and can be parsed back.
        var requestedAt = at.ToString("o");
        var signature = peer.SignBase64(CrossModuleCanonical.BuildRegisterModuleRequest("cpr", "r1", "work", requestedAt, peer.PublicKeyBase64));
        return new()
        {
            ["requestId"] = "r1", ["requesterId"] = "work", ["requestedAt"] = requestedAt, ["signerPubkey"] = peer.PublicKeyBase64,
            ["signature"] = signature, ["_senderServiceId"] = "work", ["_senderConnectionId"] = "c1",
        };
    }

    private static RegisterModuleHandler.Result Handle(RegisterModuleHandler handler, Dictionary<string, string> fields) =>
        handler.Handle(JsonSerializer.SerializeToElement(fields));

    [Fact]
    public void Register_module_approves_a_signed_request_and_signs_its_answer()
    {
        var local = ModuleIdentity.Generate();
        var peer = ModuleIdentity.Generate();
        var directory = new InMemoryCrossModulePublicKeyDirectory();
        var handler = new RegisterModuleHandler("cpr", local, directory, Log, new FixedTime(Now));

        // Four minutes in the past is accepted, while the clock-skew case six minutes ahead is
        // refused.
        var result = Handle(handler, RegisterRequest(peer, Now.AddMinutes(-4)));

        Assert.True(result.Approved);
        // The peer key is stored only under connection c1; another connection of the same service
        // gets nothing.
        Assert.Equal(Convert.FromBase64String(peer.PublicKeyBase64), directory.Get("c1", "work"));
        Assert.Null(directory.Get("c2", "work"));
        // Rebuilds the response string from the returned timestamp and responder key and checks
        // the signature with the local module's public key.
        var signed = CrossModuleCanonical.BuildRegisterModuleResponse("work", "r1", "cpr", result.RespondedAt!, result.ResponderPubkeyBase64!);
        Assert.True(Ed25519Verifier.Verify(Convert.FromBase64String(local.PublicKeyBase64), signed, Convert.FromBase64String(result.SignatureBase64!)));
    }

    /// <summary>
    /// Each row gives the expected reason, the field to change and its new value, where null means
    /// the field is removed. The 31-byte key is one short of the 32-byte length the directory
    /// accepts.
    /// </summary>
    public static TheoryData<string, string, string?> Refusals => new()
    {
        { "missing-field", "signature", null },
        { "requester-mismatch", "_senderServiceId", "other" },
        { "missing-sender-connection-id", "_senderConnectionId", null },
        { "bad-timestamp", "requestedAt", "yesterday" },
        { "clock-skew", "requestedAt", Now.AddMinutes(6).ToString("o") },
        { "bad-base64", "signature", "%%%" },
        { "bad-pubkey-length", "signerPubkey", Convert.ToBase64String(new byte[31]) },
        { "bad-signature", "signature", Convert.ToBase64String(new byte[64]) },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void Register_module_refuses(string reason, string field, string? value)
    {
        var directory = new InMemoryCrossModulePublicKeyDirectory();
        var handler = new RegisterModuleHandler("cpr", ModuleIdentity.Generate(), directory, Log, new FixedTime(Now));
        var request = RegisterRequest(ModuleIdentity.Generate(), Now);
        // Only one field changes, so any other check that would fail points to a wrong reason and
        // fails the test.
        if (value is null) request.Remove(field);
        else request[field] = value;

        var result = Handle(handler, request);

        Assert.False(result.Approved);
        Assert.Equal(reason, result.Reason);
        Assert.Null(result.SignatureBase64);
        // A refused request must leave the directory without an entry for the connection.
        Assert.Null(directory.Get("c1", "work"));
    }

    [Fact]
    public void Key_directory_isolates_connections_and_copies()
    {
        var directory = new InMemoryCrossModulePublicKeyDirectory();
        var key = RandomNumberGenerator.GetBytes(32);
        // Set must keep its own copy: flipping a bit in the caller's array afterwards leaves the
        // stored key unchanged.
        directory.Set("c1", "work", key);
        key[0] ^= 1;
        var stored = directory.Get("c1", "work")!;
        Assert.NotEqual(key, stored);
        // Get must hand out a copy too, so changing the returned array does not reach the stored
        // key.
        stored[1] ^= 1;
        Assert.NotEqual(stored, directory.Get("c1", "work"));
        Assert.Null(directory.Get("c2", "work"));
        directory.Set("c2", "work", RandomNumberGenerator.GetBytes(32));
        // Two connections of one service count as two keys; GetAnyForService returns null for a
        // service with none.
        Assert.Equal(2, directory.CountForService("work"));
        Assert.NotNull(directory.GetAnyForService("work"));
        Assert.Null(directory.GetAnyForService("cpr"));
        // Keys of any length other than 32 bytes are rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => directory.Set("c1", "work", new byte[16]));
    }

    [Fact]
    public void Relay_hub_frames_are_written_and_read()
    {
        var ack = JsonSerializer.SerializeToElement(RelayHubFrames.AckEnvelope("r1", "op", "ch", 7));
        // The exact JSON text is compared, so property names, their order and the nested channel
        // object are all fixed.
        Assert.Equal("""{"type":"relay-ack","requestId":"r1","channel":{"operatorId":"op","channelId":"ch"},"position":7}""", ack.GetRawText());
        Assert.Equal(7, JsonSerializer.SerializeToElement(RelayHubFrames.AckBoundaryMarker("r", "op", "ch", 7)).GetProperty("markerNo").GetInt64());

        // operatorId is missing here and reads back as an empty string; the marker object is kept
        // as a JsonElement.
        var marker = JsonDocument.Parse("""{"type":"relay-marker","channel":{"channelId":"ch"},"markerNo":3,"fromSeq":1,"toSeq":9,"declaredAt":"t","marker":{"x":1}}""").RootElement;
        Assert.True(RelayHubFrames.TryReadMarker(marker, out var m));
        Assert.Equal(("", "ch", 3L, 1L, 9L), (m!.OperatorId, m.ChannelId, m.MarkerNo, m.FromSeq, m.ToSeq));
        Assert.Equal(1, m.Marker.GetProperty("x").GetInt32());

        // Rejected inputs are the wrong frame type, an empty channelId, a fractional markerNo, a
        // marker that is not an object, and a root that is not an object.
        foreach (var bad in new[]
        {
            """{"type":"relay-ack","channel":{"channelId":"ch"},"markerNo":3,"marker":{}}""",
            """{"type":"relay-marker","channel":{"channelId":""},"markerNo":3,"marker":{}}""",
            """{"type":"relay-marker","channel":{"channelId":"ch"},"markerNo":3.5,"marker":{}}""",
            """{"type":"relay-marker","channel":{"channelId":"ch"},"markerNo":3,"marker":[]}""",
            "[]",
        })
            Assert.False(RelayHubFrames.TryReadMarker(JsonDocument.Parse(bad).RootElement, out _));

        Assert.True(RelayHubFrames.TryReadAckResult(JsonDocument.Parse("""{"type":"relay-ack-result","requestId":"r","ok":false,"reason":"full"}""").RootElement, out var result));
        // A failed ack carries only ok and reason; channel id and position read back as null.
        Assert.Equal((false, "full", null, null), (result!.Ok, result.Reason, result.ChannelId, result.Position));
        // ok sent as a string instead of a boolean makes the frame unreadable.
        Assert.False(RelayHubFrames.TryReadAckResult(JsonDocument.Parse("""{"type":"relay-ack-result","ok":"true"}""").RootElement, out _));
    }

    /// <summary>
    /// The last argument maps a hub error code and message to WorkHubException, the type the
    /// timeout test catches.
    /// </summary>
    private static ModuleHubClient HubClient(int port) => new(
        port, "work", ModuleIdentity.Generate(), new InMemoryCrossModulePublicKeyDirectory(), Log,
        (code, message, _) => new WorkHubException(code, message));

    [Fact]
    public async Task Hub_client_times_out_when_the_hub_does_not_answer()
    {
        // The fake hub sends a hello with a connection id, then drains incoming frames until close
        // without ever replying.
        await using var silentHub = await RecorderLibTests.SocketServer(async (socket, ct) =>
        {
            await socket.SendAsync("""{"type":"hello","connectionId":"c1"}"""u8.ToArray(), WebSocketMessageType.Text, true, ct);
            var buffer = new byte[64 * 1024];
            while ((await socket.ReceiveAsync(buffer, ct)).MessageType != WebSocketMessageType.Close) { }
        }, ModuleHubClient.Path);
        await using var client = HubClient(new Uri(silentHub.Urls.First()).Port);

        // The builder lambda receives the request id and timestamp the client generates and
        // returns the bytes to sign; 300 ms is the wait before the call fails.
        var ex = await Assert.ThrowsAsync<WorkHubException>(() => client.SendRequestAsync("cpr", "sign-blob",
            (id, at) => CrossModuleCanonical.BuildSignBlob("cpr", id, "work", at, "fp", "d", ""),
            new Dictionary<string, object?>(), timeout: TimeSpan.FromMilliseconds(300)));
        Assert.Equal(ModuleHubClient.TimeoutCode, ex.Code);
    }
}
