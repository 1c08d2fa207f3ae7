namespace VideoOptimiser.Services;

/// <summary>Finds a GPU H.265 encoder that really encodes on this machine.</summary>
public class HardwareEncoderDetector
{
    // In order of preference.
    private static readonly DetectedEncoder[] Candidates =
    {
        new(HardwareEncoder.Nvenc,     "NVIDIA NVENC",     "hevc_nvenc"),
        new(HardwareEncoder.QuickSync, "Intel Quick Sync", "hevc_qsv"),
        new(HardwareEncoder.Amf,       "AMD AMF",          "hevc_amf"),
    };

    private readonly FfprobeService _tools;

    public HardwareEncoderDetector(FfprobeService tools) => _tools = tools;

    /// <summary>The first listed GPU encoder that encodes a tiny clip, else Encoder None.</summary>
    public async Task<DetectedEncoder> DetectAsync()
    {
        string? encoders = await _tools.RunToolAsync("ffmpeg", "-hide_banner", "-encoders");
        if (encoders is null) return default;

        foreach (var candidate in Candidates)
        {
            if (!encoders.Contains($" {candidate.H265Codec} ")) continue;
            // Builds list encoders for GPUs the machine may not have, so only a real encode proves one.
            string? encoded = await _tools.RunToolAsync("ffmpeg", "-hide_banner", "-v", "error",
                "-f", "lavfi", "-i", "color=black:s=256x256:d=0.1", "-frames:v", "1",
                "-c:v", candidate.H265Codec, "-f", "null", "-");
            if (encoded is not null) return candidate;
        }
        return default;
    }
}
