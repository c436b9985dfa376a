/*
 * Plain classes that System.Text.Json fills from the API's responses, plus CreateLibraryRequest as
 * the body of a library create call. Nullable properties stay null when a field is absent.
 * Non-nullable ones fall back to their defaults, such as 0 for counts and progress or the default
 * DateTime.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MediaServer.Desktop
{
    // The API's JSON, as MainWindow reads it. Names that differ from the API's are mapped.

    public class CreateLibraryRequest
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
    }

    public class ServerRootResponse
    {
        public int LibraryCount { get; set; }
        /// <summary>
        /// Only the attribute strings have to match the API's field names; the C# property names
        /// can change without affecting deserialization.
        /// </summary>
        [JsonPropertyName("mediaItemCount")] public int ItemCount { get; set; }
        [JsonPropertyName("activeTranscodeCount")] public int ActiveTranscodes { get; set; }
        public string? HardwareEncoder { get; set; }
        public int? HttpPort { get; set; }
        public int? HttpsPort { get; set; }
    }

    public class SettingsResponse
    {
        public int MaxConcurrentTranscodes { get; set; }
    }

    public class PairingResponse
    {
        public string? PairingCode { get; set; }
    }

    public class LibraryDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Path { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public class LibraryItemsResponse
    {
        public List<LibraryItemDto>? Items { get; set; }
    }

    public class LibraryItemDto
    {
        public int Id { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public string? Extension { get; set; }
        public ProbeDto? Probe { get; set; }
        public string? PlaybackMode { get; set; }
        /// <summary>
        /// The API sends this as hlsState, with values such as Ready or Missing in the API tests.
        /// </summary>
        [JsonPropertyName("hlsState")] public string? HlsStatus { get; set; }
        public TranscodeStatusDto? TranscodeStatus { get; set; }
    }

    public class ProbeDto
    {
        public string? Container { get; set; }
        public string? VideoCodec { get; set; }
        public string? AudioCodec { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public double? DurationSeconds { get; set; }
        public long? BitRate { get; set; }
    }

    public class TranscodeStatusDto
    {
        public string? Status { get; set; }
        /// <summary>
        /// Filled from the API's message and progressPercentage fields; ProgressPercent stays 0
        /// when the field is missing.
        /// </summary>
        [JsonPropertyName("message")] public string? StatusText { get; set; }
        [JsonPropertyName("progressPercentage")] public double ProgressPercent { get; set; }
    }
}
