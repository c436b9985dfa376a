namespace MediaServer.API.DTOs;

/// <summary>Represents an audio stream detected in a media file.</summary>
public record AudioStreamInfo(int Index, string Codec, int? Channels, string Language, int? BitRateKbps);
