namespace RecorderLib.Sources;

/// <summary>Encoder settings of a source's output: codec, quality, preset, rate cap and keyframe interval.</summary>
public sealed record SourceEncodingConfig(
    string Codec,
    int Crf,
    string Preset,
    int MaxBitrateKbps,
    int KeyframeInterval);

/// <summary>A capture source that FFmpeg reads: its input arguments and its live-preview output.</summary>
public interface IRecordSource
{
    /// <summary>FFmpeg input arguments; <paramref name="codec"/> is null for raw capture.</summary>
    string GetInputArgs(string? codec);

    /// <summary>FFmpeg output arguments that encode the preview to stdout.</summary>
    string GetPreviewOutputArgs(SourceEncodingConfig config);
}
