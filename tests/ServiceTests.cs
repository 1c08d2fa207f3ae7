using VideoOptimiser.Models;
using VideoOptimiser.Services;
using Xunit;

// ffmpeg already uses both cores, and one test empties PATH for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoOptimiser.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vo-tests").FullName;
    private readonly FfprobeService _ffprobe = new();
    private readonly FfmpegService _ffmpeg = new();
    private readonly List<string> _log = new();

    public ServiceTests() => _ffmpeg.LogLineReceived += _log.Add;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Makes an MPEG-4 clip with a tone, then probes it as the file list does.</summary>
    private async Task<VideoFile> ClipAsync(string name, int seconds, string size = "320x240")
    {
        string path = Path.Combine(_dir, name);
        Assert.NotNull(await _ffprobe.RunToolAsync("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"testsrc2=s={size}:r=25:d={seconds}",
            "-f", "lavfi", "-i", $"sine=d={seconds}", "-c:v", "mpeg4", "-q:v", "4", "-c:a", "aac", "-shortest", path));
        var video = new VideoFile { FilePath = path };
        Assert.True(await _ffprobe.PopulateMetadataAsync(video));
        return video;
    }

    private static EncodingSettings Settings(string fit = "none", string location = "source") => new()
    {
        OutputFormat = "mp4", Compression = "high", FitToSize = fit, Resize = "original",
        SaveLocation = location, Suffix = "_optimised",
    };

    private async Task<string> ProbeAsync(string path, string entries)
        => (await _ffprobe.RunToolAsync("ffprobe", "-v", "error", "-show_entries", entries, "-of", "csv=p=0", path))!.Trim();

    [Fact]
    public async Task Probing_reads_a_clip_and_refuses_a_text_file()
    {
        var video = await ClipAsync("clip.mp4", 2);
        Assert.Equal("320x240", video.Resolution);
        Assert.Equal("mpeg4", video.Codec);
        Assert.InRange(video.DurationSeconds, 1.9, 2.2);
        Assert.Equal("00:00:02", video.Duration);
        Assert.Equal(new FileInfo(video.FilePath).Length, video.FileSizeBytes);

        string text = Path.Combine(_dir, "notes.mp4");
        File.WriteAllText(text, "not a video");
        Assert.False(await _ffprobe.PopulateMetadataAsync(new VideoFile { FilePath = text }));
    }

    [Fact]
    public async Task Detection_finds_no_gpu_here_although_ffmpeg_lists_hevc_nvenc()
    {
        Assert.Contains(" hevc_nvenc ", await _ffprobe.RunToolAsync("ffmpeg", "-hide_banner", "-encoders"));
        var found = await new HardwareEncoderDetector(_ffprobe).DetectAsync();
        Assert.Equal(HardwareEncoder.None, found.Encoder);
    }

    [Fact]
    public async Task Encode_applies_format_suffix_folder_resize_and_audio_removal()
    {
        var video = await ClipAsync("wide.mp4", 1, "960x540");
        string outDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
        var progress = new List<double>();
        _ffmpeg.ProgressUpdated += progress.Add;
        var settings = Settings(location: outDir);
        settings.OutputFormat = "mkv";
        settings.Suffix       = "_small";
        settings.Resize       = "480";
        settings.RemoveAudio  = true;

        Assert.True(await _ffmpeg.ProcessVideoAsync(video, settings));

        string output = Path.Combine(outDir, "wide_small.mkv");
        Assert.Equal("hevc,854,480", await ProbeAsync(output, "stream=codec_name,width,height"));
        Assert.NotEmpty(progress);
        Assert.All(progress, p => Assert.InRange(p, 0, 100));
        Assert.True(File.Exists(video.FilePath));
    }

    [Fact]
    public async Task Size_target_output_fits_after_a_lowered_retry()
    {
        var video = await ClipAsync("big.mp4", 4, "640x360");
        var settings = Settings("0.03");
        settings.RemoveAudio = true;

        Assert.True(await _ffmpeg.ProcessVideoWithSizeTargetAsync(video, settings));
        Assert.InRange(new FileInfo(Path.Combine(_dir, "big_optimised.mp4")).Length, 1, 0.03 * 1048576);
        // At so small a target the container's overhead makes the first encode overshoot.
        Assert.Contains(_log, l => l.Contains("encoding again at a lower bitrate"));
    }

    [Fact]
    public async Task Size_target_fails_on_text_that_is_not_a_size_or_too_small_for_the_audio()
    {
        var video = await ClipAsync("clip.mp4", 2);
        foreach (var fit in new[] { "abc", "-5", "0.001" })
            Assert.False(await _ffmpeg.ProcessVideoWithSizeTargetAsync(video, Settings(fit)));
        Assert.Contains(_log, l => l.Contains("\"abc\" is not a size"));
        Assert.Contains(_log, l => l.Contains("\"-5\" is not a size"));
        Assert.Contains(_log, l => l.Contains("too small for clip.mp4's audio"));
        Assert.DoesNotContain(_log, l => l.StartsWith("ffmpeg "));
    }

    [Fact]
    public async Task Failing_gpu_encoder_falls_back_to_software()
    {
        var video = await ClipAsync("clip.mp4", 1);
        var settings = Settings();
        settings.UseHardwareEncoding = true;
        settings.HardwareEncoder     = new DetectedEncoder(HardwareEncoder.Nvenc, "NVIDIA NVENC", "hevc_nvenc");

        Assert.True(await _ffmpeg.ProcessVideoAsync(video, settings));
        Assert.Contains(_log, l => l.Contains("hevc_nvenc failed; falling back"));
        // Audio is kept, as AAC, when it is not removed.
        Assert.Equal("hevc\naac", await ProbeAsync(Path.Combine(_dir, "clip_optimised.mp4"), "stream=codec_name"));
    }

    [Fact]
    public async Task Cancel_stops_the_encode_removes_the_partial_output_and_keeps_the_source()
    {
        var video = await ClipAsync("long.mp4", 30, "640x360");
        _ffmpeg.ProgressUpdated += _ => _ffmpeg.Cancel();

        Assert.False(await _ffmpeg.ProcessVideoAsync(video, Settings()));
        Assert.Contains("Cancelled: long.mp4", _log);
        // The batch loop reads this to skip the files after the cancelled one.
        Assert.True(_ffmpeg.IsCancelled);
        Assert.False(File.Exists(Path.Combine(_dir, "long_optimised.mp4")));
        Assert.Equal(video.FileSizeBytes, new FileInfo(video.FilePath).Length);
    }

    [Fact]
    public async Task Output_over_the_source_or_without_a_folder_is_refused_before_ffmpeg_runs()
    {
        var video = await ClipAsync("clip.mp4", 1);
        var overSource = Settings();
        overSource.Suffix = "";
        Assert.False(await _ffmpeg.ProcessVideoAsync(video, overSource));
        Assert.False(await _ffmpeg.ProcessVideoAsync(video, Settings(location: "")));

        Assert.Contains(_log, l => l.Contains("would overwrite the source"));
        Assert.Contains(_log, l => l.Contains("No output folder"));
        Assert.DoesNotContain(_log, l => l.StartsWith("ffmpeg "));
        Assert.Equal(video.FileSizeBytes, new FileInfo(video.FilePath).Length);
    }

    [Fact]
    public async Task Missing_tools_give_false_and_none_rather_than_exceptions()
    {
        var video = await ClipAsync("clip.mp4", 1);
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", _dir);
        try
        {
            Assert.False(await _ffprobe.PopulateMetadataAsync(video));
            Assert.Equal(HardwareEncoder.None, (await new HardwareEncoderDetector(_ffprobe).DetectAsync()).Encoder);
            Assert.False(await _ffmpeg.ProcessVideoAsync(video, Settings()));
            Assert.Contains(_log, l => l.StartsWith("Could not start ffmpeg"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
