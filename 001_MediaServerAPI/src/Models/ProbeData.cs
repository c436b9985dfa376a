namespace MediaServer.API.Models;

/// <summary>
/// Lightweight probe metadata for a media file.
/// </summary>
public record ProbeData(
    string? VideoCodec,
    string? AudioCodec,
    int? Width,
    int? Height,
    double? DurationSeconds,
    bool IsDirectPlaySupported
);
