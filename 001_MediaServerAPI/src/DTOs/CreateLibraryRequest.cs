namespace MediaServer.API.DTOs;

/// <summary>Request payload for creating a new media library.</summary>
public record CreateLibraryRequest(string Name, string Path);
