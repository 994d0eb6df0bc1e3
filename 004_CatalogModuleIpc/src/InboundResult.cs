using System.Text.Json;

namespace Catalog.ModuleIpc;

/// <summary>
/// What an <see cref="IInboundRequestHandler"/> returns: a typed reject (<c>ok=false</c> with its
/// reason), or a success with the action's result object, signed where the action signs.
/// </summary>
public sealed record InboundResult(
    bool Ok,
    string? Reason = null,
    JsonElement? Result = null,
    string? Signature = null);
