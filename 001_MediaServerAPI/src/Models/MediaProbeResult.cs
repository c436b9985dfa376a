namespace MediaServer.API.Models;

/// <summary>
/// Outcome of probing a single media file.
/// </summary>
public record MediaProbeResult(
    int ItemId,
    bool Success,
    ProbeData? Probe,
    string? Error,
    DateTime LastUpdatedUtc
);
