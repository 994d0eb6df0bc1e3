// Stand-in for the capture devices (screen, camera, microphone), which can't be had here: an
// IRecordSource whose input is one of FFmpeg's lavfi test sources, a test picture or a tone.
using System.Globalization;
using RecorderLib.Sources;

namespace Security.Stubs;

public sealed class LavfiRecordSource : IRecordSource
{
    private readonly bool _audio;

    private LavfiRecordSource(bool audio)
    {
        _audio = audio;
    }

    /// <summary>A moving 640x480, 30 fps test picture standing in for a screen or camera.</summary>
    public static LavfiRecordSource Video() => new(false);

    /// <summary>A 440 Hz tone standing in for a microphone.</summary>
    public static LavfiRecordSource Audio() => new(true);

    public string GetInputArgs(string? codec) => _audio
        ? "-re -f lavfi -i sine=frequency=440:sample_rate=48000"
        : "-re -f lavfi -i testsrc2=size=640x480:rate=30";

    public string GetPreviewOutputArgs(SourceEncodingConfig config) => string.Create(CultureInfo.InvariantCulture,
        $"-c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} -tune zerolatency -pix_fmt yuv420p " +
        $"-g {config.KeyframeInterval} -maxrate {config.MaxBitrateKbps}k -bufsize {config.MaxBitrateKbps * 2}k -f mpegts pipe:1");
}
