namespace VideoOptimiser.Services;

/// <summary>The GPU H.265 encoders that ffmpeg offers on Windows.</summary>
public enum HardwareEncoder
{
    None,
    Nvenc,
    QuickSync,
    Amf
}
