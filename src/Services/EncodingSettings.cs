/*
 * Carries the control choices from the main window into the ffmpeg service for one batch, using
 * ComboBox tag strings plus the detected hardware encoder.
 */
namespace VideoOptimiser.Services;

/// <summary>All user-configurable encoding parameters in one place.</summary>
public class EncodingSettings
{
    public string OutputFormat { get; set; }
    public string Compression  { get; set; }
    public string FitToSize    { get; set; }
    public string Resize       { get; set; }
    public bool   RemoveAudio  { get; set; }
    public bool   UseHardwareEncoding { get; set; }
    public DetectedEncoder HardwareEncoder { get; set; }
    public string SaveLocation { get; set; }
    public string Suffix       { get; set; }
}
