using System;
using System.Collections.Generic;

namespace Catalog.ModuleIpc;

/// <summary>
/// Thread-safe in-memory implementation of <see cref="ICrossModulePublicKeyDirectory"/>.
/// </summary>
public sealed class InMemoryCrossModulePublicKeyDirectory : ICrossModulePublicKeyDirectory
{
    private readonly object _lock = new();
    /// <summary>
    /// Entries are keyed by the (connection, service) pair, so one service can hold several keys at
    /// once, one per connection.
    /// </summary>
    private readonly Dictionary<(string ConnectionId, string ServiceId), byte[]> _keys = new();

    public byte[]? Get(string connectionId, string serviceId)
    {
        lock (_lock)
        {
            // The stored array is cloned on the way out. Callers cannot mutate the directory's
            // copy.
            return _keys.TryGetValue((connectionId, serviceId), out var k) ? (byte[])k.Clone() : null;
        }
    }

    public void Set(string connectionId, string serviceId, byte[] publicKey)
    {
        // Only the length is checked here. Whether the 32 bytes form a valid Ed25519 point is left
        // to verification.
        if (publicKey.Length != 32)
            throw new ArgumentException(
                $"Ed25519 public key must be 32 bytes, got {publicKey.Length}",
                nameof(publicKey));
        lock (_lock)
        {
            // The key is cloned on the way in, so later changes to the caller's array do not
            // affect the stored key. Setting an existing pair replaces its key.
            _keys[(connectionId, serviceId)] = (byte[])publicKey.Clone();
        }
    }

    /// <summary>
    /// Look up any pubkey registered under the given <paramref name="serviceId"/>, regardless of
    /// connection_id. The caller is responsible for checking that the returned key is the
    /// expected one before trusting it.
    /// </summary>
    public byte[]? GetAnyForService(string serviceId)
    {
        lock (_lock)
        {
            // Dictionary enumeration order is unspecified. When CountForService is above 1, which
            // key comes back is not defined.
            foreach (var kv in _keys)
            {
                if (kv.Key.ServiceId == serviceId)
                    return (byte[])kv.Value.Clone();
            }
            return null;
        }
    }

    /// <summary>Number of (connection, service) entries currently registered for the given
    /// service.</summary>
    public int CountForService(string serviceId)
    {
        lock (_lock)
        {
            var n = 0;
            foreach (var kv in _keys)
            {
                if (kv.Key.ServiceId == serviceId)
                    n++;
            }
            return n;
        }
    }
}
