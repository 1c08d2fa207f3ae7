using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using VideoOptimiser.Models;

namespace VideoOptimiser.Services;

/// <summary>Re-encodes videos to H.265 with ffmpeg, reporting log lines and progress.</summary>
public class FfmpegService
{
    private const int AudioKbps   = 128;
    private const int MaxSizeTries = 3;

    private readonly FfprobeService _tools = new();
    private Process? _running;
    private volatile bool _cancelled;

    public event Action<string>? LogLineReceived;
    public event Action<double>? ProgressUpdated;

    /// <summary>Set by Cancel until the next batch resets it, so the batch loop can stop.</summary>
    public bool IsCancelled => _cancelled;

    public void ResetCancel() => _cancelled = false;

    public void Cancel()
    {
        _cancelled = true;
        try { _running?.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { } // it had already exited
    }

    public Task<bool> ProcessVideoAsync(VideoFile video, EncodingSettings settings)
        => EncodeAsync(video, settings, OutputPath(video, settings), null);

    public async Task<bool> ProcessVideoWithSizeTargetAsync(VideoFile video, EncodingSettings settings)
    {
        if (!double.TryParse(settings.FitToSize, out double mb) || !double.IsFinite(mb) || mb <= 0)
        {
            Log($"Fit to size: \"{settings.FitToSize}\" is not a size in MB");
            return false;
        }
        string? output = OutputPath(video, settings);
        if (output is null) return false;
        if (video.DurationSeconds <= 0)
        {
            Log($"Fit to size: {video.FileName} has no known duration");
            return false;
        }

        // Bits that the target allows each second, less what the audio takes.
        long   target = (long)(mb * 1048576);
        double kbps   = target * 8 / 1000.0 / video.DurationSeconds - (settings.RemoveAudio ? 0 : AudioKbps);
        if (kbps < 1)
        {
            Log($"Fit to size: {mb} MB is too small for {video.FileName}'s audio alone");
            return false;
        }

        // Under 1 kbps ffmpeg would take "0k" as no bitrate at all.
        for (int attempt = 1; attempt <= MaxSizeTries && kbps >= 1; attempt++)
        {
            if (!await EncodeAsync(video, settings, output, (int)kbps)) return false;
            long size = new FileInfo(output).Length;
            if (size <= target) return true;
            // Encoders overshoot a bitrate; lower it in proportion, with a little to spare.
            Log($"Output is {size / 1048576.0:0.###} MB, over {mb} MB; encoding again at a lower bitrate");
            kbps *= (double)target / size * 0.95;
        }
        Log($"Could not fit {video.FileName} into {mb} MB; the last output is kept");
        return false;
    }

    private string? OutputPath(VideoFile video, EncodingSettings settings)
    {
        string folder = settings.SaveLocation == "source"
            ? Path.GetDirectoryName(video.FilePath) ?? ""
            : settings.SaveLocation;
        if (string.IsNullOrWhiteSpace(folder))
        {
            Log("No output folder chosen");
            return null;
        }
        string output = Path.Combine(folder,
            Path.GetFileNameWithoutExtension(video.FilePath) + settings.Suffix + "." + settings.OutputFormat);
        // Writing over the source would destroy it if the encode failed.
        if (string.Equals(Path.GetFullPath(output), Path.GetFullPath(video.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            Log($"Output would overwrite the source {video.FileName}; set a suffix, format or folder");
            return null;
        }
        return output;
    }

    /// <summary>Encodes on the GPU when chosen, falling back to software if that fails.</summary>
    private async Task<bool> EncodeAsync(VideoFile video, EncodingSettings settings, string? output, int? kbps)
    {
        if (output is null) return false;
        var gpu = settings.HardwareEncoder;
        if (settings.UseHardwareEncoding && gpu.Encoder != HardwareEncoder.None)
        {
            if (await RunFfmpegAsync(video, BuildArgs(video, settings, output, gpu, kbps), output)) return true;
            if (_cancelled) return false;
            Log($"{gpu.H265Codec} failed; falling back to software encoding");
        }
        return await RunFfmpegAsync(video, BuildArgs(video, settings, output, default, kbps), output);
    }

    private static List<string> BuildArgs(VideoFile video, EncodingSettings settings, string output,
        DetectedEncoder gpu, int? kbps)
    {
        var args = new List<string> { "-hide_banner", "-v", "error", "-y", "-progress", "pipe:1", "-i", video.FilePath };

        args.AddRange(["-c:v", gpu.Encoder == HardwareEncoder.None ? "libx265" : gpu.H265Codec]);
        if (kbps is int k)
        {
            // A size target replaces the quality level with a capped bitrate.
            args.AddRange(["-b:v", $"{k}k", "-maxrate", $"{k}k", "-bufsize", $"{2 * k}k"]);
        }
        else
        {
            // Each encoder's own quality option, at the level nearest libx265's CRF.
            string q = settings.Compression switch { "low" => "23", "high" => "32", _ => "28" };
            args.AddRange(gpu.Encoder switch
            {
                HardwareEncoder.Nvenc     => ["-rc", "vbr", "-cq", q, "-b:v", "0"],
                HardwareEncoder.QuickSync => ["-global_quality", q],
                HardwareEncoder.Amf       => ["-rc", "cqp", "-qp_i", q, "-qp_p", q],
                _                         => ["-crf", q],
            });
        }
        if (gpu.Encoder == HardwareEncoder.None)
            args.AddRange(["-preset", "medium", "-x265-params", "log-level=error"]);

        // Scale down only, keeping the aspect ratio with an even width.
        if (int.TryParse(settings.Resize, out int height))
            args.AddRange(["-vf", $"scale=-2:'min({height},ih)'"]);

        args.AddRange(settings.RemoveAudio ? ["-an"] : ["-c:a", "aac", "-b:a", $"{AudioKbps}k"]);
        args.Add(output);
        return args;
    }

    private async Task<bool> RunFfmpegAsync(VideoFile video, List<string> args, string output)
    {
        Log("ffmpeg " + string.Join(' ', args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)));
        Process process;
        try { process = _tools.StartTool("ffmpeg", args); }
        catch (Win32Exception ex)
        {
            Log($"Could not start ffmpeg: {ex.Message}");
            return false;
        }

        using (process)
        {
            _running = process;
            if (_cancelled) Cancel();

            var errors = process.StandardError.ReadToEndAsync();
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) is not null)
            {
                // ffmpeg reports the encoded position; progress is that against the probed length.
                if (line.StartsWith("out_time_us=") && long.TryParse(line["out_time_us=".Length..], out long us)
                    && video.DurationSeconds > 0)
                    ProgressUpdated?.Invoke(Math.Clamp(us / 10000.0 / video.DurationSeconds, 0, 100));
            }
            string error = await errors.ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            _running = null;

            if (process.ExitCode == 0 && !_cancelled && File.Exists(output)) return true;

            // A partial or broken output is removed; the source is never touched.
            if (File.Exists(output)) File.Delete(output);
            Log(_cancelled
                ? $"Cancelled: {video.FileName}"
                : $"ffmpeg failed on {video.FileName} (exit {process.ExitCode}): {error.Trim()}");
            return false;
        }
    }

    private void Log(string line) => LogLineReceived?.Invoke(line);
}
