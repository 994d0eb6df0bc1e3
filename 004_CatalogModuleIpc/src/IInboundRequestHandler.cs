using System.Text.Json;
using System.Threading.Tasks;

namespace Catalog.ModuleIpc;

/// <summary>
/// Shared interface for ModuleIpc inbound request handlers, per
/// modules/cross-module.md §Wire format (Performance addendum).
///
/// A handler dispatches on <c>action</c> (plus, for some handlers, the
/// typed payload shape) and returns one of:
///
/// 1. A typed reject — <c>ok=false</c>, <c>reason="unknown-action"</c> /
///    <c>missing-field</c> / etc.
/// 2. A success response with the handler's action-specific result
///    object — e.g. <c>register-module</c> returns
///    <c>{ ok, requesterId, responderPubkey, signature, ... }</c>;
///    <c>get-identity</c> returns
///    <c>{ serviceId, type, publicKey, algorithm, schemaVersion }</c>.
/// 3. A signed success response with an additional <c>signature</c>
///    field covering an action-specific canonical byte sequence
///    (register-module only at this time).
///
/// Handlers are plugged into <see cref="InboundDispatcher"/> and are
/// invoked once per <c>request</c> frame with the inner payload element.
/// The dispatcher is responsible for sender-identity enforcement and
/// unwrapping; the handler just maps request → InboundResult.
/// </summary>
public interface IInboundRequestHandler
{
    /// <summary>
    /// Value returned as the success response's <c>mode</c> field, e.g.
    /// <c>ipc.register-module</c> or <c>ipc.get-identity</c>. Must be
    /// stable across releases — downstream modules branch on it.
    /// </summary>
    string Mode { get; }

    /// <summary>
    /// Handle a single inbound request from an authenticated peer.
    ///
    /// <paramref name="request"/> is the JSON element inside the request
    /// envelope's <c>payload</c> (i.e. the dispatcher has already unwrapped
    /// the <c>ownerPayload</c> nesting introduced by the ModuleIpc
    /// transport). The dispatcher has also verified that the envelope's
    /// <c>_senderServiceId</c> matched the caller's claimed serviceId.
    /// </summary>
    Task<InboundResult> HandleAsync(JsonElement request);
}
