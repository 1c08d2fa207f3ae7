using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using VideoOptimiser.Models;

namespace VideoOptimiser.Services;

/// <summary>Reads video metadata with ffprobe, and starts ffmpeg and ffprobe for every service.</summary>
public class FfprobeService
{
    public async Task<bool> PopulateMetadataAsync(VideoFile video)
    {
        string? json = await RunToolAsync("ffprobe", "-v", "error", "-print_format", "json",
            "-select_streams", "v:0", "-show_entries", "stream=codec_name,width,height:format=duration",
            video.FilePath);
        if (json is null) return false;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A file with no video stream (text, audio only) is not a video.
        if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0) return false;
        var stream = streams[0];

        double seconds = 0;
        if (root.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var d))
            double.TryParse(d.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
        long bytes = new FileInfo(video.FilePath).Length;

        video.Resolution      = stream.TryGetProperty("width", out var w) && stream.TryGetProperty("height", out var h)
            ? $"{w.GetInt32()}x{h.GetInt32()}" : "";
        video.Codec           = stream.TryGetProperty("codec_name", out var c) ? c.GetString() ?? "" : "";
        video.DurationSeconds = seconds;
        video.Duration        = TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");
        video.FileSizeBytes   = bytes;
        video.FileSize        = bytes < 1024 * 1024 * 1024
            ? $"{bytes / 1048576.0:F1} MB"
            : $"{bytes / 1073741824.0:F2} GB";
        return true;
    }

    /// <summary>
    /// Starts ffmpeg or ffprobe from PATH with its output redirected and no window. Throws
    /// Win32Exception when the tool cannot be started.
    /// </summary>
    public Process StartTool(string tool, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(tool)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        var process = Process.Start(info)!;
        // ffmpeg reads keys from stdin; closing it keeps it from waiting on the caller's console.
        process.StandardInput.Close();
        return process;
    }

    /// <summary>Runs a tool to its end: its standard output when it exits 0, else null.</summary>
    public async Task<string?> RunToolAsync(string tool, params string[] args)
    {
        Process process;
        try { process = StartTool(tool, args); }
        catch (Win32Exception) { return null; }

        using (process)
        {
            // Both pipes are drained together so that neither can fill and stall the tool.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(output, errors);
            await process.WaitForExitAsync();
            return process.ExitCode == 0 ? output.Result : null;
        }
    }
}
