namespace MediaServer.API.DTOs;

/// <summary>Represents a subtitle stream detected in a media file.</summary>
public record SubtitleStreamInfo(int Index, string Codec, string Language);
