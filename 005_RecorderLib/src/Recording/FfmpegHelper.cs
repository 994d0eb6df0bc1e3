using System.Diagnostics;

namespace RecorderLib.Recording;

/// <summary>Starts FFmpeg processes with their pipes wired for the recorder's callers.</summary>
public class FfmpegHelper
{
    public FfmpegHelper(string ffmpegPath)
    {
        FfmpegPath = ffmpegPath;
    }

    /// <summary>The FFmpeg executable, from the Recorder:FfmpegPath setting.</summary>
    public string FfmpegPath { get; }

    /// <summary>
    /// Starts FFmpeg with stderr lines passed to <paramref name="stdErrLog"/> and the exit code to
    /// <paramref name="exitedCallback"/>. With <paramref name="closeStdOut"/> the caller owns stdout
    /// (reads it and closes it on stop); otherwise it is drained here. With
    /// <paramref name="redirectStdin"/> stdin is a pipe the caller writes to (data, or "q" to stop).
    /// </summary>
    public Process StartFfmpegProcess(
        string arguments,
        string? workingDirectory,
        Action<string>? stdErrLog,
        Action<int>? exitedCallback,
        bool closeStdOut = true,
        bool redirectStdin = true)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(FfmpegPath, arguments)
            {
                WorkingDirectory = workingDirectory ?? "",
                UseShellExecute = false,
                RedirectStandardInput = redirectStdin,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            },
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) stdErrLog?.Invoke(e.Data);
        };
        process.Start();
        process.BeginErrorReadLine();
        if (!closeStdOut)
            process.BeginOutputReadLine();
        if (exitedCallback != null)
        {
            _ = Task.Run(async () =>
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
                exitedCallback(process.ExitCode);
            });
        }
        return process;
    }
}

/// <summary>Passes on FFmpeg's log lines with a prefix and drops its progress lines.</summary>
public sealed class FfmpegOutputFilter
{
    private readonly string _prefix;

    public FfmpegOutputFilter(string prefix)
    {
        _prefix = prefix;
    }

    /// <summary>The line to log, or null for blank and progress lines.</summary>
    public string? Filter(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith("frame=", StringComparison.Ordinal)
            || trimmed.StartsWith("size=", StringComparison.Ordinal))
            return null;
        return $"[{_prefix}] {trimmed}";
    }
}

/// <summary>An FFmpeg output written to a temporary sibling first and promoted only on success.</summary>
public static class FfmpegOutputFile
{
    /// <summary>The temp path beside <paramref name="outputPath"/>, keeping its extension for FFmpeg's format guess.</summary>
    public static string TempPathFor(string outputPath) =>
        Path.Combine(Path.GetDirectoryName(outputPath) ?? "",
            Path.GetFileNameWithoutExtension(outputPath) + ".tmp" + Path.GetExtension(outputPath));

    /// <summary>
    /// Moves the temp file over <paramref name="outputPath"/> when the run exited 0 and wrote a
    /// non-empty file; otherwise removes the temp file and leaves the output as it was.
    /// </summary>
    public static bool Commit(ProcessResult result, string tempPath, string outputPath)
    {
        if (result.ExitCode == 0 && File.Exists(tempPath) && new FileInfo(tempPath).Length > 0)
        {
            File.Move(tempPath, outputPath, overwrite: true);
            return true;
        }
        if (File.Exists(tempPath)) File.Delete(tempPath);
        return false;
    }
}

/// <summary>Exit code and standard error of a finished process; -1 when it timed out or did not start.</summary>
public sealed record ProcessResult(int ExitCode, string Stderr);

public static class ProcessHelper
{
    /// <summary>
    /// Runs <paramref name="fileName"/> to completion, killing it after <paramref name="timeoutMs"/>.
    /// Stderr is collected when <paramref name="captureStderr"/> is set.
    /// </summary>
    public static ProcessResult Run(string fileName, string arguments, int timeoutMs, bool captureStderr)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = captureStderr,
                CreateNoWindow = true,
            },
        };
        var stderr = new System.Text.StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data);
        };
        process.OutputDataReceived += (_, _) => { };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return new ProcessResult(-1, ex.Message);
        }
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        if (captureStderr) process.BeginErrorReadLine();
        if (!process.WaitForExit(timeoutMs))
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            lock (stderr) return new ProcessResult(-1, stderr + $"timed out after {timeoutMs} ms");
        }
        process.WaitForExit();
        lock (stderr) return new ProcessResult(process.ExitCode, stderr.ToString());
    }
}

/// <summary>Encoder settings for the session post-processing passes.</summary>
public sealed record PostProcessingConfig(string Codec, string Preset, int Crf, int MaxBitrate)
{
    public static PostProcessingConfig Default { get; } = new("libx264", "veryfast", 23, 4000);
}
