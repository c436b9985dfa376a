namespace MediaServer.API.Models;

/// <summary>
/// A playback strategy decision for a media item.
/// </summary>
public record PlaybackDecision(
    int ItemId,
    string Mode,
    string? Url,
    bool RequiresTranscode
);
