namespace MediaServer.API.Models;

/// <summary>
/// Outcome of probing a single media file.
/// </summary>
public record MediaProbeResult(
    int ItemId,
    string? Container,
    string? VideoCodec,
    string? AudioCodec,
    int? Width,
    int? Height,
    double? DurationSeconds,
    long? BitRate,
    DateTime ProbedAtUtc,
    List<AudioStreamInfo>? AudioStreams = null,
    List<SubtitleStreamInfo>? SubtitleStreams = null
);
