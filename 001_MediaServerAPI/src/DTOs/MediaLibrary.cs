namespace MediaServer.API.DTOs;

/// <summary>A media library — a named root folder to be scanned.</summary>
public record MediaLibrary(int Id, string Name, string Path, DateTime CreatedAtUtc);
