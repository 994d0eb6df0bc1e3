namespace Catalog.ModuleIpc;

using System.Text.Json;

/// <summary>
/// Hub 収録の marker wire 型。
/// </summary>
/// <param name="Tenant">fleet-wide tenant 名。</param>
/// <param name="OperatorId">招集 operator instance id。</param>
/// <param name="ChannelId">marker record を保持していた module channel 識別子。</param>
/// <param name="MarkerNo">受理された marker の per-channel 位置。</param>
/// <param name="FromSeq">marker が覆う from-seq 境界。</param>
/// <param name="ToSeq">marker が覆う to-seq 境界。</param>
/// <param name="DeclaredAt">marker 宣言 timestamp。</param>
/// <param name="Marker">受理された marker envelope 全体。</param>
public sealed record RelayHubMarker(
    string Tenant,
    string OperatorId,
    string ChannelId,
    long MarkerNo,
    long FromSeq,
    long ToSeq,
    string DeclaredAt,
    JsonElement Marker);
