namespace Catalog.ModuleIpc;

/// <summary>
/// Directory of accepted cross-module peer identities, scoped by the WS
/// connection from which the registration happened. The directory is the
/// pubkey oracle the <c>module-ipc</c> service uses when verifying inbound
/// wrapped envelopes: the pubkey under which we look up <c>senderServiceId</c>
/// is the one bound to the connection <c>senderServiceId</c> registered on.
///
/// The directory is intentionally minimal — it only supports set + get by
/// (connectionId, serviceId). Eviction on disconnect / restart is the
/// directory's concern, not the caller's.
/// </summary>
public interface ICrossModulePublicKeyDirectory
{
    /// <summary>Return the stored pubkey for <paramref name="serviceId"/> as
    /// bound to <paramref name="connectionId"/>, or null if none.</summary>
    byte[]? Get(string connectionId, string serviceId);

    /// <summary>Record (or overwrite) the pubkey for
    /// <paramref name="serviceId"/> as bound to
    /// <paramref name="connectionId"/>.</summary>
    void Set(string connectionId, string serviceId, byte[] publicKey);
}
