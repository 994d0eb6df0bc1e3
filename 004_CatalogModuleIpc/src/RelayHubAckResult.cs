namespace Catalog.ModuleIpc;


/// <summary>
/// Hub marker RPC の typed 結果。1 件 1 requestId で応答する。
/// </summary>
public sealed record RelayHubAckResult(
    string RequestId,
    string Kind,
    string? OperatorId,
    string ChannelId,
    long? Position,
    bool Ok,
    string? Reason);
