/*
 * Immutable record holding a library's id, name, path and UTC creation time, compared by value.
 */
namespace MediaServer.API.Models;

public record MediaLibrary(
    int Id,
    string Name,
    string Path,
    DateTime CreatedUtc
);
