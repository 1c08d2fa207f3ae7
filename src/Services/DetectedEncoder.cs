namespace VideoOptimiser.Services;

/// <summary>
/// The encoder found at start; the default value stands for software only, so settings built
/// before detection ends still read as None.
/// </summary>
public readonly record struct DetectedEncoder(HardwareEncoder Encoder, string DisplayName, string H265Codec);
