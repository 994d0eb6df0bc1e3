/*
 * Keeps one WebSocket to the local dashboard hub and sends signed requests to other modules over
 * it. A background loop connects, reads the hub's hello to learn the connection id, and routes
 * each response frame to the waiter stored under its requestId, reconnecting one second after any
 * drop. A request first runs the register-module exchange with that peer once per connection: it
 * verifies the peer's signed answer and stores the peer's key in the shared directory. It then
 * sends its own frame and waits for the matching answer with a timeout. Every failure is raised
 * through the caller's exception factory, as a code, a message and an optional inner exception.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Catalog.Dashboard;

namespace Catalog.ModuleIpc;

/// <summary>
/// Reusable client of the dashboard hub: one WebSocket to <c>ws://127.0.0.1:{port}/module-ipc</c>,
/// signed cross-module requests out, their responses matched back by <c>requestId</c>.
///
/// <para>Frames (JSON text): the hub greets with <c>{type:"hello", connectionId}</c>; a request is
/// <c>{type:"request", to, mode, payload:{requestId, requesterId, requestedAt, signature, …}}</c>;
/// its answer is <c>{type:"response", requestId, ok, result | reason}</c>.</para>
/// </summary>
public sealed class ModuleHubClient : IAsyncDisposable
{
    public const string Path = "/module-ipc";
    public const string NotConnectedCode = "dashboard-not-connected";
    public const string TimeoutCode = "hub-timeout";

    /// <summary>
    /// Applies to every exchange whose caller passes no timeout, the register-module exchange
    /// included.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);

    private readonly Uri _uri;
    private readonly string _serviceId;
    private readonly ModuleIdentity _identity;
    private readonly ICrossModulePublicKeyDirectory _peerDirectory;
    private readonly CatalogLogger _log;
    private readonly Func<string, string, Exception?, Exception> _exceptionFactory;
    private readonly TimeProvider _time;
    /// <summary>
    /// Waiters keyed by requestId: callers add and remove them, and the receive loop completes
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Serialises sends, since a WebSocket allows only one send at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _registerLock = new(1, 1);
    /// <summary>
    /// Peers registered on the current connection; it is read and written only while _registerLock
    /// is held.
    /// </summary>
    private readonly HashSet<string> _registeredPeers = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task? _loop;
    private ClientWebSocket? _socket;
    private string? _connectionId;
    /// <summary>
    /// Completed when a hello arrives and replaced with a fresh source on disconnect, so waiters
    /// always wait for the next live connection.
    /// </summary>
    private TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ModuleHubClient(
        int dashboardPort,
        string serviceId,
        ModuleIdentity identity,
        ICrossModulePublicKeyDirectory peerDirectory,
        CatalogLogger log,
        Func<string, string, Exception?, Exception> exceptionFactory,
        bool registerSelfFirst = false,
        TimeProvider? time = null,
        bool disableReconnectLoop = false)
    {
        // Always the loopback address on the given port.
        _uri = new Uri($"ws://127.0.0.1:{dashboardPort}{Path}");
        _serviceId = serviceId;
        _identity = identity;
        _peerDirectory = peerDirectory;
        _log = log;
        _exceptionFactory = exceptionFactory;
        _time = time ?? TimeProvider.System;
        // Only ConnectLoopAsync ever sets _socket, so without the loop every request fails with
        // the not-connected code.
        if (!disableReconnectLoop)
            _loop = Task.Run(ConnectLoopAsync);
    }

    /// <summary>
    /// Both checks are needed: the connection id is set only after the hello, and the socket can
    /// close before the loop clears it.
    /// </summary>
    public bool IsConnected => _connectionId != null && _socket?.State == WebSocketState.Open;

    /// <summary>
    /// The register-module exchange with <paramref name="peerServiceId"/> on this connection: our
    /// signed key goes out, the peer's signed answer is verified and its key kept.
    /// </summary>
    public Task EnsureModuleRegisteredAsync(string peerServiceId, CancellationToken ct = default) =>
        EnsureRegisteredAsync(peerServiceId, null, ct);

    /// <summary>
    /// SendRequestAsync passes its own timeout here, so the registration exchange runs under the
    /// same deadline as the request.
    /// </summary>
    private async Task EnsureRegisteredAsync(string peerServiceId, TimeSpan? timeout, CancellationToken ct)
    {
        // The connection id is captured before taking the lock, and the peer's key is stored under
        // this id at the end.
        var connectionId = await WaitConnectedAsync(ct).ConfigureAwait(false);
        await _registerLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The set is cleared on each reconnect, so registration repeats once per connection.
            // Because of the lock, concurrent first calls to the same peer send only one exchange.
            if (_registeredPeers.Contains(peerServiceId)) return;
            // The "N" format gives 32 hex digits with no hyphens, and "o" gives a round-trip ISO
            // 8601 time.
            var requestId = Guid.NewGuid().ToString("N");
            var requestedAt = _time.GetUtcNow().ToString("o");
            var signed = CrossModuleCanonical.BuildRegisterModuleRequest(
                peerServiceId, requestId, _serviceId, requestedAt, _identity.PublicKeyBase64);
            var payload = new Dictionary<string, object?>
            {
                ["requestId"] = requestId,
                ["requesterId"] = _serviceId,
                ["requestedAt"] = requestedAt,
                ["signerPubkey"] = _identity.PublicKeyBase64,
                ["signature"] = _identity.SignBase64(signed),
            };
            var result = await ExchangeAsync(peerServiceId, "register-module", requestId, payload, timeout, ct)
                .ConfigureAwait(false);

            var respondedAt = Str(result, "respondedAt");
            var responderPubkey = Str(result, "responderPubkey");
            var signature = Str(result, "signature");
            byte[] pubkey, sig;
            try
            {
                // A missing field becomes an empty string, which decodes to an empty array; only
                // malformed base64 reaches the catch.
                pubkey = Convert.FromBase64String(responderPubkey ?? "");
                sig = Convert.FromBase64String(signature ?? "");
            }
            catch (FormatException)
            {
                throw _exceptionFactory("bad-response-signature", $"register-module answer from '{peerServiceId}' is not base64.", null);
            }
            // The expected bytes are rebuilt locally from our own id, this request id, and the
            // time and key the peer reported, so the signature check ties the answer to this
            // request.
            var expected = CrossModuleCanonical.BuildRegisterModuleResponse(
                _serviceId, requestId, peerServiceId, respondedAt ?? "", responderPubkey ?? "");
            if (!Ed25519Verifier.Verify(pubkey, expected, sig))
                throw _exceptionFactory("bad-response-signature", $"register-module answer from '{peerServiceId}' does not verify.", null);

            // The key is stored and the peer is marked registered only after verification, so a
            // rejected answer leaves the peer unregistered and the next call tries again.
            _peerDirectory.Set(connectionId, peerServiceId, pubkey);
            _registeredPeers.Add(peerServiceId);
            _log.Info($"hub: registered with '{peerServiceId}' on connection {connectionId}");
        }
        finally
        {
            _registerLock.Release();
        }
    }

    /// <summary>
    /// Sends one signed request to <paramref name="peerServiceId"/> and returns its result object.
    /// <paramref name="canonicalBuilder"/> gets the request id and time and returns the bytes signed.
    /// </summary>
    public async Task<JsonElement> SendRequestAsync(
        string peerServiceId,
        string mode,
        Func<string, string, byte[]> canonicalBuilder,
        IReadOnlyDictionary<string, object?> extraFields,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        // The first request to a peer on a connection therefore costs two round trips.
        await EnsureRegisteredAsync(peerServiceId, timeout, ct).ConfigureAwait(false);
        var requestId = Guid.NewGuid().ToString("N");
        var requestedAt = _time.GetUtcNow().ToString("o");
        // The four envelope fields are set by indexer after extraFields are copied, so they
        // overwrite any extra field with the same name. The signature covers only what
        // canonicalBuilder returns, not the dictionary itself.
        var payload = new Dictionary<string, object?>(extraFields)
        {
            ["requestId"] = requestId,
            ["requesterId"] = _serviceId,
            ["requestedAt"] = requestedAt,
            ["signature"] = _identity.SignBase64(canonicalBuilder(requestId, requestedAt)),
        };
        return await ExchangeAsync(peerServiceId, mode, requestId, payload, timeout, ct).ConfigureAwait(false);
    }

    private async Task<JsonElement> ExchangeAsync(
        string peerServiceId, string mode, string requestId, Dictionary<string, object?> payload,
        TimeSpan? timeout, CancellationToken ct)
    {
        // The socket is read once, so a reconnect that swaps _socket during the call does not
        // change where this frame goes.
        var socket = _socket;
        if (socket is null || !IsConnected)
            throw _exceptionFactory(NotConnectedCode, "The dashboard hub is not connected.", null);

        var frame = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["type"] = "request",
            ["to"] = peerServiceId,
            ["mode"] = mode,
            ["payload"] = payload,
        });
        // Asynchronous continuations stop the receive loop, which completes this source, from
        // running the caller's code inline and stalling further reads.
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is stored before the send, so a fast answer cannot arrive before there is
        // anything to complete.
        _pending[requestId] = answer;
        try
        {
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(frame, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            catch (WebSocketException ex)
            {
                throw _exceptionFactory(NotConnectedCode, $"The dashboard hub connection failed: {ex.Message}", ex);
            }
            finally
            {
                _sendLock.Release();
            }

            JsonElement response;
            try
            {
                // A timeout raises TimeoutException, which becomes the hub-timeout code (30 s by
                // default). Cancellation through ct, and the not-connected fault set on
                // disconnect, pass through unchanged.
                response = await answer.Task.WaitAsync(timeout ?? DefaultTimeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                throw _exceptionFactory(TimeoutCode, $"{mode} to '{peerServiceId}' got no answer in time.", ex);
            }

            // Success needs ok to be literally true and a result property present. For example,
            // {"ok":true} with no result falls through as a reject with reason "rejected".
            if (response.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                && response.TryGetProperty("result", out var result))
                return result;
            // The peer's reason string becomes the code given to the exception factory.
            var reason = Str(response, "reason") ?? "rejected";
            throw _exceptionFactory(reason, Str(response, "message") ?? $"{mode} to '{peerServiceId}' was rejected: {reason}", null);
        }
        finally
        {
            // The waiter is removed however the exchange ends, so a late answer finds no entry and
            // the receive loop drops it.
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Returns the current connection id. With the connect loop running, a call made while it is
    /// still connecting waits a few seconds for it; otherwise there is no connection.
    /// </summary>
    private async Task<string> WaitConnectedAsync(CancellationToken ct)
    {
        // With no loop there is nothing to wait for. Otherwise it waits up to 5 s for the next
        // hello, ignores a timeout, and leaves the decision to the check below.
        if (!IsConnected && _loop != null)
        {
            try { await _connected.Task.WaitAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        return IsConnected && _connectionId is { } id
            ? id
            : throw _exceptionFactory(NotConnectedCode, "The dashboard hub is not connected.", null);
    }

    private async Task ConnectLoopAsync()
    {
        var ct = _stopping.Token;
        while (!ct.IsCancellationRequested)
        {
            // A new socket is made for each attempt and disposed at the end of that iteration.
            using var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(_uri, ct).ConfigureAwait(false);
                var hello = await ReceiveFrameAsync(socket, ct).ConfigureAwait(false);
                // Any first frame other than a hello with a string connectionId counts as a failed
                // connection: it is logged and retried after the delay.
                if (hello is not { } h || Str(h, "type") != "hello" || Str(h, "connectionId") is not { } connectionId)
                    throw new WebSocketException("The hub did not greet with a connection id.");

                // Peers are cleared under the registration lock so the clear cannot interleave
                // with a registration in progress.
                await _registerLock.WaitAsync(ct).ConfigureAwait(false);
                _registeredPeers.Clear();
                _registerLock.Release();
                // The socket and id are published before _connected completes, so woken waiters
                // already see IsConnected as true.
                _socket = socket;
                _connectionId = connectionId;
                _connected.TrySetResult();
                _log.Info($"hub: connected to {_uri} as connection {connectionId}");

                // ReceiveFrameAsync returns null on a close frame, which ends the read loop and
                // leads to the reset below.
                while (await ReceiveFrameAsync(socket, ct).ConfigureAwait(false) is { } frame)
                {
                    // Frames that are not responses, and responses whose requestId has no waiter
                    // (for example after a timeout), are ignored.
                    if (Str(frame, "type") == "response" && Str(frame, "requestId") is { } rid
                        && _pending.TryGetValue(rid, out var waiter))
                        waiter.TrySetResult(frame);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is WebSocketException or JsonException or HttpRequestException)
            {
                _log.Debug($"hub: connection to {_uri} unavailable: {ex.Message}");
            }
            finally
            {
                // State is reset only if this socket was published, so an attempt that failed
                // before its hello does not touch the shared fields.
                if (_socket == socket)
                {
                    _connectionId = null;
                    _socket = null;
                    _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Every outstanding waiter fails at once with the not-connected code instead
                    // of sitting until its timeout.
                    foreach (var waiter in _pending.Values)
                        waiter.TrySetException(_exceptionFactory(NotConnectedCode, "The dashboard hub connection closed.", null));
                }
            }

            // Cancellation during this delay comes from DisposeAsync and ends the loop.
            try { await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static async Task<JsonElement?> ReceiveFrameAsync(WebSocket socket, CancellationToken ct)
    {
        // Reads in 16 KiB chunks and gathers larger messages in the stream until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var read = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (read.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, read.Count);
            if (read.EndOfMessage) break;
        }
        // The root is cloned because the document is disposed when the method returns.
        using var doc = JsonDocument.Parse(message.ToArray());
        return doc.RootElement.Clone();
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loop's pending receive or delay.
        _stopping.Cancel();
        var socket = _socket;
        // The close handshake is tried only on an open socket, and errors from a socket that is
        // already shutting down are ignored.
        if (socket?.State == WebSocketState.Open)
        {
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is WebSocketException or InvalidOperationException or ObjectDisposedException) { }
        }
        // The loop is awaited before the token source is disposed, so the loop never reads a
        // disposed source.
        if (_loop != null)
        {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _stopping.Dispose();
    }
}
