/*
 * Holds the rows the desktop binds to: library rows, and video cards that keep the values synced
 * from the API and compute display text from them on each read. The computed properties turn
 * status strings into text and a colour, probe data into resolution, duration and bit rate
 * strings, and read the file size from disk.
 */
using System;
using System.IO;

namespace MediaServer.Desktop
{
    /// <summary>A row of the Libraries list.</summary>
    public class LibraryItemViewModel
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public DateTime CreatedAtUtc { get; init; }
    }

    /// <summary>A video card. The values after the synced ones are derived for the card's bindings.</summary>
    public class LibraryVideoViewModel
    {
        public int Id { get; init; }
        public string FileName { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;
        public string Extension { get; init; } = string.Empty;
        public string Container { get; init; } = string.Empty;
        public string VideoCodec { get; init; } = string.Empty;
        public string AudioCodec { get; init; } = string.Empty;
        public string PlaybackMode { get; init; } = string.Empty;
        public string HlsStatus { get; init; } = string.Empty;
        public string TranscodeStatus { get; init; } = string.Empty;
        public string RawStatus { get; init; } = string.Empty;
        public string ProgressText { get; init; } = string.Empty;
        public double ProgressPercent { get; init; }
        public ProbeDto? Probe { get; init; }

        /// <summary>
        /// Falls back to the playback mode when there is no transcode status, so a direct-play item
        /// still shows a label.
        /// </summary>
        public string StatusText => string.IsNullOrEmpty(TranscodeStatus) ? PlaybackMode : TranscodeStatus;

        /// <summary>
        /// Keyed on the raw status text; an empty status on a direct-play item gets the same colour
        /// as ready, and any other value gets the last colour.
        /// </summary>
        public string StatusColor => RawStatus switch
        {
            "ready" => "#22C55E",
            "transcoding" => "#FBBF24",
            "queued" => "#38BDF8",
            "failed" => "#EF4444",
            "" when PlaybackMode == "direct" => "#22C55E",
            _ => "#8A8AA0"
        };

        public double Progress => ProgressPercent;

        public bool IsTranscoding => RawStatus == "transcoding";

        public string Resolution => Probe is { Width: int width, Height: int height } ? $"{width}x{height}" : string.Empty;

        /// <summary>
        /// Seconds are rounded before formatting, so 7.6 shows as 0:08, while 3725 (at least an
        /// hour) uses the hour form and shows as 1:02:05.
        /// </summary>
        public string Duration => Probe?.DurationSeconds is double seconds
            ? TimeSpan.FromSeconds(Math.Round(seconds)).ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss")
            : string.Empty;

        /// <summary>
        /// Reads the disk on every get, and gives an empty string when the path does not exist on
        /// this machine.
        /// </summary>
        public string FileSize => File.Exists(FilePath) ? MainWindow.FormatBytes(new FileInfo(FilePath).Length) : string.Empty;

        /// <summary>
        /// Integer division truncates, so 1234567 bits per second shows as 1234 kbps.
        /// </summary>
        public string Bitrate => Probe?.BitRate is long bitRate ? $"{bitRate / 1000} kbps" : string.Empty;
    }
}
