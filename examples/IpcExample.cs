/*
 * Runs one register-module exchange in memory between two generated identities. The requester
 * signs the canonical request and sends the fields to the handler for "cpr" with an in-memory key
 * directory. The example then checks whether the requester's key was stored under the sender
 * connection id. It also rebuilds the canonical response and verifies the handler's Ed25519
 * signature on it.
 */
using System.Text.Json;
using Catalog.Dashboard;
using Catalog.ModuleIpc;
using Microsoft.Extensions.Logging.Abstractions;

namespace Security.Examples;

/// <summary>Catalog.ModuleIpc: a register-module request between two identities, handled, and its signed answer verified.</summary>
public static class IpcExample
{
    public static void Run()
    {
        var work = ModuleIdentity.Generate();
        var cpr = ModuleIdentity.Generate();
        var directory = new InMemoryCrossModulePublicKeyDirectory();
        var handler = new RegisterModuleHandler("cpr", cpr, directory, new CatalogLogger(NullLogger<CatalogLogger>.Instance));

        var requestId = Guid.NewGuid().ToString("N");
        var requestedAt = DateTimeOffset.UtcNow.ToString("o");
        // The signed canonical string is built from the same values sent in the dictionary below,
        // so the fields and the signature refer to one request.
        var signature = work.SignBase64(CrossModuleCanonical.BuildRegisterModuleRequest("cpr", requestId, "work", requestedAt, work.PublicKeyBase64));
        var result = handler.Handle(JsonSerializer.SerializeToElement(new Dictionary<string, string>
        {
            ["requestId"] = requestId, ["requesterId"] = "work", ["requestedAt"] = requestedAt,
            ["signerPubkey"] = work.PublicKeyBase64, ["signature"] = signature, ["_senderConnectionId"] = "connection-1",
        }));

        // The response is rebuilt from the handler's returned timestamp and key, with the ids in
        // the opposite roles to the request, so Verify checks the signature against it.
        var answer = CrossModuleCanonical.BuildRegisterModuleResponse("work", requestId, "cpr", result.RespondedAt!, result.ResponderPubkeyBase64!);
        var verified = Ed25519Verifier.Verify(Convert.FromBase64String(result.ResponderPubkeyBase64!), answer, Convert.FromBase64String(result.SignatureBase64!));
        Console.WriteLine($"register-module approved: {result.Approved}, work's key stored: {directory.Get("connection-1", "work") != null}");
        Console.WriteLine($"cpr's signed answer verifies: {verified}");
    }
}
