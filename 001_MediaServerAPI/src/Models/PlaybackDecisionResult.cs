namespace MediaServer.API.Models;

/// <summary>
/// A playback strategy decision for a media item.
/// </summary>
public record PlaybackDecisionResult(
    int ItemId,
    string Mode,
    string Reason,
    string? DirectUrl,
    string? TranscodeUrl
);
