/*
 * Immutable record describing one media file: its ids, file name, path, extension and UTC scan
 * time.
 */
namespace MediaServer.API.Models;

public record MediaItem(
    int Id,
    int LibraryId,
    string FileName,
    string FilePath,
    string Extension,
    DateTime ScannedAtUtc
);
