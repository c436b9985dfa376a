/*
 * Persists the media server's settings, paired devices, playback history, libraries, scanned
 * items, probe results and transcode states in one SQLite file. Every public call opens its own
 * connection through OpenConnection and disposes it before returning, so no connection is held
 * between calls. Writes go through Execute, which binds named parameters and commits one
 * transaction per call. Reads go through Query, whose row lambdas read columns by ordinal, so they
 * must follow each SELECT's column order. Initialize must run before the first load or save so the
 * tables exist. DeleteLibrary removes probes before items because its subquery needs the item rows
 * still present.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MediaServer.API;

/// <summary>
/// SQLite store for settings, devices, playback history, libraries, media items, probes and
/// transcode statuses. Dates are kept as round-trip ("O") text.
/// </summary>
public class Database
{
    /// <summary>
    /// Built once from the file path by SqliteConnectionStringBuilder, which handles quoting of the
    /// path, and reused for every connection.
    /// </summary>
    private readonly string _connectionString;

    public Database(string path)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose; Execute and
    /// Query do so with using.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public void Initialize()
    {
        // Every statement uses IF NOT EXISTS, so running this on an existing file leaves its data
        // untouched; all the CREATEs go through one Execute call and so one transaction. No
        // foreign keys are declared, so rows in related tables are only removed by the Delete
        // methods' own statements.
        Execute(@"
CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS devices (
    device_id TEXT PRIMARY KEY,
    device_name TEXT,
    paired_at_utc TEXT NOT NULL,
    last_seen_at_utc TEXT,
    is_pro_authorized INTEGER NOT NULL DEFAULT 0,
    pro_authorized_at_utc TEXT);
CREATE TABLE IF NOT EXISTS playback_history (device_id TEXT NOT NULL, item_id INTEGER NOT NULL, played_at_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS libraries (id INTEGER PRIMARY KEY, name TEXT NOT NULL, path TEXT NOT NULL, created_at_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS media_items (
    id INTEGER PRIMARY KEY,
    library_id INTEGER NOT NULL,
    file_name TEXT NOT NULL,
    file_path TEXT NOT NULL,
    extension TEXT NOT NULL,
    scanned_at_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS media_probes (
    item_id INTEGER PRIMARY KEY,
    container TEXT,
    video_codec TEXT,
    audio_codec TEXT,
    width INTEGER,
    height INTEGER,
    duration_seconds REAL,
    bit_rate INTEGER,
    probed_at_utc TEXT NOT NULL,
    audio_streams TEXT,
    subtitle_streams TEXT);
CREATE TABLE IF NOT EXISTS transcode_statuses (
    item_id INTEGER PRIMARY KEY,
    status TEXT NOT NULL,
    progress_percentage REAL NOT NULL,
    message TEXT NOT NULL,
    estimated_time_remaining TEXT,
    last_updated_at_utc TEXT NOT NULL,
    error TEXT);");
    }

    public List<MediaLibrary> LoadLibraries() => Query(
        "SELECT id, name, path, created_at_utc FROM libraries ORDER BY id;",
        r => new MediaLibrary(r.GetInt32(0), r.GetString(1), r.GetString(2), ReadDate(r, 3)));

    public List<MediaItem> LoadMediaItems() => Query(
        "SELECT id, library_id, file_name, file_path, extension, scanned_at_utc FROM media_items ORDER BY id;",
        r => new MediaItem(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetString(4), ReadDate(r, 5)));

    /// <summary>
    /// Nullable numeric columns are checked with IsDBNull first, so a missing width, height,
    /// duration or bit rate maps to null rather than a number. The two stream columns hold JSON
    /// text that ReadJson turns back into lists. There is no ORDER BY, so row order is not fixed.
    /// </summary>
    public List<MediaProbeResult> LoadProbes() => Query(
        @"SELECT item_id, container, video_codec, audio_codec, width, height, duration_seconds, bit_rate, probed_at_utc,
audio_streams, subtitle_streams FROM media_probes;",
        r => new MediaProbeResult(
            r.GetInt32(0),
            ReadString(r, 1),
            ReadString(r, 2),
            ReadString(r, 3),
            r.IsDBNull(4) ? null : r.GetInt32(4),
            r.IsDBNull(5) ? null : r.GetInt32(5),
            r.IsDBNull(6) ? null : r.GetDouble(6),
            r.IsDBNull(7) ? null : r.GetInt64(7),
            ReadDate(r, 8),
            ReadJson<List<AudioStreamInfo>>(r, 9),
            ReadJson<List<SubtitleStreamInfo>>(r, 10)));

    public List<TranscodeStatusInfo> LoadTranscodeStatuses() => Query(
        @"SELECT item_id, status, progress_percentage, message, estimated_time_remaining, last_updated_at_utc, error
FROM transcode_statuses;",
        r => new TranscodeStatusInfo(
            r.GetInt32(0), r.GetString(1), r.GetDouble(2), r.GetString(3), ReadString(r, 4), ReadDate(r, 5), ReadString(r, 6)));

    /// <summary>
    /// INSERT OR REPLACE makes this an upsert on id: saving a library whose id already exists
    /// replaces the whole row, so every column must be supplied.
    /// </summary>
    public void SaveLibrary(MediaLibrary library) => Execute(
        "INSERT OR REPLACE INTO libraries (id, name, path, created_at_utc) VALUES ($id, $name, $path, $createdAtUtc);",
        ("$id", library.Id), ("$name", library.Name), ("$path", library.Path), ("$createdAtUtc", library.CreatedAtUtc.ToString("O")));

    public void SaveMediaItem(MediaItem item) => Execute(
        @"INSERT OR REPLACE INTO media_items (id, library_id, file_name, file_path, extension, scanned_at_utc)
VALUES ($id, $libraryId, $fileName, $filePath, $extension, $scannedAtUtc);",
        ("$id", item.Id), ("$libraryId", item.LibraryId), ("$fileName", item.FileName), ("$filePath", item.FilePath),
        ("$extension", item.Extension), ("$scannedAtUtc", item.ScannedAtUtc.ToString("O")));

    /// <summary>
    /// Stream lists are serialized with JsonSerializer's default options, the same ones ReadJson
    /// uses, so they round-trip; a null list is stored as SQL NULL rather than JSON text and loads
    /// back as null.
    /// </summary>
    public void SaveProbe(MediaProbeResult probe) => Execute(
        @"INSERT OR REPLACE INTO media_probes (item_id, container, video_codec, audio_codec, width, height, duration_seconds,
bit_rate, probed_at_utc, audio_streams, subtitle_streams)
VALUES ($itemId, $container, $videoCodec, $audioCodec, $width, $height, $durationSeconds, $bitRate, $probedAtUtc,
$audioStreams, $subtitleStreams);",
        ("$itemId", probe.ItemId), ("$container", probe.Container), ("$videoCodec", probe.VideoCodec),
        ("$audioCodec", probe.AudioCodec), ("$width", probe.Width), ("$height", probe.Height),
        ("$durationSeconds", probe.DurationSeconds), ("$bitRate", probe.BitRate), ("$probedAtUtc", probe.ProbedAtUtc.ToString("O")),
        ("$audioStreams", probe.AudioStreams is null ? null : JsonSerializer.Serialize(probe.AudioStreams)),
        ("$subtitleStreams", probe.SubtitleStreams is null ? null : JsonSerializer.Serialize(probe.SubtitleStreams)));

    public void SaveTranscodeStatus(TranscodeStatusInfo status) => Execute(
        @"INSERT OR REPLACE INTO transcode_statuses (item_id, status, progress_percentage, message, estimated_time_remaining,
last_updated_at_utc, error)
VALUES ($itemId, $status, $progressPercentage, $message, $estimatedTimeRemaining, $lastUpdatedAtUtc, $error);",
        ("$itemId", status.ItemId), ("$status", status.Status), ("$progressPercentage", status.ProgressPercentage),
        ("$message", status.Message), ("$estimatedTimeRemaining", status.EstimatedTimeRemaining),
        ("$lastUpdatedAtUtc", status.LastUpdatedAtUtc.ToString("O")), ("$error", status.Error));

    /// <summary>
    /// Removes the library together with its media items and their probes.
    /// </summary>
    public void DeleteLibrary(int id) => Execute(
        @"DELETE FROM media_probes WHERE item_id IN (SELECT id FROM media_items WHERE library_id = $id);
DELETE FROM media_items WHERE library_id = $id;
DELETE FROM libraries WHERE id = $id;",
        ("$id", id));

    /// <summary>
    /// Removes only the media_items row; the item's probe and transcode status rows stay until
    /// DeleteProbe and DeleteTranscodeStatus are called for the same id.
    /// </summary>
    public void DeleteMediaItem(int id) => Execute("DELETE FROM media_items WHERE id = $id;", ("$id", id));

    public void DeleteProbe(int itemId) => Execute("DELETE FROM media_probes WHERE item_id = $id;", ("$id", itemId));

    public void DeleteTranscodeStatus(int itemId) => Execute("DELETE FROM transcode_statuses WHERE item_id = $id;", ("$id", itemId));

    /// <summary>
    /// Runs sql, which may hold several statements, as one command inside a transaction: if any
    /// statement throws, Commit is never reached and disposing the transaction rolls all of them
    /// back.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // null is replaced by DBNull.Value so optional values such as a missing codec or error
            // are bound as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Reads every row into a list before the reader and connection are disposed, calling map once
    /// per row while the reader is positioned on it; a table with no rows gives an empty list.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(map(reader));
        }
        return rows;
    }

    private static string? ReadString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// RoundtripKind keeps the kind encoded in the text: a UTC value saved with "O" ends in Z and
    /// parses back with Kind Utc instead of being shifted to local time. It throws on NULL, so it
    /// is only used for NOT NULL date columns.
    /// </summary>
    private static DateTime ReadDate(SqliteDataReader reader, int ordinal) =>
        DateTime.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static T? ReadJson<T>(SqliteDataReader reader, int ordinal) where T : class =>
        reader.IsDBNull(ordinal) ? null : JsonSerializer.Deserialize<T>(reader.GetString(ordinal));
}
