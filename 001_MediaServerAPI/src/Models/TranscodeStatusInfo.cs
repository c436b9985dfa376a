namespace MediaServer.API.Models;

/// <summary>
/// Record gives value equality, so identical snapshots compare equal; Error defaults null.
/// </summary>
public record TranscodeStatusInfo(
    int ItemId,
    string Status,
    int ProgressPercent,
    string StatusText,
    string EtaText,
    DateTime LastUpdatedUtc,
    string? Error = null);
