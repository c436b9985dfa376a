/*
 * Immutable record holding one media item's transcode progress snapshot.
 */
namespace MediaServer.API.Models;

/// <summary>
/// Error defaults to null, so callers may omit it.
/// </summary>
public record TranscodeStatusInfo(
    int ItemId,
    string Status,
    double ProgressPercentage,
    string Message,
    string? EstimatedTimeRemaining,
    DateTime LastUpdatedAtUtc,
    string? Error = null);
