/*
 * Immutable record for one scanned file, linked to its library through LibraryId.
 */
namespace MediaServer.API.DTOs;

public record MediaItem(
    int Id,
    int LibraryId,
    string FileName,
    string FilePath,
    string Extension,
    DateTime ScannedAtUtc
);
