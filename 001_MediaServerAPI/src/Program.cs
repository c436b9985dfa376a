/*
 * Runs a self-hosted media server as an ASP.NET Core minimal API. At startup it loads libraries,
 * items, probes and transcode statuses from the Database into concurrent dictionaries, creates or
 * renews a self-signed certificate, and listens on 5076 and 8443. Devices pair with a code and
 * receive a token stored only as a SHA-256 hash; playback, stream and HLS routes also require Pro
 * authorization. Scans register files, ffprobe describes them, and GetPlaybackDecision picks
 * direct play or HLS. Background ffmpeg transcodes run one per item under a per-item semaphore and
 * a shared gate, reporting progress through the status dictionary and database the status routes
 * read.
 */
using MediaServer.API;
using Swashbuckle.AspNetCore;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);

// The API explorer and Swagger generator are registered in every environment, but the Swagger
// endpoints are only mapped further down when the host runs in Development.
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

// In-memory library table keyed by library id. nextLibraryId holds the highest id seen so far and
// is advanced with Interlocked.Increment when a library is created, so after loading ids 1, 2 and
// 7 the next library gets 8.
var libraries = new ConcurrentDictionary<int, MediaLibrary>();
var nextLibraryId = 0;

var mediaItems = new ConcurrentDictionary<int, MediaItem>();
// The item id counter lives in a one-element array so that static local functions such as
// ScanLibrary and UpsertMediaItemForFile, which cannot capture locals, can still advance the
// shared counter through Interlocked.Increment on nextItemIdBox[0].
var nextItemId = new int[1];
// Latest probe per item id. GetPlaybackDecision and the transcode argument builder both read it,
// and an item without an entry reports its playback mode as unknown.
var mediaProbes = new ConcurrentDictionary<int, MediaProbeResult>();

// Current transcode state per item id (queued, transcoding, ready, failed or cancelled). It is
// mirrored to the database on every change so the startup loop below can recover it after a
// restart.
var transcodeStatuses = new ConcurrentDictionary<int, TranscodeStatusInfo>();
// ffmpeg processes currently running, keyed by item id, so stop-all and the delete routes can kill
// them; RunHlsTranscodeAsync adds and removes the entries.
var activeTranscodeProcesses = new ConcurrentDictionary<int, Process>();
// One SemaphoreSlim(1,1) per item, created on first use and never removed, so two background tasks
// for the same item run one after the other.
var transcodeLocks = new ConcurrentDictionary<int, SemaphoreSlim>();
var maxConcurrentTranscodes = 2;
// Cross-item limit on running transcodes. It is created with 5 permits, the highest value the
// settings route accepts, and the loop below takes back 3 of them, leaving 2 free to match
// maxConcurrentTranscodes. Changing the setting later releases or reacquires the difference.
var globalTranscodeGate = new SemaphoreSlim(5, 5);

// Initially enforce the default of 2
for (int i = 0; i < 5 - maxConcurrentTranscodes; i++)
{
    globalTranscodeGate.Wait();
}

// These are assigned further down during startup; the routes and the non-static local function
// declared later read the same variables.
string? hlsRootPath = null;
string? thumbnailsRootPath = null;
bool ffmpegAvailable = false;
bool ffprobeAvailable = false;
string? certPath = null;

// SpecialFolderOption.Create makes the OS create the local app-data folder if it is missing, so
// the MediaServer folder, database, certificate, fallback HLS root and thumbnails all sit under a
// path that exists.
var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
var appDataPath = Path.Combine(localAppData, "MediaServer");
Directory.CreateDirectory(appDataPath);
// Initialize must run before any settings, device or media query below, all of which open
// connections through this Database instance.
var db = new Database(Path.Combine(appDataPath, "mediaserver.db"));
db.Initialize();

// The pairing code is read from settings or generated once and persisted; the same value is then
// served by /pairing and checked by /pairing/complete for the life of the process.
var pairingCode = EnsureSettings(db);
// Must run before the Pro unlock route can compare keys; see EnsureProSecretConfigured.
EnsureProSecretConfigured(db);
// Both tool checks run once at startup. The results gate transcoding, thumbnails and real probing
// until the process restarts, so installing ffmpeg later needs a restart to take effect.
ffmpegAvailable = CheckFfmpegAvailable();
ffprobeAvailable = CheckFfprobeAvailable();

// Self-signed cert for the HTTPS listener on port 8443. The cert must exist
// before Kestrel is configured, so we create/load it here.
certPath = Path.Combine(appDataPath, "server.pfx");
// Regenerate the cert when it is close to expiry or doesn't cover the current local IPs.
if (CertNeedsRegeneration(certPath, "homestream-local"))
{
    // Deleting the old file sends the next statement down the GenerateAndStoreCert branch.
    if (File.Exists(certPath))
        File.Delete(certPath);
}
// An existing, still acceptable PFX is reused; otherwise a new one is generated, written to
// certPath and returned already loaded.
X509Certificate2 tlsCert = File.Exists(certPath)
    ? new X509Certificate2(certPath, "homestream-local", CertKeyFlags())
    : GenerateAndStoreCert(certPath, "homestream-local");

builder.WebHost.ConfigureKestrel(options =>
{
    // Keep connections alive between long-running playlist polls.
    options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(10);
    options.Limits.RequestHeadersTimeout = TimeSpan.FromMinutes(2);

    // Disable minimum data rates so long-running streaming connections are not closed.
    options.Limits.MinResponseDataRate = null;
    options.Limits.MinRequestBodyDataRate = null;

    // HTTP (plaintext) on 5076.
    options.ListenAnyIP(5076);

    // HTTPS on 8443 with the self-signed cert.
    options.ListenAnyIP(8443, listenOptions =>
    {
        // The same certificate object serves every TLS handshake for the life of the process; a
        // replacement only takes effect after a restart, because the regeneration check above runs
        // once.
        listenOptions.UseHttps(tlsCert);
    });
});

// Fallback HLS root, used when an item's library is no longer known. Items of known libraries
// write to a .hls folder inside the library path instead (see GetLibraryHlsRootPath).
hlsRootPath = Path.Combine(appDataPath, "hls");
Directory.CreateDirectory(hlsRootPath);

// Generated thumbnails are stored centrally as {itemId}.jpg rather than next to the media, so
// deleting an item or a library has to remove them from here.
thumbnailsRootPath = Path.Combine(appDataPath, "thumbnails");
Directory.CreateDirectory(thumbnailsRootPath);

// Restores the id counter to the highest persisted id so ids keep increasing across restarts; with
// no rows the counter stays 0 and the first new library gets id 1.
foreach (var library in db.LoadLibraries())
{
    libraries[library.Id] = library;
    if (library.Id > nextLibraryId)
    {
        nextLibraryId = library.Id;
    }
}

// Same for items, writing through the array slot that the static scan functions share.
foreach (var item in db.LoadMediaItems())
{
    mediaItems[item.Id] = item;
    if (item.Id > nextItemId[0])
    {
        nextItemId[0] = item.Id;
    }
}

foreach (var probe in db.LoadProbes())
{
    mediaProbes[probe.ItemId] = probe;
}

// Loaded before the loop below, which repairs statuses left behind by the previous run.
foreach (var status in db.LoadTranscodeStatuses())
{
    transcodeStatuses[status.ItemId] = status;
}

// ToList takes a snapshot because entries are removed and replaced while iterating. Statuses whose
// item no longer exists are dropped from memory and from the database.
foreach (var kvp in transcodeStatuses.ToList())
{
    if (!mediaItems.ContainsKey(kvp.Key))
    {
        transcodeStatuses.TryRemove(kvp.Key, out _);
        db.DeleteTranscodeStatus(kvp.Key);
        continue;
    }

    // A transcode that was running when the server stopped leaves a partial HLS folder. It is
    // deleted, with errors ignored, and the item is put back to queued so the block below can
    // start it again.
    if (kvp.Value.Status == "transcoding")
    {
        var mediaItem = mediaItems.TryGetValue(kvp.Value.ItemId, out var foundItem) ? foundItem : null;
        var hlsRoot = mediaItem != null ? GetLibraryHlsRootPath(mediaItem.LibraryId) : hlsRootPath!;

        var stalePath = GetItemHlsPath(hlsRoot, kvp.Value.ItemId);
        if (Directory.Exists(stalePath))
        {
            try
            {
                Directory.Delete(stalePath, recursive: true);
            }
            catch { }
        }

        var requeuedStatus = new TranscodeStatusInfo(kvp.Value.ItemId, "queued", 0, "Queued (server restart)", "Waiting", DateTime.UtcNow);
        transcodeStatuses[kvp.Value.ItemId] = requeuedStatus;
        db.SaveTranscodeStatus(requeuedStatus);
    }

    // The status is re-read from the dictionary because the block above may just have replaced it
    // with queued. Queued items restart only when ffmpeg exists and a probe is on record, since
    // the transcode arguments come from the probe; the rest stay queued until a request starts
    // them.
    if (ffmpegAvailable && transcodeStatuses[kvp.Key].Status == "queued" && mediaProbes.TryGetValue(kvp.Key, out var queuedProbe))
    {
        StartTranscodeIfNeeded(mediaItems[kvp.Key], queuedProbe, GetLibraryHlsRootPath(mediaItems[kvp.Key].LibraryId), mediaItems, transcodeStatuses, transcodeLocks, activeTranscodeProcesses, globalTranscodeGate, db);
    }
}

var app = builder.Build();

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

// Serves HLS playlists and segments with explicit content-type and cache headers, to a paired Pro
// device only. The playlists carry its credentials on to the playlists and segments they name.
app.MapGet("/hls/{itemId:int}/{**filePath}", (int itemId, string filePath, string? deviceId, string? authToken, HttpContext ctx) =>
{
    if (!mediaItems.TryGetValue(itemId, out var item))
    {
        return Results.NotFound();
    }

    // Every playback route runs this same check: missing or failed credentials give 401 with
    // requiresPairing, and a paired device without Pro gives 403 with requiresPro.
    var access = AuthorizePlaybackAccess(db, deviceId, authToken);
    if (!access.Allowed)
    {
        return Results.Json(new
        {
            error = access.Error,
            requiresPairing = access.RequiresPairing,
            requiresPro = access.RequiresPro
        }, statusCode: access.StatusCode);
    }

    var itemLibHlsRoot = GetLibraryHlsRootPath(item.LibraryId);
    // Both paths are normalized with GetFullPath so '..' segments are resolved before the prefix
    // test. A filePath such as '../7/master.m3u8' resolves into item 7's folder, fails StartsWith
    // against this item's folder and gets a 403.
    var requested = Path.GetFullPath(Path.Combine(itemLibHlsRoot, itemId.ToString(), filePath));
    var allowedRoot = Path.GetFullPath(Path.Combine(itemLibHlsRoot, itemId.ToString()));
    if (!requested.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
    {
        return Results.Forbid();
    }

    if (!File.Exists(requested))
    {
        return Results.NotFound();
    }

    string contentType;
    // Playlists get no-store because ffmpeg keeps appending to them while a transcode runs and
    // each response also carries the caller's credentials; segments are only marked no-cache.
    if (requested.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
    {
        contentType = "application/vnd.apple.mpegurl";
        ctx.Response.Headers.CacheControl = "no-cache, no-store";
    }
    else if (requested.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
    {
        contentType = "video/mp2t";
        ctx.Response.Headers.CacheControl = "no-cache";
    }
    else
    {
        contentType = "application/octet-stream";
    }

    ctx.Response.Headers.Connection = "keep-alive";

    // Playlists are rewritten rather than sent from disk so that every URL in them carries this
    // device's credentials. The player then requests each child playlist and segment with deviceId
    // and authToken attached, and each of those requests passes the authorization check above.
    if (contentType == "application/vnd.apple.mpegurl")
    {
        // The non-null assertions hold because AuthorizePlaybackAccess only allows requests whose
        // deviceId and authToken are both non-blank.
        string WithAuth(string uri) => AttachAuthTokenToUrl(uri, deviceId!.Trim(), authToken!.Trim());
        // Tag lines keep their text except for URI="..." attributes, which get credentials
        // appended; other non-empty lines are URIs and are rewritten whole; blank lines pass
        // through. For example 'segment_003.ts' becomes
        // 'segment_003.ts?deviceId=tv1&authToken=AB12', and a URI that already holds '?' gets '&'
        // instead.
        var lines = File.ReadAllLines(requested).Select(line => line.StartsWith('#')
            ? System.Text.RegularExpressions.Regex.Replace(line, "URI=\"([^\"]+)\"", m => $"URI=\"{WithAuth(m.Groups[1].Value)}\"")
            : line.Length == 0 ? line : WithAuth(line));
        // Lines are rejoined with '\n' plus a trailing newline, whatever line endings the file on
        // disk used.
        return Results.Text(string.Join('\n', lines) + "\n", contentType);
    }

    // Segments and other files are served with range support so players can request byte ranges.
    return Results.File(requested, contentType, enableRangeProcessing: true);
});

// Status summary that answers without credentials. HasProAccess is only true when the optional
// device credentials authenticate and that device is Pro-authorized; wrong credentials simply
// yield false instead of an error.
app.MapGet("/", (string? deviceId, string? authToken) =>
{
    var hasAccess = false;
    if (!string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(authToken))
    {
        var normalizedDeviceId = deviceId.Trim();
        var presentedToken = authToken.Trim();
        if (TryAuthenticateDevice(db, normalizedDeviceId, presentedToken))
        {
            var device = GetDeviceRecord(db, normalizedDeviceId);
            hasAccess = device?.IsProAuthorized ?? false;
        }
    }

    // HardwareEncoder runs ffmpeg -encoders on every call to this route, and ActiveTranscodeCount
    // counts queued as well as transcoding items.
    return Results.Ok(new
    {
        Name = "MediaServer API",
        Status = "running",
        Version = "1.0.0",
        LibraryCount = libraries.Count,
        MediaItemCount = mediaItems.Count,
        ProbedItemCount = mediaProbes.Count,
        ActiveTranscodeCount = transcodeStatuses.Values.Count(x => x.Status == "queued" || x.Status == "transcoding"),
        HlsRootPath = hlsRootPath,
        ThumbnailsRootPath = thumbnailsRootPath,
        HardwareEncoder = GetBestHardwareEncoderName(),
        FfmpegAvailable = ffmpegAvailable,
        FfprobeAvailable = ffprobeAvailable,
        HasProAccess = hasAccess,
        MaxConcurrentTranscodes = maxConcurrentTranscodes,
        HttpPort = 5076,
        HttpsPort = 8443
    });
}).WithName("GetRoot").WithOpenApi();

// Liveness check that touches neither the database nor any external tool.
app.MapGet("/health", () =>
    Results.Ok(new { Status = "ok", UtcTimeUtc = DateTime.UtcNow })
).WithName("GetHealth").WithOpenApi();

// Looks first for a bundled ffmpeg located by GetToolPath and, failing that, runs 'ffmpeg
// -version' through the PATH. When GetToolPath falls back to the bare name, File.Exists looks for
// a file called ffmpeg in the working directory.
static bool CheckFfmpegAvailable()
{
    try
    {
        var ffmpegPath = GetToolPath("ffmpeg");
        System.Console.WriteLine($"Checking FFmpeg at: {ffmpegPath}");
        if (File.Exists(ffmpegPath))
        {
            System.Console.WriteLine($"FFmpeg found at {ffmpegPath}");
            return true;
        }
        System.Console.WriteLine($"FFmpeg not found at {ffmpegPath}, trying PATH");
        var psi = new ProcessStartInfo
        {
            FileName = "ffmpeg",
            Arguments = "-version",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi);
        if (process == null)
            return false;
        // If ffmpeg has not exited within five seconds, reading ExitCode throws
        // InvalidOperationException, which the catch turns into false.
        process.WaitForExit(5000);
        var result = process.ExitCode == 0;
        System.Console.WriteLine($"FFmpeg in PATH: {result}");
        return result;
    }
    catch (Exception ex)
    {
        System.Console.WriteLine($"Error checking FFmpeg: {ex.Message}");
        return false;
    }
}

// Same search as CheckFfmpegAvailable but for ffprobe and without logging; every failure,
// including a timeout that makes ExitCode throw, ends in false.
static bool CheckFfprobeAvailable()
{
    try
    {
        var ffprobePath = GetToolPath("ffprobe");
        if (File.Exists(ffprobePath))
            return true;
        var psi = new ProcessStartInfo
        {
            FileName = "ffprobe",
            Arguments = "-version",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi);
        if (process == null)
            return false;
        process.WaitForExit(5000);
        return process.ExitCode == 0;
    }
    catch
    {
    }

    return false;
}

// Troubleshooting report for TLS and network reachability: certificate details read fresh from
// certPath, every IPv4 address on interfaces that are up, and the public IP.
// GetAllLocalIpv4Addresses and the publicIpv4 field each call GetPublicIpAddress, so a slow echo
// service can delay the response by two five-second timeouts.
app.MapGet("/diagnostics", () =>
{
    var certificate = new Dictionary<string, object>();
    try
    {
        // Loading the file again, instead of reading tlsCert, shows what is on disk now, which can
        // differ from the certificate Kestrel loaded at startup if the file was replaced since.
        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
            certPath!, "homestream-local", CertKeyFlags());

        certificate["subject"] = cert.Subject;
        certificate["issuer"] = cert.Issuer;
        certificate["notBefore"] = cert.NotBefore.ToString("O");
        certificate["notAfter"] = cert.NotAfter.ToString("O");
        certificate["thumbprint"] = cert.Thumbprint;
        certificate["serialNumber"] = cert.SerialNumber;
        certificate["hasPrivateKey"] = cert.HasPrivateKey;
        certificate["signatureAlgorithm"] = cert.SignatureAlgorithm.FriendlyName ?? "unknown";

        // The typed extension is tried first, with a lookup of the extension by OID when the typed
        // one is not found.
        var san = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault()
               ?? cert.Extensions["2.5.29.17"];
        if (san != null)
        {
            certificate["sanRaw"] = san.Format(false);
            certificate["sanMultiLine"] = san.Format(true);
        }
        else
        {
            certificate["sanRaw"] = "MISSING — no SAN extension found";
        }

        // Disposed explicitly because this instance is not in a using block.
        cert.Dispose();
    }
    catch (Exception ex)
    {
        certificate["error"] = $"Failed to load cert: {ex.GetType().Name}: {ex.Message}";
    }

    var localIps = GetAllLocalIpv4Addresses();

    // Per-interface view of the same IPv4 addresses, dropping interfaces that have none, so the
    // report shows which adapter owns each address.
    var ifaces = System.Net.NetworkInformation.NetworkInterface
        .GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
        .Select(n => new
        {
            name = n.Name,
            type = n.NetworkInterfaceType.ToString(),
            addresses = n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .ToList()
        })
        .Where(n => n.addresses.Count > 0)
        .ToList();

    return Results.Ok(new
    {
        server = new
        {
            httpPort = 5076,
            httpsPort = 8443,
            httpUrl = $"http://0.0.0.0:{5076}",
            httpsUrl = $"https://0.0.0.0:{8443}",
            osVersion = Environment.OSVersion.ToString(),
            runtimeIdentifier = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier,
            machineName = Environment.MachineName,
            certPath,
            certExists = File.Exists(certPath!)
        },
        certificate,
        network = new
        {
            localIpv4Addresses = localIps,
            networkInterfacesWithIpv4 = ifaces,
            publicIpv4 = GetPublicIpAddress() ?? "could not determine"
        },
        troubleshooting = new
        {
            expectedClientUrl = $"https://<LAN_IP>:{8443}",
            yourPublicUrl = $"https://<PUBLIC_IP>:{8443}",
            httpFallback = $"http://<LAN_IP>:{5076}",
            cannotReachHint = "If HTTPS fails, try the httpFallback URL to confirm basic connectivity. Then check the certificate SANs above — the IP the Apple TV connects to MUST appear in the SAN list."
        }
    });
}).WithName("GetDiagnostics").WithOpenApi();

// Reports the current in-memory limit. Nothing writes it to the database, so a restart goes back
// to 2.
app.MapGet("/settings", () =>
{
    return Results.Ok(new
    {
        maxConcurrentTranscodes
    });
}).WithName("GetSettings").WithOpenApi();

// The range is held to 1-5 because globalTranscodeGate was created with a maximum count of 5;
// releasing permits beyond that would throw SemaphoreFullException.
app.MapPut("/settings/max-transcodes", (int value) =>
{
    if (value < 1 || value > 5)
    {
        return Results.BadRequest(new
        {
            Error = "Max concurrent transcodes must be between 1 and 5."
        });
    }

    var oldValue = maxConcurrentTranscodes;
    maxConcurrentTranscodes = value;

    // Raising the limit releases the difference at once: going from 2 to 4 releases two permits,
    // so up to two more queued transcodes can start immediately.
    if (value > oldValue)
    {
        globalTranscodeGate.Release(value - oldValue);
    }
    else if (value < oldValue)
    {
        // Lowering cannot take permits away from running transcodes, so a background task acquires
        // the difference as transcodes finish and release. Going from 4 to 1 it takes three
        // permits, and until it holds them all more than one transcode can still be running.
        var delta = oldValue - value;
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < delta; i++)
            {
                await globalTranscodeGate.WaitAsync();
            }
        });
    }

    return Results.Ok(new
    {
        MaxConcurrentTranscodes = maxConcurrentTranscodes,
        Warning = value > 3 ? "Setting above 3 may affect server performance." : null
    });
}).WithName("SetMaxConcurrentTranscodes").WithOpenApi();

app.MapGet("/pairing", (HttpContext ctx) =>
{
    // The code is read on the server itself and typed into the TV, so other machines don't get it.
    if (ctx.Connection.RemoteIpAddress is not { } remoteAddress || !IPAddress.IsLoopback(remoteAddress))
    {
        return Results.Json(new { Error = "The pairing code is shown only on the server." }, statusCode: StatusCodes.Status403Forbidden);
    }

    return Results.Ok(new
    {
        pairingCode,
        message = "Enter this code in the Apple TV app to pair.",
        lastRotatedAtUtc = DateTime.UtcNow
    });
}).WithName("GetPairing").WithOpenApi();

// Pairing trades the shared code for a per-device token. The code is compared after trimming; on
// success a fresh 64-character hex token is generated and only its hash is stored, so this
// response is the one place the raw token appears.
app.MapPost("/pairing/complete", (PairingCompleteRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.DeviceId))
    {
        return Results.BadRequest(new { Error = "Device ID is required." });
    }

    if (string.IsNullOrWhiteSpace(request.PairingCode))
    {
        return Results.BadRequest(new { Error = "Pairing code is required." });
    }

    if (!FixedTimeEquals(request.PairingCode.Trim(), pairingCode))
    {
        return Results.BadRequest(new { Error = "Invalid pairing code." });
    }

    var pairedAtUtc = DateTime.UtcNow;
    var authToken = GenerateDeviceAuthToken();
    var normalizedDeviceId = request.DeviceId.Trim();

    // Passing isProAuthorized false with updatePairedAt true means pairing again resets
    // paired_at_utc and clears Pro for an existing device. The new token also replaces the old
    // hash, so an earlier token stops authenticating.
    UpsertDevice(
        db,
        normalizedDeviceId,
        request.DeviceName?.Trim(),
        pairedAtUtc,
        false,
        null,
        true);
    StoreDeviceAuthToken(db, normalizedDeviceId, authToken);

    return Results.Ok(new
    {
        paired = true,
        deviceId = normalizedDeviceId,
        deviceName = request.DeviceName?.Trim(),
        authToken,
        pairedAtUtc
    });
}).WithName("CompletePairing").WithOpenApi();

// Most recently active devices come first; a device that has never sent a heartbeat sorts by its
// pairing time.
app.MapGet("/devices", () =>
{
    var devices = GetDevices(db)
        .OrderByDescending(x => x.LastSeenAtUtc ?? x.PairedAtUtc)
        .ToArray();

    return Results.Ok(devices);
}).WithName("GetDevices").WithOpenApi();

// Updates last_seen_at_utc and, when sent, the device name. isProAuthorized null leaves both Pro
// columns untouched and updatePairedAt false keeps the pairing time.
app.MapPost("/devices/heartbeat", (DeviceHeartbeatRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.DeviceId) || string.IsNullOrWhiteSpace(request.AuthToken))
    {
        return Results.BadRequest(new { Error = "Device ID and auth token are required." });
    }

    var normalizedDeviceId = request.DeviceId.Trim();
    var presentedToken = request.AuthToken.Trim();

    if (!TryAuthenticateDevice(db, normalizedDeviceId, presentedToken))
    {
        return Results.Unauthorized();
    }

    var utcNow = DateTime.UtcNow;
    UpsertDevice(db, normalizedDeviceId, request.DeviceName?.Trim(), utcNow, isProAuthorized: null, proAuthorizedAtUtc: null, updatePairedAt: false);

    return Results.Ok(new
    {
        ok = true,
        deviceId = normalizedDeviceId,
        lastSeenAtUtc = utcNow
    });
}).WithName("DeviceHeartbeat").WithOpenApi();

// Pro unlock needs authenticated credentials and an existing device row, then a key check, before
// setting is_pro_authorized and stamping the unlock time.
app.MapPost("/devices/pro-unlock", (ProUnlockRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.DeviceId) ||
        string.IsNullOrWhiteSpace(request.AuthToken) ||
        string.IsNullOrWhiteSpace(request.ProKey))
    {
        return Results.BadRequest(new { Error = "Device ID, auth token and Pro key are required." });
    }

    var normalizedDeviceId = request.DeviceId.Trim();
    var presentedToken = request.AuthToken.Trim();

    if (!TryAuthenticateDevice(db, normalizedDeviceId, presentedToken))
    {
        return Results.Unauthorized();
    }

    var device = GetDeviceRecord(db, normalizedDeviceId);
    if (device is null)
    {
        return Results.NotFound(new { Error = "Device not found." });
    }

    var configuredProKey = request.ProKey.Trim();
    if (!string.Equals(configuredProKey, "APP_STORE_PURCHASED", StringComparison.Ordinal))
    {
        // The stored key is compared with FixedTimeEquals; a blank stored key is reported as a
        // server problem rather than as a mismatch.
        var serverProKey = GetSetting(db, "pro_unlock_key");
        if (string.IsNullOrWhiteSpace(serverProKey))
        {
            return Results.Problem("Server Pro key is not configured.");
        }
        if (!FixedTimeEquals(serverProKey, configuredProKey))
        {
            return Results.BadRequest(new { Error = "Invalid Pro key." });
        }
    }

    var unlockedAtUtc = DateTime.UtcNow;
    UpsertDevice(
        db,
        normalizedDeviceId,
        request.DeviceName?.Trim(),
        unlockedAtUtc,
        isProAuthorized: true,
        proAuthorizedAtUtc: unlockedAtUtc,
        updatePairedAt: false);

    return Results.Ok(new
    {
        ok = true,
        deviceId = normalizedDeviceId,
        isProAuthorized = true,
        proAuthorizedAtUtc = unlockedAtUtc
    });
}).WithName("UnlockPro").WithOpenApi();

// Device-reported unlock: the body must carry unlocked true, and after authentication the stored
// device name is passed back in, so COALESCE leaves the name as it is.
app.MapPost("/pro/unlock", (ProNotifyRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.DeviceId) || string.IsNullOrWhiteSpace(request.AuthToken))
    {
        return Results.BadRequest(new { Error = "Device ID and auth token are required." });
    }
    if (!(request.Unlocked ?? false))
    {
        return Results.BadRequest(new { Error = "unlocked must be true." });
    }

    var normalizedDeviceId = request.DeviceId.Trim();
    var presentedToken = request.AuthToken.Trim();
    if (!TryAuthenticateDevice(db, normalizedDeviceId, presentedToken))
    {
        return Results.Unauthorized();
    }

    var device = GetDeviceRecord(db, normalizedDeviceId);
    if (device is null)
    {
        return Results.NotFound(new { Error = "Device not found." });
    }

    var now = DateTime.UtcNow;
    UpsertDevice(
        db,
        normalizedDeviceId,
        device.DeviceName,
        now,
        true,
        now,
        false);

    return Results.Ok(new { ok = true, deviceId = normalizedDeviceId, isProAuthorized = true, proAuthorizedAtUtc = now });
}).WithName("NotifyProUnlock").WithOpenApi();

// Counterpart of /pro/unlock: isProAuthorized false with a null timestamp clears both Pro columns,
// while the pairing time is kept.
app.MapPost("/pro/lock", (ProNotifyRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.DeviceId) || string.IsNullOrWhiteSpace(request.AuthToken))
    {
        return Results.BadRequest(new { Error = "Device ID and auth token are required." });
    }

    var normalizedDeviceId = request.DeviceId.Trim();
    var presentedToken = request.AuthToken.Trim();
    if (!TryAuthenticateDevice(db, normalizedDeviceId, presentedToken))
    {
        return Results.Unauthorized();
    }

    var device = GetDeviceRecord(db, normalizedDeviceId);
    if (device is null)
    {
        return Results.NotFound(new { Error = "Device not found." });
    }

    var now = DateTime.UtcNow;
    UpsertDevice(
        db,
        normalizedDeviceId,
        device.DeviceName,
        now,
        false,
        null,
        false);

    return Results.Ok(new { ok = true, deviceId = normalizedDeviceId, isProAuthorized = false, proAuthorizedAtUtc = (DateTime?)null });
}).WithName("NotifyProLock").WithOpenApi();

// authToken is a non-nullable query parameter, so ASP.NET Core rejects a request without it before
// this body runs; a blank value still gets 401 here.
app.MapGet("/devices/{deviceId}/license", (string deviceId, string authToken) =>
{
    var normalizedDeviceId = deviceId.Trim();
    if (string.IsNullOrWhiteSpace(authToken) || !TryAuthenticateDevice(db, normalizedDeviceId, authToken.Trim()))
    {
        return Results.Unauthorized();
    }

    var device = GetDeviceRecord(db, normalizedDeviceId);
    if (device is null)
    {
        return Results.NotFound(new { Error = "Device not found." });
    }

    return Results.Ok(new
    {
        deviceId = device.DeviceId,
        deviceName = device.DeviceName,
        isProAuthorized = device.IsProAuthorized,
        proAuthorizedAtUtc = device.ProAuthorizedAtUtc
    });
}).WithName("GetDeviceLicense").WithOpenApi();

// Sorted by id, which is also creation order because ids only increase.
app.MapGet("/libraries", () =>
{
    var result = libraries.Values
        .OrderBy(x => x.Id)
        .Select(x => new
        {
            x.Id,
            x.Name,
            x.Path,
            x.CreatedAtUtc
        })
        .ToArray();

    return Results.Ok(result);
}).WithName("GetLibraries").WithOpenApi();

// Creation validates that the trimmed path exists, assigns the next id, persists the library and
// scans it synchronously before answering, so the 201 arrives after every supported file has been
// registered.
app.MapPost("/libraries", (CreateLibraryRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Name))
    {
        return Results.BadRequest(new { Error = "Library name is required." });
    }

    if (string.IsNullOrWhiteSpace(request.Path))
    {
        return Results.BadRequest(new { Error = "Library path is required." });
    }

    var trimmedName = request.Name.Trim();
    var trimmedPath = request.Path.Trim();

    if (!Directory.Exists(trimmedPath))
    {
        return Results.BadRequest(new
        {
            Error = "Library path does not exist.",
            Path = trimmedPath
        });
    }

    var id = Interlocked.Increment(ref nextLibraryId);
    var library = new MediaLibrary(
        Id: id,
        Name: trimmedName,
        Path: trimmedPath,
        CreatedAtUtc: DateTime.UtcNow);

    libraries[id] = library;

    db.SaveLibrary(library);

    // The library's .hls folder is passed directly; GetLibraryHlsRootPath would give the same path
    // now that the library is in the dictionary.
    ScanLibrary(
        library: library,
        mediaItems: mediaItems,
        mediaProbes: mediaProbes,
        transcodeStatuses: transcodeStatuses,
        hlsRootPath: Path.Combine(library.Path, ".hls"),
        thumbnailsRootPath: thumbnailsRootPath!,
        nextItemIdBox: nextItemId,
        db: db);

    return Results.Created($"/libraries/{library.Id}", new
    {
        library.Id,
        library.Name,
        library.Path,
        library.CreatedAtUtc
    });
}).WithName("CreateLibrary").WithOpenApi();

// A rescan adds new files and removes items whose files disappeared. NewItemsAdded is clamped at
// zero because removals change the count too: 10 items before, 3 removed and 1 added gives 8 after
// and reports 0 new.
app.MapPost("/libraries/{id:int}/scan", (int id) =>
{
    if (!libraries.TryGetValue(id, out var library))
    {
        return Results.NotFound(new { Error = "Library not found." });
    }

    if (!Directory.Exists(library.Path))
    {
        return Results.BadRequest(new
        {
            Error = "Library path does not exist.",
            Path = library.Path
        });
    }

    var beforeCount = mediaItems.Values.Count(x => x.LibraryId == id);

    ScanLibrary(
        library: library,
        mediaItems: mediaItems,
        mediaProbes: mediaProbes,
        transcodeStatuses: transcodeStatuses,
        hlsRootPath: Path.Combine(library.Path, ".hls"),
        thumbnailsRootPath: thumbnailsRootPath!,
        nextItemIdBox: nextItemId,
        db: db);

    var afterCount = mediaItems.Values.Count(x => x.LibraryId == id);

    return Results.Ok(new
    {
        LibraryId = library.Id,
        LibraryName = library.Name,
        LibraryPath = library.Path,
        ItemsBefore = beforeCount,
        ItemsAfter = afterCount,
        NewItemsAdded = Math.Max(0, afterCount - beforeCount),
        Message = "Scan complete. Use 'Probe All' and 'Transcode Needed' to process items."
    });
}).WithName("ScanLibrary").WithOpenApi();

// Removal order: the dictionary entry, then the database row, then each item's in-memory data,
// transcode status row, HLS folder and thumbnail. HLS and thumbnail deletions log and continue on
// error; any other exception becomes a 400 carrying its message.
app.MapDelete("/libraries/{id:int}", (int id) =>
{
    if (!libraries.TryGetValue(id, out var library))
    {
        return Results.NotFound(new { Error = "Library not found." });
    }

    try
    {
        libraries.TryRemove(id, out _);

        // Give SQLite a moment to release its connections
        System.Threading.Thread.Sleep(500);

        db.DeleteLibrary(id);

        var itemIds = mediaItems.Values
            .Where(x => x.LibraryId == id)
            .Select(x => x.Id)
            .ToList();

        foreach (var itemId in itemIds)
        {
            mediaItems.TryRemove(itemId, out _);
            mediaProbes.TryRemove(itemId, out _);
            transcodeStatuses.TryRemove(itemId, out _);
            db.DeleteTranscodeStatus(itemId);

            // The library is no longer in the dictionary, so GetLibraryHlsRootPath would return
            // the app-data fallback; the library's own .hls folder is built directly instead.
            var itemHlsPath = GetItemHlsPath(Path.Combine(library.Path, ".hls"), itemId);
            if (Directory.Exists(itemHlsPath))
            {
                try
                {
                    Directory.Delete(itemHlsPath, recursive: true);
                }
                catch (Exception hlsEx)
                {
                    System.Console.WriteLine($"Warning: Could not delete HLS path {itemHlsPath}: {hlsEx.Message}");
                }
            }

            var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, itemId);
            if (File.Exists(thumbnailPath))
            {
                try
                {
                    File.Delete(thumbnailPath);
                }
                catch (Exception thumbEx)
                {
                    System.Console.WriteLine($"Warning: Could not delete thumbnail {thumbnailPath}: {thumbEx.Message}");
                }
            }
        }

        return Results.Ok(new
        {
            Id = id,
            Name = library.Name,
            Deleted = true
        });
    }
    catch (Exception ex)
    {
        System.Console.WriteLine($"Error deleting library {id}: {ex}");
        return Results.BadRequest(new { Error = "Failed to delete library: " + ex.Message });
    }
}).WithName("DeleteLibrary").WithOpenApi();

// Items are sorted by file name. Each one's HLS state and playback mode read playlist files from
// disk, so the cost of this route grows with the number of items.
app.MapGet("/libraries/{id:int}/items", (int id) =>
{
    if (!libraries.TryGetValue(id, out var library))
    {
        return Results.NotFound(new { Error = "Library not found." });
    }

    var items = mediaItems.Values
        .Where(x => x.LibraryId == id)
        .OrderBy(x => x.FileName)
        .Select(x =>
        {
            mediaProbes.TryGetValue(x.Id, out var probe);
            transcodeStatuses.TryGetValue(x.Id, out var transcodeStatus);
            var hlsState = GetHlsState(GetLibraryHlsRootPath(x.LibraryId), x.Id);
            var playbackMode = probe == null ? "unknown" : GetPlaybackMode(x, probe, GetLibraryHlsRootPath(x.LibraryId));
            // A sidecar image next to the media file counts as a poster even when no generated
            // thumbnail exists.
            var customThumbnailPath = GetCustomPosterPath(x.FilePath);
            var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, x.Id);
            var hasCustomPoster = !string.IsNullOrWhiteSpace(customThumbnailPath) && File.Exists(customThumbnailPath);
            var hasPoster = hasCustomPoster || File.Exists(thumbnailPath);
            return new
            {
                x.Id,
                x.LibraryId,
                x.FileName,
                x.FilePath,
                x.Extension,
                x.ScannedAtUtc,
                Probe = probe,
                HlsState = hlsState,
                PlaybackMode = playbackMode,
                TranscodeStatus = transcodeStatus,
                HasPoster = hasPoster,
                PosterUrl = $"/items/{x.Id}/thumbnail"
            };
        })
        .ToArray();

    return Results.Ok(new
    {
        Library = new { library.Id, library.Name, library.Path },
        Count = items.Length,
        Items = items
    });
}).WithName("GetLibraryItems").WithOpenApi();

// Probes every item of the library in id order, synchronously, then generates missing thumbnails.
// Without ffprobe each probe falls back to extension guesses and still counts as probed.
app.MapPost("/libraries/{id:int}/probe-all", (int id) =>
{
    if (!libraries.TryGetValue(id, out var library))
    {
        return Results.NotFound(new { Error = "Library not found." });
    }

    var items = mediaItems.Values
        .Where(x => x.LibraryId == id)
        .OrderBy(x => x.Id)
        .ToList();

    var probed = 0;
    var failed = 0;
    var failedItems = new List<object>();

    foreach (var item in items)
    {
        var probeResult = ProbeMediaItem(item, mediaProbes, db, ffprobeAvailable);
        if (probeResult.Success)
        {
            probed++;
        }
        else
        {
            failed++;
            failedItems.Add(new
            {
                ItemId = item.Id,
                FileName = item.FileName,
                Error = probeResult.Error
            });
        }
    }

    // Generate thumbnails for items without a custom poster
    foreach (var item in items)
    {
        // Thumbnails are generated only when the media file exists, no sidecar poster is present
        // and no thumbnail has been made yet, so running this route again does not redo finished
        // thumbnails.
        if (System.IO.File.Exists(item.FilePath))
        {
            var customPose = GetCustomPosterPath(item.FilePath);
            if (string.IsNullOrWhiteSpace(customPose) || !System.IO.File.Exists(customPose))
            {
                var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, item.Id);
                if (!System.IO.File.Exists(thumbnailPath))
                {
                    if (ffmpegAvailable)
                    {
                        GenerateThumbnail(item.FilePath, thumbnailPath);
                    }
                }
            }
        }
    }

    return Results.Ok(new
    {
        LibraryId = id,
        TotalItems = items.Count,
        Probed = probed,
        Failed = failed,
        FailedItems = failedItems
    });
}).WithName("ProbeAll").WithOpenApi();

// Queues a transcode for each item of the library whose HLS output is not ready, probing first
// where no probe is stored. Items whose probe fails are counted as failed and skipped.
app.MapPost("/libraries/{id:int}/transcode-unsupported", (int id) =>
{
    if (!ffmpegAvailable)
    {
        return Results.BadRequest(new
        {
            Error = "Transcoding requires FFmpeg to be installed."
        });
    }

    if (!libraries.TryGetValue(id, out var library))
    {
        return Results.NotFound(new { Error = "Library not found." });
    }

    var items = mediaItems.Values
        .Where(x => x.LibraryId == id)
        .OrderBy(x => x.Id)
        .ToList();

    var queued = 0;
    var skipped = 0;
    var failed = 0;
    var details = new List<object>();

    foreach (var item in items)
    {
        if (!mediaProbes.TryGetValue(item.Id, out var probe))
        {
            var probeResult = ProbeMediaItem(item, mediaProbes, db, ffprobeAvailable);
            if (!probeResult.Success)
            {
                failed++;
                details.Add(new
                {
                    ItemId = item.Id,
                    FileName = item.FileName,
                    Result = "probe_failed",
                    Error = probeResult.Error
                });
                continue;
            }

            probe = probeResult.Probe!;
        }

        var playback = GetPlaybackDecision(item, probe, Path.Combine(library.Path, ".hls"));

        // False when HLS output is already finished or the status is ready or transcoding, which
        // the details report as already_running_or_ready.
        var started = StartTranscodeIfNeeded(
            item: item,
            probe: probe,
            hlsRootPath: Path.Combine(library.Path, ".hls"),
            mediaItems: mediaItems,
            transcodeStatuses: transcodeStatuses,
            transcodeLocks: transcodeLocks,
            activeTranscodeProcesses: activeTranscodeProcesses,
            globalTranscodeGate: globalTranscodeGate,
            db: db);

        if (started)
        {
            queued++;
            details.Add(new
            {
                ItemId = item.Id,
                FileName = item.FileName,
                Result = "queued"
            });
        }
        else
        {
            details.Add(new
            {
                ItemId = item.Id,
                FileName = item.FileName,
                Result = "already_running_or_ready"
            });
        }
    }

    return Results.Ok(new
    {
        LibraryId = id,
        TotalItems = items.Count,
        Queued = queued,
        Failed = failed,
        Skipped = skipped,
        Details = details
    });
}).WithName("QueueUnsupported").WithOpenApi();

// Same projection as the library items route, over all libraries and sorted by id.
app.MapGet("/items", () =>
{
    var items = mediaItems.Values
        .OrderBy(x => x.Id)
        .Select(x =>
        {
            mediaProbes.TryGetValue(x.Id, out var probe);
            transcodeStatuses.TryGetValue(x.Id, out var transcodeStatus);
            var hlsState = GetHlsState(GetLibraryHlsRootPath(x.LibraryId), x.Id);
            var playbackMode = probe == null ? "unknown" : GetPlaybackMode(x, probe, GetLibraryHlsRootPath(x.LibraryId));
            var customThumbnailPath = GetCustomPosterPath(x.FilePath);
            var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, x.Id);
            var hasCustomPoster = !string.IsNullOrWhiteSpace(customThumbnailPath) && File.Exists(customThumbnailPath);
            var hasPoster = hasCustomPoster || File.Exists(thumbnailPath);
            return new
            {
                x.Id,
                x.LibraryId,
                x.FileName,
                x.FilePath,
                x.Extension,
                x.ScannedAtUtc,
                Probe = probe,
                HlsState = hlsState,
                PlaybackMode = playbackMode,
                TranscodeStatus = transcodeStatus,
                HasPoster = hasPoster,
                PosterUrl = $"/items/{x.Id}/thumbnail"
            };
        })
        .ToArray();

    return Results.Ok(items);
}).WithName("GetItems").WithOpenApi();

// HlsUrl is only given once the HLS playlist is finished; otherwise clients poll the status or
// start the transcode.
app.MapGet("/items/{id:int}", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    mediaProbes.TryGetValue(id, out var probe);
    transcodeStatuses.TryGetValue(id, out var transcodeStatus);
    var hlsState = GetHlsState(GetLibraryHlsRootPath(item.LibraryId), item.Id);
    var playbackMode = probe == null ? "unknown" : GetPlaybackMode(item, probe, GetLibraryHlsRootPath(item.LibraryId));
    var customThumbnailPath = GetCustomPosterPath(item.FilePath);
    var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, item.Id);
    var hasCustomPoster = !string.IsNullOrWhiteSpace(customThumbnailPath) && File.Exists(customThumbnailPath);
    var hasPoster = hasCustomPoster || File.Exists(thumbnailPath);

    return Results.Ok(new
    {
        item.Id,
        item.LibraryId,
        item.FileName,
        item.FilePath,
        item.Extension,
        item.ScannedAtUtc,
        Probe = probe,
        HlsState = hlsState,
        PlaybackMode = playbackMode,
        HlsUrl = hlsState == "Ready" ? $"/hls/{item.Id}/master.m3u8" : null,
        PosterUrl = $"/items/{item.Id}/thumbnail",
        HasPoster = hasPoster,
        TranscodeStatus = transcodeStatus
    });
}).WithName("GetItemById").WithOpenApi();

// The ffmpeg process and its children are killed first so nothing keeps writing into the HLS
// folder removed below. Kill and file deletion errors are ignored so the item is still dropped
// from memory and the database.
app.MapDelete("/items/{id:int}", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    if (activeTranscodeProcesses.TryRemove(id, out var activeProcess))
    {
        try
        {
            if (!activeProcess.HasExited)
            {
                activeProcess.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }

    mediaItems.TryRemove(id, out _);
    mediaProbes.TryRemove(id, out _);
    transcodeStatuses.TryRemove(id, out _);
    db.DeleteMediaItem(id);
    db.DeleteProbe(id);
    db.DeleteTranscodeStatus(id);

    var itemHls = GetItemHlsPath(GetLibraryHlsRootPath(item.LibraryId), id);
    if (Directory.Exists(itemHls))
    {
        try
        {
            Directory.Delete(itemHls, true);
        }
        catch
        {
        }
    }

    var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, id);
    if (File.Exists(thumbnailPath))
    {
        try
        {
            File.Delete(thumbnailPath);
        }
        catch
        {
        }
    }

    return Results.Ok(new
    {
        Id = id,
        FileName = item.FileName,
        Deleted = true,
        Message = "Item removed from list. Run scan to add it again if the file still exists."
    });
}).WithName("DeleteItem").WithOpenApi();

// Polling route used while a transcode runs. HlsState comes from the playlist files on disk and
// TranscodeStatus from memory, so they can briefly disagree around the end of a run.
app.MapGet("/items/{id:int}/status", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    transcodeStatuses.TryGetValue(id, out var transcodeStatus);
    var hlsState = GetHlsState(GetLibraryHlsRootPath(item.LibraryId), id);

    return Results.Ok(new
    {
        ItemId = id,
        Filename = item.FileName,
        HlsState = hlsState,
        TranscodeStatus = transcodeStatus
    });
}).WithName("GetItemStatus").WithOpenApi();

// A sidecar image with the media file's base name wins over the generated thumbnail. The media
// file itself must still exist, even when such a poster is available.
app.MapGet("/items/{id:int}/thumbnail", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    if (!File.Exists(item.FilePath))
    {
        return Results.NotFound(new { Error = "Media file not found.", Path = item.FilePath });
    }

    var customThumbnailPath = GetCustomPosterPath(item.FilePath);
    if (!string.IsNullOrWhiteSpace(customThumbnailPath) && File.Exists(customThumbnailPath))
    {
        return Results.File(customThumbnailPath, GetImageContentType(customThumbnailPath));
    }

    var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, id);
    if (!File.Exists(thumbnailPath))
    {
        return Results.NotFound(new { Error = "Thumbnail not ready yet." });
    }

    return Results.File(thumbnailPath, "image/jpeg");
}).WithName("GetItemThumbnail").WithOpenApi();

// When a sidecar poster exists nothing is regenerated. Otherwise the old thumbnail is deleted
// first, so the File.Exists checks on the result only pass for a newly written file.
app.MapPost("/items/{id:int}/thumbnail/regenerate", (int id) =>
{
    if (!ffmpegAvailable)
    {
        return Results.BadRequest(new { Error = "Thumbnail generation requires FFmpeg to be installed." });
    }

    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    if (!File.Exists(item.FilePath))
    {
        return Results.NotFound(new { Error = "Media file not found.", Path = item.FilePath });
    }

    var customThumbnailPath = GetCustomPosterPath(item.FilePath);
    if (!string.IsNullOrWhiteSpace(customThumbnailPath) && File.Exists(customThumbnailPath))
    {
        return Results.Ok(new
        {
            ItemId = id,
            Thumbnail = "custom_thumbnail_present",
            ThumbnailUrl = $"/items/{id}/thumbnail"
        });
    }

    var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, id);
    if (File.Exists(thumbnailPath))
    {
        File.Delete(thumbnailPath);
    }

    var exitCode = GenerateThumbnail(item.FilePath, thumbnailPath);
    return Results.Ok(new
    {
        ItemId = id,
        Thumbnail = exitCode == 0 && File.Exists(thumbnailPath),
        ThumbnailUrl = exitCode == 0 && File.Exists(thumbnailPath) ? $"/items/{id}/thumbnail" : null
    });
}).WithName("RegenerateThumbnail").WithOpenApi();

// Probes again and returns the result. A missing ffprobe or an ffprobe error still gives 200 with
// the extension-based guess, because ProbeMediaItem reports those as successes.
app.MapPost("/items/{id:int}/probe", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    var probeResult = ProbeMediaItem(item, mediaProbes, db, ffprobeAvailable);
    if (!probeResult.Success)
    {
        return Results.Problem(probeResult.Error);
    }

    return Results.Ok(probeResult.Probe);
}).WithName("ProbeItem").WithOpenApi();

// forceTranscode is a query flag. Without it, an item whose playback is direct is marked ready at
// 100 percent; GetPlaybackDecision only returns direct once the HLS output is finished, so that
// branch never starts ffmpeg.
app.MapPost("/items/{id:int}/transcode", (int id, bool forceTranscode = false) =>
{
    if (!ffmpegAvailable)
    {
        return Results.BadRequest(new
        {
            Error = "Transcoding requires FFmpeg to be installed."
        });
    }

    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    if (!mediaProbes.TryGetValue(id, out var probe))
    {
        var probeResult = ProbeMediaItem(item, mediaProbes, db, ffprobeAvailable);
        if (!probeResult.Success)
        {
            return Results.Problem(probeResult.Error);
        }

        probe = probeResult.Probe!;
    }

    var playback = GetPlaybackDecision(item, probe, GetLibraryHlsRootPath(item.LibraryId), forceTranscode);
    if (playback.Mode == "direct" && !forceTranscode)
    {
            var directStatus = new TranscodeStatusInfo(
                ItemId: item.Id,
                Status: "ready",
                ProgressPercentage: 100,
                Message: "Direct play",
                EstimatedTimeRemaining: "Done",
                LastUpdatedAtUtc: DateTime.UtcNow);
            transcodeStatuses[item.Id] = directStatus;
            db.SaveTranscodeStatus(directStatus);

            return Results.Ok(new
            {
                ItemId = id,
                Result = "skipped_direct_play",
                Message = "Item is direct-play compatible."
            });
    }

    var started = StartTranscodeIfNeeded(
        item: item,
        probe: probe,
        hlsRootPath: GetLibraryHlsRootPath(item.LibraryId),
        mediaItems: mediaItems,
        transcodeStatuses: transcodeStatuses,
        transcodeLocks: transcodeLocks,
        activeTranscodeProcesses: activeTranscodeProcesses,
        globalTranscodeGate: globalTranscodeGate,
        db: db);

    // Read after StartTranscodeIfNeeded has stored queued or ready, so the response already shows
    // that state.
    transcodeStatuses.TryGetValue(id, out var status);

    return Results.Ok(new
    {
        ItemId = id,
        Started = started,
        HlsState = GetHlsState(GetLibraryHlsRootPath(item.LibraryId), id),
        TranscodeStatus = status
    });
}).WithName("QueueItemTranscode").WithOpenApi();

// Deletes the HLS output and the status; the item stays listed and can be transcoded again.
app.MapDelete("/items/{id:int}/transcode", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    var itemHlsPath = GetItemHlsPath(GetLibraryHlsRootPath(item.LibraryId), id);
    if (Directory.Exists(itemHlsPath))
    {
        Directory.Delete(itemHlsPath, recursive: true);
    }

    transcodeStatuses.TryRemove(id, out _);
    db.DeleteTranscodeStatus(id);

    return Results.Ok(new
    {
        ItemId = id,
        Filename = item.FileName,
        Message = "transcode_deleted"
    });
}).WithName("DeleteItemTranscode").WithOpenApi();

// Kills every tracked ffmpeg process, then marks queued and transcoding items cancelled. A task
// still waiting on the gates later clears its folder and rewrites master.m3u8 but stops before
// ffmpeg, and a killed run is neither retried nor marked failed.
app.MapPost("/transcodes/stop-all", () =>
{
    int stoppedCount = 0;

    // Kill all active ffmpeg processes
    foreach (var kvp in activeTranscodeProcesses)
    {
        try
        {
            if (!kvp.Value.HasExited)
            {
                kvp.Value.Kill(entireProcessTree: true);
                stoppedCount++;
            }
        }
        catch { }
    }
    // Clearing after the loop also drops entries whose processes had already exited.
    activeTranscodeProcesses.Clear();

    // Update all statuses to 'cancelled'
    var activeItemIds = transcodeStatuses.Keys.ToList();
    foreach (var itemId in activeItemIds)
    {
        if (transcodeStatuses.TryGetValue(itemId, out var currentStatus))
        {
            if (currentStatus.Status == "transcoding" || currentStatus.Status == "queued")
            {
                var cancelledStatus = new TranscodeStatusInfo(
                    ItemId: itemId,
                    Status: "cancelled",
                    ProgressPercentage: 0,
                    Message: "Cancelled",
                    EstimatedTimeRemaining: null,
                    LastUpdatedAtUtc: DateTime.UtcNow);
                transcodeStatuses[itemId] = cancelledStatus;
                db.SaveTranscodeStatus(cancelledStatus);
            }
        }
    }

    return Results.Ok(new
    {
        StoppedTranscodes = stoppedCount
    });
}).WithName("StopAllTranscodes").WithOpenApi();

// Deletes only the generated thumbnail; a sidecar poster next to the media file stays and is still
// served.
app.MapDelete("/items/{id:int}/thumbnail", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, id);
    if (File.Exists(thumbnailPath))
    {
        File.Delete(thumbnailPath);
    }

    return Results.Ok(new
    {
        ItemId = id,
        Filename = item.FileName,
        ThumbnailDeleted = true
    });
}).WithName("DeleteItemThumbnail").WithOpenApi();

// Resets an item to its just-scanned state: probe, status, running process, HLS output and
// generated thumbnail are removed while the item row stays.
app.MapDelete("/items/{id:int}/data", (int id) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    mediaProbes.TryRemove(id, out _);
    db.DeleteProbe(id);

    transcodeStatuses.TryRemove(id, out _);
    db.DeleteTranscodeStatus(id);

    if (activeTranscodeProcesses.TryRemove(id, out var activeProcess))
    {
        try
        {
            if (!activeProcess.HasExited)
            {
                activeProcess.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }

    var itemHls = GetItemHlsPath(GetLibraryHlsRootPath(item.LibraryId), id);
    if (Directory.Exists(itemHls))
    {
        try
        {
            Directory.Delete(itemHls, true);
        }
        catch
        {
        }
    }

    var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath!, id);
    if (File.Exists(thumbnailPath))
    {
        try
        {
            File.Delete(thumbnailPath);
        }
        catch
        {
        }
    }

    return Results.Ok(new
    {
        ItemId = id,
        Filename = item.FileName,
        Deleted = "data_reset",
        Message = "Probe, transcode, and thumbnail data deleted. Item is ready to be re-probed."
    });
}).WithName("DeleteItemData").WithOpenApi();

// Returns the playback decision with credentials attached to whichever URL the client should open.
// Without a stored probe it answers probe_required instead of probing, unlike the HLS stream
// route.
app.MapGet("/items/{id:int}/playback", (int id, string? deviceId, string? authToken, bool forceTranscode = false) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    var access = AuthorizePlaybackAccess(db, deviceId, authToken);
    if (!access.Allowed)
    {
        return Results.Json(new
        {
            error = access.Error,
            requiresPairing = access.RequiresPairing,
            requiresPro = access.RequiresPro
        }, statusCode: access.StatusCode);
    }

    if (!mediaProbes.TryGetValue(id, out var probe))
    {
        return Results.Ok(new PlaybackDecisionResult(
            ItemId: item.Id,
            Mode: "probe_required",
            Reason: "Media item must be probed before playback can be decided.",
            DirectUrl: null,
            TranscodeUrl: null));
    }

    var playback = GetPlaybackDecision(item, probe, GetLibraryHlsRootPath(item.LibraryId), forceTranscode);
    if (playback.Mode == "direct")
    {
        return Results.Ok(playback with
        {
            DirectUrl = AttachAuthTokenToUrl(playback.DirectUrl, deviceId!.Trim(), authToken!.Trim()),
            TranscodeUrl = null
        });
    }

    return Results.Ok(playback with
    {
        DirectUrl = null,
        TranscodeUrl = AttachAuthTokenToUrl(playback.TranscodeUrl, deviceId!.Trim(), authToken!.Trim())
    });
}).WithName("GetPlaybackDecision").WithOpenApi();

// Streams the original file. A playback_history row is added the first time a device plays an
// item; later requests find it and add nothing.
app.MapGet("/stream/direct/{id:int}", (int id, string? deviceId, string? authToken) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    var access = AuthorizePlaybackAccess(db, deviceId, authToken);
    if (!access.Allowed)
    {
        return Results.Json(new
        {
            error = access.Error,
            requiresPairing = access.RequiresPairing,
            requiresPro = access.RequiresPro
        }, statusCode: access.StatusCode);
    }

    if (!File.Exists(item.FilePath))
    {
        return Results.NotFound(new { Error = "Media file not found.", Path = item.FilePath });
    }

    if (!HasPlaybackHistory(db, deviceId!.Trim(), id))
    {
        RecordPlaybackHistory(db, deviceId.Trim(), id);
    }

    var extension = Path.GetExtension(item.FilePath).ToLowerInvariant();
    // The content type comes from the extension of the file on disk; extensions not listed are
    // sent as application/octet-stream.
    var contentType = extension switch
    {
        ".mp4" => "video/mp4",
        ".m4v" => "video/x-m4v",
        ".mov" => "video/quicktime",
        ".mkv" => "video/x-matroska",
        ".avi" => "video/x-msvideo",
        ".wmv" => "video/x-ms-wmv",
        _ => "application/octet-stream"
    };

    // Range processing lets players seek by requesting byte ranges of the file.
    return Results.File(item.FilePath, contentType, enableRangeProcessing: true);
}).WithName("GetDirectStream").WithOpenApi();

// Entry point a player opens for HLS. A finished transcode gets a redirect to the /hls route with
// credentials; otherwise the item is probed if needed, its transcode is started or joined, and a
// 202 points at the status route to poll.
app.MapGet("/stream/hls/{id:int}/master.m3u8", (int id, string? deviceId, string? authToken) =>
{
    if (!mediaItems.TryGetValue(id, out var item))
    {
        return Results.NotFound(new { Error = "Item not found." });
    }

    var access = AuthorizePlaybackAccess(db, deviceId, authToken);
    if (!access.Allowed)
    {
        return Results.Json(new
        {
            error = access.Error,
            requiresPairing = access.RequiresPairing,
            requiresPro = access.RequiresPro
        }, statusCode: access.StatusCode);
    }

    var itemHls = GetItemHlsPath(GetLibraryHlsRootPath(item.LibraryId), id);
    // Only a finished playlist counts as ready, so a transcode still in progress gets the 202
    // answer even though segments already exist.
    var isHlsReady = GetHlsState(GetLibraryHlsRootPath(item.LibraryId), id) == "Ready";
    if (isHlsReady)
    {
        if (!HasPlaybackHistory(db, deviceId!.Trim(), id))
        {
            RecordPlaybackHistory(db, deviceId.Trim(), id);
        }

        var redirect = AttachAuthTokenToUrl($"/hls/{id}/master.m3u8", deviceId.Trim(), authToken!.Trim());
        if (string.IsNullOrWhiteSpace(redirect))
        {
            return Results.Problem("Failed to build playlist redirect URL.");
        }

        return Results.Redirect(redirect);
    }

    if (!mediaProbes.TryGetValue(id, out var probe))
    {
        var probeResult = ProbeMediaItem(item, mediaProbes, db, ffprobeAvailable);
        if (!probeResult.Success)
        {
            return Results.Problem(probeResult.Error);
        }
        probe = probeResult.Probe!;
    }

    StartTranscodeIfNeeded(
        item: item,
        probe: probe,
        hlsRootPath: GetLibraryHlsRootPath(item.LibraryId),
        mediaItems: mediaItems,
        transcodeStatuses: transcodeStatuses,
        transcodeLocks: transcodeLocks,
        activeTranscodeProcesses: activeTranscodeProcesses,
        globalTranscodeGate: globalTranscodeGate,
        db: db);

    transcodeStatuses.TryGetValue(id, out var transcodeStatus);
    var playlistPath = AttachAuthTokenToUrl($"/hls/{id}/master.m3u8", deviceId!.Trim(), authToken!.Trim());
    return Results.Accepted($"/items/{id}/status", new
    {
        Message = "Transcode started or already in progress. Poll /items/{id}/status and use /hls/{id}/master.m3u8 when ready.",
        ItemId = id,
        HlsState = GetHlsState(GetLibraryHlsRootPath(item.LibraryId), id),
        TranscodeStatus = transcodeStatus,
        PlaylistUrl = playlistPath ?? string.Empty,
        Error = playlistPath is null ? "Failed to build playlist URL." : null
    });
}).WithName("EnsureHls").WithOpenApi();

app.Run();

// On Windows the key goes into a persisted, exportable key set; elsewhere the default set is used.
// Every PFX load in this file goes through these flags, so a certificate behaves the same whether
// it was just generated or read back from disk.
static X509KeyStorageFlags CertKeyFlags()
    => OperatingSystem.IsWindows()
        ? X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
        : X509KeyStorageFlags.DefaultKeySet;

/// <summary>
/// Returns the server's public IPv4 address by querying a public IP-echo service, which the
/// MEDIASERVER_PUBLIC_IP_URL environment variable may point elsewhere.
/// Returns null when the service is unreachable.
/// </summary>
static string? GetPublicIpAddress()
{
    try
    {
        // A new HttpClient per call with a five-second timeout; GetResult blocks the caller until
        // the echo service answers or the timeout throws.
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(5);
        var echoUrl = Environment.GetEnvironmentVariable("MEDIASERVER_PUBLIC_IP_URL") ?? "https://api.ipify.org";
        var ip = http.GetStringAsync(echoUrl).GetAwaiter().GetResult().Trim();
        return ip;
    }
    catch
    {
        return null;
    }
}

/// <summary>
/// Returns all IPv4 addresses on UP network interfaces, plus loopback and the public IP.
/// </summary>
static List<string> GetAllLocalIpv4Addresses()
{
    // Distinct removes an address shared by two interfaces before loopback and the public address
    // are added.
    var ips = NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString())
        .Distinct()
        .ToList();

    // Always include loopback
    if (!ips.Contains("127.0.0.1")) ips.Add("127.0.0.1");

    // Also include the detected public IP so the cert covers it even when
    // the server is behind NAT and the upstream IP isn't on a local NIC.
    var publicIp = GetPublicIpAddress();
    if (publicIp != null && !ips.Contains(publicIp))
    {
        ips.Add(publicIp);
    }

    return ips;
}

/// <summary>
/// Forces cert regeneration if the cert is missing, unreadable, expires within 30 days,
/// or doesn't list every current non-loopback IPv4 address as a SAN.
/// </summary>
static bool CertNeedsRegeneration(string path, string password)
{
    // Any exception, such as a missing file or a wrong password, counts as needing a new
    // certificate.
    try
    {
        using var cert = new X509Certificate2(path, password, CertKeyFlags());
        // A certificate expiring in 20 days is replaced now; one expiring in 45 days is kept.
        if (cert.NotAfter < DateTime.UtcNow.AddDays(30)) return true;
        var san = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault()
               ?? cert.Extensions["2.5.29.17"];
        if (san is null) return true;
        // The SAN check is a substring test on the formatted text, one address at a time. Because
        // GetAllLocalIpv4Addresses also adds the public address, a changed public IP triggers a
        // new certificate at the next start, while an unreachable echo service simply leaves it
        // out of the check.
        var text = san.Format(multiLine: true);
        var ips = GetAllLocalIpv4Addresses().Where(ip => !IPAddress.IsLoopback(IPAddress.Parse(ip)));
        foreach (var ip in ips)
            if (!text.Contains(ip)) return true;
        return false;
    }
    catch { return true; }
}

/// <summary>
/// Creates a self-signed TLS cert at <paramref name="certPath"/>, embedding all local
/// IPv4 addresses and 'localhost' as SANs. Uses the openssl CLI outside Windows.
/// </summary>
static X509Certificate2 GenerateAndStoreCert(string certPath, string password)
{
    if (!OperatingSystem.IsWindows())
    {
        return GenerateCertWithOpenSslCli(certPath, password);
    }

    return GenerateCertWithCngApi(certPath, password);
}

/// <summary>
/// Generates cert via the openssl CLI.
/// Step 1: create a self-signed cert + key as PEM.
/// Step 2: combine into PFX so Kestrel can load it.
/// </summary>
static X509Certificate2 GenerateCertWithOpenSslCli(string certPath, string password)
{
    var tempDir = Path.GetTempPath();
    // Random file names in the temp folder keep separate runs apart; both files are deleted in the
    // finally block whether or not openssl succeeds.
    var tempKey = Path.Combine(tempDir, $"hs_key_{Guid.NewGuid():N}.pem");
    var tempCert = Path.Combine(tempDir, $"hs_cert_{Guid.NewGuid():N}.pem");
    try
    {
        var ips = GetAllLocalIpv4Addresses()
            .Select(ip => "IP:" + ip)
            .Distinct()
            .ToList();
        ips.Add("DNS:localhost");

        var sanString = string.Join(",", ips);

        // Step 1: create self-signed cert + key
        RunOpenSsl("openssl",
            $"req -x509 -newkey rsa:2048 -keyout \"{tempKey}\" -out \"{tempCert}\" " +
            $"-days 396 -nodes -subj \"/CN=HomeStreamServer\" " +
            $"-addext \"subjectAltName={sanString}\"");

        // Step 2: ensure cert dir exists, then write PFX
        Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);
        // The PFX written here is protected by the same password that every loader in this file
        // passes back in.
        RunOpenSsl("openssl",
            $"pkcs12 -export -out \"{certPath}\" -inkey \"{tempKey}\" -in \"{tempCert}\" -passout pass:{password}");

        return new X509Certificate2(certPath, password, CertKeyFlags());
    }
    finally
    {
        try { File.Delete(tempKey); } catch { }
        try { File.Delete(tempCert); } catch { }
    }
}

/// <summary>
/// Runs an external process and throws if it exits non-zero.
/// </summary>
static void RunOpenSsl(string exe, string args)
{
    var p = Process.Start(
        new ProcessStartInfo(exe, args) { RedirectStandardError = true, RedirectStandardOutput = true });
    // Waits without a timeout. A non-zero exit throws with openssl's error output, which
    // GenerateAndStoreCert lets propagate, so startup stops.
    p!.WaitForExit();
    if (p.ExitCode != 0)
        throw new Exception($"{exe} failed: {p.StandardError.ReadToEnd()}");
}

/// <summary>
/// Generates cert via the .NET CertificateRequest API (used on Windows).
/// </summary>
static X509Certificate2 GenerateCertWithCngApi(string certPath, string password)
{
    // Same shape as the openssl path: RSA 2048, CN=HomeStreamServer, a 396-day life, and localhost
    // plus every address from GetAllLocalIpv4Addresses in the SAN.
    using var key = RSA.Create(2048);
    var req = new CertificateRequest("CN=HomeStreamServer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    // Not a CA, key usage limited to digital signatures, and extended key usage limited to server
    // authentication.
    req.CertificateExtensions.Add(
        new X509BasicConstraintsExtension(false, false, 0, false));
    req.CertificateExtensions.Add(
        new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
    req.CertificateExtensions.Add(
        new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));   // serverAuth EKU

    var sanBuilder = new SubjectAlternativeNameBuilder();
    sanBuilder.AddDnsName("localhost");          // match openssl -addext
    foreach (var ip in GetAllLocalIpv4Addresses())
        sanBuilder.AddIpAddress(IPAddress.Parse(ip));

    req.CertificateExtensions.Add(sanBuilder.Build(critical: false));

    // Valid from one day back, so a client whose clock runs somewhat behind still sees the
    // certificate as already valid.
    var cert = req.CreateSelfSigned(
        DateTimeOffset.UtcNow.AddDays(-1),
        DateTimeOffset.UtcNow.AddDays(396));

    Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);
    var pfxBytes = cert.Export(X509ContentType.Pfx, password);
    File.WriteAllBytes(certPath, pfxBytes);

    // Reloaded from the exported bytes with CertKeyFlags so the returned object carries its key
    // the same way a certificate later loaded from the file would.
    return new X509Certificate2(pfxBytes, password, CertKeyFlags());
}

// Shared gate for every media route, checked in order: both values present, token matches the
// stored hash, device row exists, device is Pro. The first three failures return 401 with
// RequiresPairing so clients pair again; only the last returns 403 with RequiresPro.
static PlaybackAccessResult AuthorizePlaybackAccess(Database db, string? deviceId, string? authToken)
{
    if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(authToken))
    {
        return new PlaybackAccessResult(false, 401, "Pairing is required.", true, false);
    }

    var normalizedDeviceId = deviceId.Trim();
    var presentedToken = authToken.Trim();
    if (!TryAuthenticateDevice(db, normalizedDeviceId, presentedToken))
    {
        return new PlaybackAccessResult(false, 401, "Invalid device token.", true, false);
    }

    var device = GetDeviceRecord(db, normalizedDeviceId);
    if (device is null)
    {
        return new PlaybackAccessResult(false, 401, "Device is not paired.", true, false);
    }

    if (!device.IsProAuthorized)
    {
        return new PlaybackAccessResult(false, 403, "An active subscription is required.", false, true);
    }

    return new PlaybackAccessResult(true, StatusCodes.Status200OK, null, false, false);
}

// Reads one device row. Timestamps are stored as round-trip 'O' strings and parsed with
// RoundtripKind so UTC values come back as UTC; a NULL is_pro_authorized reads as false.
static DeviceRecord? GetDeviceRecord(Database db, string deviceId)
{
    using var connection = db.OpenConnection();
    using var command = connection.CreateCommand();
    command.CommandText = @"
SELECT device_id, device_name, paired_at_utc, last_seen_at_utc, is_pro_authorized, pro_authorized_at_utc
FROM devices
WHERE device_id = $deviceId
LIMIT 1;";
    command.Parameters.AddWithValue("$deviceId", deviceId);

    using var reader = command.ExecuteReader();
    if (!reader.Read())
    {
        return null;
    }

    var id = reader.GetString(0);
    var name = reader.IsDBNull(1) ? null : reader.GetString(1);
    var pairedAt = DateTime.Parse(reader.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind);
    DateTime? lastSeenAt = reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind);
    var isPro = !reader.IsDBNull(4) && reader.GetInt64(4) == 1;
    DateTime? proAuthorizedAt = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind);

    return new DeviceRecord(id, name, pairedAt, lastSeenAt, isPro, proAuthorizedAt);
}

// Existence check only; any row for the device and item pair counts.
static bool HasPlaybackHistory(Database db, string deviceId, int itemId)
{
    using var connection = db.OpenConnection();
    using var command = connection.CreateCommand();
    command.CommandText = "SELECT 1 FROM playback_history WHERE device_id = $deviceId AND item_id = $itemId LIMIT 1;";
    command.Parameters.AddWithValue("$deviceId", deviceId);
    command.Parameters.AddWithValue("$itemId", itemId);
    var result = command.ExecuteScalar();
    return result is not null && result != DBNull.Value;
}

// Adds a row stamped with the current UTC time. The stream routes check HasPlaybackHistory first,
// so they add one row per device and item pair.
static void RecordPlaybackHistory(Database db, string deviceId, int itemId)
{
    using var connection = db.OpenConnection();
    using var command = connection.CreateCommand();
    command.CommandText = "INSERT INTO playback_history (device_id, item_id, played_at_utc) VALUES ($deviceId, $itemId, $playedAtUtc);";
    command.Parameters.AddWithValue("$deviceId", deviceId);
    command.Parameters.AddWithValue("$itemId", itemId);
    command.Parameters.AddWithValue("$playedAtUtc", DateTime.UtcNow.ToString("O"));
    command.ExecuteNonQuery();
}

// Writes only when the stored value is missing or blank, so a configured key is never overwritten.
static void EnsureProSecretConfigured(Database db)
{
    var existingKey = GetSetting(db, "pro_unlock_key");
    if (!string.IsNullOrWhiteSpace(existingKey))
    {
        return;
    }

    UpsertSetting(db, "pro_unlock_key", "CHANGE-ME-TO-A-SECRET-PRO-KEY");
}

// Compares UTF-8 bytes in constant time when the lengths match; differing byte lengths return
// false at once without comparing content.
static bool FixedTimeEquals(string left, string right)
{
    var leftBytes = Encoding.UTF8.GetBytes(left);
    var rightBytes = Encoding.UTF8.GetBytes(right);
    if (leftBytes.Length != rightBytes.Length)
    {
        return false;
    }

    return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
}

// Only the SHA-256 hex of the token is kept, under device_token_hash:{id}. The legacy
// device_token:{id} entry is overwritten with an empty string, which TryAuthenticateDevice treats
// as absent.
static void StoreDeviceAuthToken(Database db, string deviceId, string authToken)
{
    var tokenHash = HashToken(authToken);
    UpsertSetting(db, $"device_token_hash:{deviceId}", tokenHash);
    // Migrate away from storing raw authentication tokens in plaintext settings.
    UpsertSetting(db, $"device_token:{deviceId}", string.Empty);
}

// A stored hash wins. Only when it is missing is the legacy plaintext entry checked, and a match
// there rewrites it through StoreDeviceAuthToken, so each such device moves to the hashed form on
// its first successful request.
static bool TryAuthenticateDevice(Database db, string deviceId, string presentedToken)
{
    var hashKey = $"device_token_hash:{deviceId}";
    var storedHash = GetSetting(db, hashKey);

    if (!string.IsNullOrWhiteSpace(storedHash))
    {
        var presentedHash = HashToken(presentedToken);
        // Both sides come from HashToken, which emits uppercase hex, so this compares two
        // 64-character strings.
        return FixedTimeEquals(storedHash, presentedHash);
    }

    var legacyTokenKey = $"device_token:{deviceId}";
    var legacyStoredToken = GetSetting(db, legacyTokenKey);
    if (string.IsNullOrWhiteSpace(legacyStoredToken))
    {
        return false;
    }

    if (!FixedTimeEquals(legacyStoredToken, presentedToken))
    {
        return false;
    }

    StoreDeviceAuthToken(db, deviceId, presentedToken);
    return true;
}

// SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
static string HashToken(string value)
{
    var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
    return Convert.ToHexString(bytes);
}

// Blank URLs are returned unchanged. Otherwise '?' or '&' is chosen by whether a query already
// exists: '/hls/5/master.m3u8' for device 'tv 1' becomes
// '/hls/5/master.m3u8?deviceId=tv%201&authToken=AB12'.
static string AttachAuthTokenToUrl(string? url, string deviceId, string authToken)
{
    if (string.IsNullOrWhiteSpace(url)) return url!;
    var separator = url.Contains('?') ? "&" : "?";
    return $"{url}{separator}deviceId={Uri.EscapeDataString(deviceId)}&authToken={Uri.EscapeDataString(authToken)}";
}

// A stored non-blank code is returned as is; once created, nothing here replaces it.
static string EnsureSettings(Database db)
{
    var existing = GetSetting(db, "pairing_code");
    if (!string.IsNullOrWhiteSpace(existing))
    {
        return existing;
    }

    var created = GeneratePairingCode();
    UpsertSetting(db, "pairing_code", created);
    return created;
}

static string GeneratePairingCode()
{
    const string allowed = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    var bytes = RandomNumberGenerator.GetBytes(6);
    var chars = new char[6];
    for (var i = 0; i < chars.Length; i++)
    {
        chars[i] = allowed[bytes[i] % allowed.Length];
    }

    return new string(chars);
}

// 32 random bytes make a 64-character uppercase hex token.
static string GenerateDeviceAuthToken()
{
    return Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}

// Returns null both for a missing key and for a SQL NULL value; an empty string comes back as
// empty, which callers test with IsNullOrWhiteSpace.
static string? GetSetting(Database db, string key)
{
    using var connection = db.OpenConnection();
    using var command = connection.CreateCommand();
    command.CommandText = "SELECT value FROM settings WHERE key = $key LIMIT 1;";
    command.Parameters.AddWithValue("$key", key);

    var result = command.ExecuteScalar();
    return result is null or DBNull ? null : Convert.ToString(result);
}

// Insert-or-update on the key column, so writing the same key twice leaves one row holding the
// latest value.
static void UpsertSetting(Database db, string key, string value)
{
    using var connection = db.OpenConnection();
    using var command = connection.CreateCommand();
    command.CommandText = @"INSERT INTO settings (key, value)
VALUES ($key, $value)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
    command.Parameters.AddWithValue("$key", key);
    command.Parameters.AddWithValue("$value", value);
    command.ExecuteNonQuery();
}

// One statement covers first insert and later updates. On conflict a null deviceName keeps the
// stored name, paired_at_utc changes only when updatePairedAt is true, last_seen_at_utc always
// takes lastSeenAtUtc, and both Pro columns change only when isProAuthorized has a value. A
// brand-new row takes lastSeenAtUtc as its pairing time and stores 0 for Pro when isProAuthorized
// is null.
static void UpsertDevice(
    Database db,
    string deviceId,
    string? deviceName,
    DateTime lastSeenAtUtc,
    bool? isProAuthorized,
    DateTime? proAuthorizedAtUtc,
    bool updatePairedAt = true)
{
    using var connection = db.OpenConnection();
    using var command = connection.CreateCommand();
    command.CommandText = @"INSERT INTO devices (device_id, device_name, paired_at_utc, last_seen_at_utc, is_pro_authorized, pro_authorized_at_utc)
VALUES ($deviceId, $deviceName, $pairedAtUtc, $lastSeenAtUtc, $isProAuthorized, $proAuthorizedAtUtc)
ON CONFLICT(device_id) DO UPDATE SET
    device_name = COALESCE(excluded.device_name, devices.device_name),
    paired_at_utc = CASE WHEN $updatePairedAt = 1 THEN excluded.paired_at_utc ELSE devices.paired_at_utc END,
    last_seen_at_utc = excluded.last_seen_at_utc,
    is_pro_authorized = CASE WHEN $isProAuthorizedOverride = 1 THEN excluded.is_pro_authorized ELSE devices.is_pro_authorized END,
    pro_authorized_at_utc = CASE WHEN $isProAuthorizedOverride = 1 THEN excluded.pro_authorized_at_utc ELSE devices.pro_authorized_at_utc END;";
    command.Parameters.AddWithValue("$deviceId", deviceId);
    command.Parameters.AddWithValue("$deviceName", (object?)deviceName ?? DBNull.Value);
    command.Parameters.AddWithValue("$pairedAtUtc", lastSeenAtUtc.ToString("O"));
    command.Parameters.AddWithValue("$lastSeenAtUtc", lastSeenAtUtc.ToString("O"));
    command.Parameters.AddWithValue("$isProAuthorized", isProAuthorized is true ? 1 : 0);
    command.Parameters.AddWithValue("$proAuthorizedAtUtc", (object?)proAuthorizedAtUtc?.ToString("O") ?? DBNull.Value);
    command.Parameters.AddWithValue("$updatePairedAt", updatePairedAt ? 1 : 0);
    // Sent separately from $isProAuthorized so the SQL can tell 'set to false' (override 1, value
    // 0) from 'leave alone' (override 0).
    command.Parameters.AddWithValue("$isProAuthorizedOverride", isProAuthorized.HasValue ? 1 : 0);
    command.ExecuteNonQuery();
}

// Same column mapping as GetDeviceRecord. The SQL sorts by pairing time, and the /devices route
// re-sorts by last activity.
static List<DeviceRecord> GetDevices(Database db)
{
    using var connection = db.OpenConnection();
    using var command = connection.CreateCommand();
    command.CommandText = @"SELECT device_id, device_name, paired_at_utc, last_seen_at_utc, is_pro_authorized, pro_authorized_at_utc
FROM devices
ORDER BY paired_at_utc DESC;";

    using var reader = command.ExecuteReader();
    var devices = new List<DeviceRecord>();

    while (reader.Read())
    {
        devices.Add(new DeviceRecord(
            DeviceId: reader.GetString(0),
            DeviceName: reader.IsDBNull(1) ? null : reader.GetString(1),
            PairedAtUtc: DateTime.Parse(reader.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind),
            LastSeenAtUtc: reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind),
            IsProAuthorized: !reader.IsDBNull(4) && reader.GetInt64(4) == 1,
            ProAuthorizedAtUtc: reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind)));
    }

    return devices;
}

// Not static because it reads the libraries dictionary and the app-data HLS root. A known library
// gets a .hls folder inside its path, created on every call; an unknown library id falls back to
// the app-data HLS root.
string GetLibraryHlsRootPath(int libraryId)
{
    if (libraries.TryGetValue(libraryId, out var library))
    {
        var libraryHlsRoot = Path.Combine(library.Path, ".hls");
        Directory.CreateDirectory(libraryHlsRoot);
        return libraryHlsRoot;
    }

    return hlsRootPath!;
}

static string GetItemHlsPath(string hlsRootPath, int itemId)
{
    return Path.Combine(hlsRootPath, itemId.ToString());
}

static string GetItemMasterPlaylistPath(string hlsRootPath, int itemId)
{
    return Path.Combine(GetItemHlsPath(hlsRootPath, itemId), "master.m3u8");
}

// Ready when either the single-stream playlist or the first multi-audio variant playlist is
// finished. master.m3u8 alone does not count, because RunTranscodeAsync writes it before ffmpeg
// starts.
static string GetHlsState(string hlsRootPath, int itemId)
{
    var basePath = GetItemHlsPath(hlsRootPath, itemId);
    if (!IsFinishedPlaylist(Path.Combine(basePath, "stream.m3u8")) &&
        !IsFinishedPlaylist(Path.Combine(basePath, "stream_0.m3u8")))
    {
        return "Missing";
    }
    return "Ready";

    // ffmpeg writes the playlist from the first segment on, and ends it with #EXT-X-ENDLIST once the transcode is whole.
    static bool IsFinishedPlaylist(string path) => File.Exists(path) && File.ReadAllText(path).Contains("#EXT-X-ENDLIST");
}

// Same rules as the playback route with forcing off, returning just the mode string.
static string GetPlaybackMode(MediaItem item, MediaProbeResult probe, string hlsRootPath)
{
    var decision = GetPlaybackDecision(item, probe, hlsRootPath, forceTranscode: false);
    return decision.Mode;
}

static string GetItemThumbnailPath(string thumbnailsRootPath, int itemId)
{
    return Path.Combine(thumbnailsRootPath, $"{itemId}.jpg");
}

// Looks for an image with the media file's base name in the same folder, trying jpg, jpeg, png and
// webp in that order: for /media/Film.mkv, /media/Film.jpg is tried first and returned if present.
// Null when none exists or the path has no directory or base name.
static string? GetCustomPosterPath(string mediaFilePath)
{
    var directory = Path.GetDirectoryName(mediaFilePath);
    var baseName = Path.GetFileNameWithoutExtension(mediaFilePath);

    if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(baseName))
    {
        return null;
    }

    var candidates = new[]
    {
        Path.Combine(directory, baseName + ".jpg"),
        Path.Combine(directory, baseName + ".jpeg"),
        Path.Combine(directory, baseName + ".png"),
        Path.Combine(directory, baseName + ".webp"),
    };

    foreach (var candidate in candidates)
    {
        if (File.Exists(candidate))
        {
            return candidate;
        }
    }

    return null;
}

// Only the four sidecar poster extensions are mapped; anything else is served as
// application/octet-stream.
static string GetImageContentType(string path)
{
    var extension = Path.GetExtension(path).ToLowerInvariant();
    return extension switch
    {
        ".jpg" => "image/jpeg",
        ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };
}

static string QuoteProcessArgument(string value)
{
    var sb = new StringBuilder("\"");
    var backslashes = 0;
    foreach (var ch in value)
    {
        if (ch == '\\') { backslashes++; continue; }
        // A run of backslashes before a quote is doubled and one more is added to escape the
        // quote; before any other character the run is written unchanged.
        sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
        sb.Append(ch);
        backslashes = 0;
    }
    // A trailing run is doubled so the closing quote is not escaped.
    sb.Append('\\', backslashes * 2);
    sb.Append('"');
    return sb.ToString();
}

// Takes one frame from five seconds in, scaled to 600 pixels wide with an even height. Returns 0
// only when ffmpeg exits with 0 and the file exists; a start failure, missing output or exception
// returns -1, and any other failure returns ffmpeg's exit code.
static int GenerateThumbnail(string inputPath, string outputPath)
{
    try
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outputPath)!);

        // Putting -ss before -i makes ffmpeg seek in the input instead of decoding everything up
        // to the five-second mark; -y overwrites an existing file at outputPath.
        var args = string.Join(" ", new[]
        {
            "-y",
            "-loglevel", "error",
            "-ss", "00:00:05",
            "-i", QuoteProcessArgument(inputPath),
            "-frames:v", "1",
            "-vf", "\"scale=600:-2\"",
            QuoteProcessArgument(outputPath)
        });

        var psi = new ProcessStartInfo
        {
            FileName = GetToolPath("ffmpeg"),
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };

        using var process = Process.Start(psi);
        if (process == null)
        {
            System.Console.WriteLine($"Thumbnail generation failed to start for: {inputPath}");
            return -1;
        }

        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            System.Console.WriteLine($"Thumbnail generation failed for: {inputPath}");
            System.Console.WriteLine($"Output path: {outputPath}");
            System.Console.WriteLine($"Exit code: {process.ExitCode}");
            if (!string.IsNullOrWhiteSpace(output))
            {
                System.Console.WriteLine(output);
            }
            if (!string.IsNullOrWhiteSpace(error))
            {
                System.Console.WriteLine(error);
            }
            return process.ExitCode;
        }

        // Verify the file was actually created
        var fileExists = System.IO.File.Exists(outputPath);
        if (!fileExists)
        {
            System.Console.WriteLine($"Thumbnail generation reported success but file not found: {outputPath}");
            return -1;
        }

        return 0;
    }
    catch (System.Exception ex)
    {
        System.Console.WriteLine($"Thumbnail generation exception for {inputPath}: {ex}");
        return -1;
    }
}

// Fails only when the media file is missing or ffprobe cannot be started or exits non-zero.
// Without ffprobe, or when parsing throws, an extension-based guess is stored and returned as
// success with an explanatory Error, so callers must not read Error as failure.
static ProbeResult ProbeMediaItem(
    MediaItem item,
    ConcurrentDictionary<int, MediaProbeResult> mediaProbes,
    Database db,
    bool ffprobeIsAvailable)
{
    if (!File.Exists(item.FilePath))
    {
        return new ProbeResult(
            Success: false,
            Probe: null,
            Error: $"Media file does not exist: {item.FilePath}");
    }

    if (!ffprobeIsAvailable)
    {
        var fallbackProbe = CreateFallbackProbeResult(item);
        // TryAdd leaves an earlier probe in place, so a guess never overwrites real ffprobe data
        // in memory; the guess is still written to the database.
        mediaProbes.TryAdd(item.Id, fallbackProbe);
        db.SaveProbe(fallbackProbe);
        return new ProbeResult(
            Success: true,
            Probe: fallbackProbe,
            Error: "Probe based on file extension (ffprobe not available)");
    }

    try
    {
        // ffprobe prints the format and all streams as one JSON document on stdout.
        var psi = new ProcessStartInfo
        {
            FileName = GetToolPath("ffprobe"),
            Arguments = $"-v quiet -print_format json -show_format -show_streams {QuoteProcessArgument(item.FilePath)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi);
        if (process == null)
        {
            return new ProbeResult(
                Success: false,
                Probe: null,
                Error: "Failed to start ffprobe process.");
        }

        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            return new ProbeResult(
                Success: false,
                Probe: null,
                Error: $"ffprobe failed with exit code {process.ExitCode}: {error}");
        }

        using var doc = JsonDocument.Parse(output);
        var root = doc.RootElement;

        string? container = null;
        string? videoCodec = null;
        string? audioCodec = null;
        int? width = null;
        int? height = null;
        double? durationSeconds = null;
        long? bitRate = null;

        List<AudioStreamInfo>? audioStreams = new();
        List<SubtitleStreamInfo>? subtitleStreams = new();

        // format_name is ffprobe's comma-separated list of matching formats (for MP4 files it
        // begins 'mov,mp4'), which is why the playback checks test the container with Contains.
        if (root.TryGetProperty("format", out var fmt))
        {
            if (fmt.TryGetProperty("format_name", out var formatName))
            {
                container = formatName.GetString();
            }

            // ffprobe reports duration and bit_rate as JSON strings, so they are parsed with the
            // invariant culture; a value that fails to parse leaves the field null.
            if (fmt.TryGetProperty("duration", out var dur) &&
                double.TryParse(dur.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedDuration))
            {
                durationSeconds = parsedDuration;
            }

            if (fmt.TryGetProperty("bit_rate", out var br) &&
                long.TryParse(br.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedBitRate))
            {
                bitRate = parsedBitRate;
            }
        }

        if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
        {
            foreach (var stream in streams.EnumerateArray())
            {
                if (stream.TryGetProperty("codec_type", out var codecType))
                {
                    var type = codecType.GetString();

                    // Only the first video stream sets codec, size and, when the format gave no
                    // duration, the duration; later video streams are ignored.
                    if (type == "video" && videoCodec == null)
                    {
                        if (stream.TryGetProperty("codec_name", out var codecName))
                        {
                            videoCodec = codecName.GetString();
                        }

                        if (stream.TryGetProperty("width", out var w) && w.TryGetInt32(out var parsedWidth))
                        {
                            width = parsedWidth;
                        }

                        if (stream.TryGetProperty("height", out var h) && h.TryGetInt32(out var parsedHeight))
                        {
                            height = parsedHeight;
                        }

                        if (durationSeconds == null &&
                            stream.TryGetProperty("duration", out var d) &&
                            double.TryParse(d.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedVideoDuration))
                        {
                            durationSeconds = parsedVideoDuration;
                        }
                    }
                    else if (type == "audio")
                    {
                        // AudioCodec comes from the first audio stream, while every audio stream
                        // that has an index is also listed, in the order ffprobe reports them.
                        if (audioCodec == null && stream.TryGetProperty("codec_name", out var codecName2))
                        {
                            audioCodec = codecName2.GetString();
                        }

                        int? index = null;
                        if (stream.TryGetProperty("index", out var indexProp) && indexProp.TryGetInt32(out var parsedIndex))
                        {
                            index = parsedIndex;
                        }

                        string? streamCodec = null;
                        if (stream.TryGetProperty("codec_name", out var codecNameProp))
                        {
                            streamCodec = codecNameProp.GetString();
                        }

                        int? streamChannels = null;
                        if (stream.TryGetProperty("channels", out var channelsProp) && channelsProp.TryGetInt32(out var parsedChannels))
                        {
                            streamChannels = parsedChannels;
                        }

                        string? streamLanguage = null;
                        if (stream.TryGetProperty("tags", out var tagsProp) &&
                            tagsProp.ValueKind == JsonValueKind.Object &&
                            tagsProp.TryGetProperty("language", out var langProp))
                        {
                            streamLanguage = langProp.GetString();
                        }

                        int? streamBitRate = null;
                        if (stream.TryGetProperty("bit_rate", out var brProp) &&
                            long.TryParse(brProp.GetString(), out var parsedBitRate))
                        {
                            // Stream bit rate is stored in kbps: 192000 becomes 192.
                            streamBitRate = (int)(parsedBitRate / 1000);
                        }

                        if (index.HasValue)
                        {
                            audioStreams.Add(new AudioStreamInfo(
                                Index: index.Value,
                                Codec: streamCodec,
                                Channels: streamChannels,
                                Language: streamLanguage,
                                BitRateKbps: streamBitRate));
                        }
                    }
                    else if (type == "subtitle")
                    {
                        int? index = null;
                        if (stream.TryGetProperty("index", out var indexProp) && indexProp.TryGetInt32(out var parsedIndex))
                        {
                            index = parsedIndex;
                        }

                        string? streamCodec = null;
                        if (stream.TryGetProperty("codec_name", out var codecNameProp))
                        {
                            streamCodec = codecNameProp.GetString();
                        }

                        string? streamLanguage = null;
                        if (stream.TryGetProperty("tags", out var tagsProp) &&
                            tagsProp.ValueKind == JsonValueKind.Object &&
                            tagsProp.TryGetProperty("language", out var langProp))
                        {
                            streamLanguage = langProp.GetString();
                        }

                        if (index.HasValue)
                        {
                            subtitleStreams.Add(new SubtitleStreamInfo(
                                Index: index.Value,
                                Codec: streamCodec,
                                Language: streamLanguage));
                        }
                    }
                }
            }
        }

        // Empty stream lists become null, which downstream code treats as no audio streams: single
        // stream.m3u8 output and no EXT-X-MEDIA entries.
        var probe = new MediaProbeResult(
            ItemId: item.Id,
            Container: container,
            VideoCodec: videoCodec,
            AudioCodec: audioCodec,
            Width: width,
            Height: height,
            DurationSeconds: durationSeconds,
            BitRate: bitRate,
            ProbedAtUtc: DateTime.UtcNow,
            AudioStreams: audioStreams.Count > 0 ? audioStreams : null,
            SubtitleStreams: subtitleStreams.Count > 0 ? subtitleStreams : null);

        // Unlike the fallback paths, a real probe replaces any earlier entry.
        mediaProbes[item.Id] = probe;
        db.SaveProbe(probe);
        return new ProbeResult(
            Success: true,
            Probe: probe,
            Error: null);
    }
    catch (Exception ex)
    {
        // Any exception, including a JSON parsing error, lands here and falls back to extension
        // guessing.
        var fallbackProbe = CreateFallbackProbeResult(item);
        mediaProbes.TryAdd(item.Id, fallbackProbe);
        db.SaveProbe(fallbackProbe);
        return new ProbeResult(
            Success: true,
            Probe: fallbackProbe,
            Error: $"Probe based on file extension (ffprobe error: {ex.Message})");
    }
}

// Guesses probe data from the file name's extension only; every case assumes 1920x1080 with no
// duration or bit rate. A .mkv becomes matroska/h264/aac, which GetPlaybackDecision sends to
// transcode because matroska is not an allowed container, while a .mp4 passes as mp4/h264/aac.
static MediaProbeResult CreateFallbackProbeResult(MediaItem item)
{
    var extension = Path.GetExtension(item.FileName).ToLowerInvariant();

    string? container = null;
    string? videoCodec = null;
    string? audioCodec = null;
    int? width = 1920;
    int? height = 1080;

    switch (extension)
    {
        case ".mp4" or ".m4v":
            container = "mp4";
            videoCodec = "h264";
            audioCodec = "aac";
            break;
        case ".mov":
            container = "mov";
            videoCodec = "h264";
            audioCodec = "aac";
            break;
        case ".mkv":
            container = "matroska";
            videoCodec = "h264";
            audioCodec = "aac";
            break;
        case ".m3u8":
            container = "hls";
            videoCodec = "h264";
            audioCodec = "aac";
            break;
        case ".mpg" or ".mpe" or ".mpeg":
            container = "mpeg";
            videoCodec = "mpeg2video";
            audioCodec = "mp3";
            break;
        case ".avi":
            container = "avi";
            videoCodec = "mpeg4";
            audioCodec = "libmp3lame";
            break;
        case ".flv":
            container = "flv";
            videoCodec = "h264";
            audioCodec = "aac";
            break;
        default:
            // Unknown extensions use the extension itself as the container name, so '.wmv' gives
            // 'wmv'.
            container = extension.TrimStart('.');
            videoCodec = "h264"; // Default assumption
            audioCodec = "aac";   // Default assumption
            break;
    }

    return new MediaProbeResult(
        ItemId: item.Id,
        Container: container,
        VideoCodec: videoCodec,
        AudioCodec: audioCodec,
        Width: width,
        Height: height,
        DurationSeconds: null,
        BitRate: null,
        ProbedAtUtc: DateTime.UtcNow);
}

// Direct play needs all of: a container name containing mov, mp4 or m4v, h264 or hevc video, aac,
// ac3, eac3 or no audio codec, at most 3840x2160, and a finished HLS transcode. Otherwise the mode
// is transcode, or transcode_audio_only when only the audio fails, and Reason joins each failed
// check.
static PlaybackDecisionResult GetPlaybackDecision(
    MediaItem item,
    MediaProbeResult probe,
    string hlsRootPath,
    bool forceTranscode = false)
{
    var container = probe.Container?.ToLowerInvariant() ?? string.Empty;
    var videoCodec = probe.VideoCodec?.ToLowerInvariant() ?? string.Empty;
    var audioCodec = probe.AudioCodec?.ToLowerInvariant() ?? string.Empty;
    // Unknown dimensions count as 0 and pass the resolution check.
    var width = probe.Width ?? 0;
    var height = probe.Height ?? 0;

    var containerOk = new[] { "mov", "mp4", "m4v" }.Any(x => container.Contains(x));
    var videoOk = new[] { "h264", "hevc" }.Contains(videoCodec);
    var audioOk = string.IsNullOrWhiteSpace(audioCodec) || new[] { "aac", "ac3", "eac3" }.Contains(audioCodec);
    var resolutionOk = width <= 3840 && height <= 2160;
    var hlsState = GetHlsState(hlsRootPath, item.Id);
    var transcodeComplete = hlsState == "Ready";

    var canDirectPlay = containerOk && videoOk && audioOk && resolutionOk && transcodeComplete;

    if (canDirectPlay && !forceTranscode)
    {
        return new PlaybackDecisionResult(
            ItemId: item.Id,
            Mode: "direct",
            Reason: "Compatible container, codecs, resolution, and transcoding complete for direct play.",
            DirectUrl: $"/stream/direct/{item.Id}",
            TranscodeUrl: null);
    }

    var reasons = new List<string>();
    if (!containerOk)
    {
        reasons.Add($"container '{probe.Container ?? "unknown"}' is not in the direct-play allow list");
    }

    if (!videoOk)
    {
        reasons.Add($"video codec '{probe.VideoCodec ?? "unknown"}' is not supported for direct play");
    }

    if (!transcodeComplete)
    {
        reasons.Add("transcoding is not yet complete");
    }

    if (canDirectPlay && forceTranscode)
    {
        reasons.Add("forced transcoding for universal device compatibility");
    }

    if (!audioOk)
    {
        reasons.Add($"audio codec '{probe.AudioCodec ?? "unknown"}' is not supported for direct play");
    }

    if (!resolutionOk)
    {
        reasons.Add($"resolution {width}x{height} exceeds Apple TV direct-play limit");
    }

    // A finished transcode points straight at the /hls route; otherwise at /stream/hls, which
    // starts or joins the transcode. An mkv with h264/aac and no HLS yet gives mode transcode with
    // TranscodeUrl /stream/hls/{id}/master.m3u8.
    var playlistPath = GetItemMasterPlaylistPath(hlsRootPath, item.Id);
    var playlistExists = File.Exists(playlistPath) && transcodeComplete;
    var transcodeUrl = playlistExists
        ? $"/hls/{item.Id}/master.m3u8"
        : $"/stream/hls/{item.Id}/master.m3u8";

    // Direct play container + video is fine; only the audio codec forced a transcode.
    var isAudioOnlyTranscode = containerOk && videoOk && !audioOk && resolutionOk;
    var mode = isAudioOnlyTranscode ? "transcode_audio_only" : "transcode";

    return new PlaybackDecisionResult(
        ItemId: item.Id,
        Mode: mode,
        Reason: string.Join("; ", reasons),
        DirectUrl: null,
        TranscodeUrl: transcodeUrl);
}

// Records the item as queued and hands the transcode to a background task; the result says whether
// such a task was started. Nothing starts when the HLS output is already finished (the status
// becomes ready) or the status is ready or transcoding; queued, failed and cancelled items are
// queued again.
static bool StartTranscodeIfNeeded(
    MediaItem item,
    MediaProbeResult probe,
    string hlsRootPath,
    ConcurrentDictionary<int, MediaItem> mediaItems,
    ConcurrentDictionary<int, TranscodeStatusInfo> transcodeStatuses,
    ConcurrentDictionary<int, SemaphoreSlim> transcodeLocks,
    ConcurrentDictionary<int, Process> activeTranscodeProcesses,
    SemaphoreSlim globalTranscodeGate,
    Database db)
{
    var hlsState = GetHlsState(hlsRootPath, item.Id);
    if (hlsState == "Ready")
    {
        var directStatus = new TranscodeStatusInfo(
            ItemId: item.Id,
            Status: "ready",
            ProgressPercentage: 100,
            Message: "Done",
            EstimatedTimeRemaining: "Done",
            LastUpdatedAtUtc: DateTime.UtcNow);
        transcodeStatuses[item.Id] = directStatus;
        db.SaveTranscodeStatus(directStatus);
        return false;
    }

    if (transcodeStatuses.TryGetValue(item.Id, out var existing))
    {
        if (existing.Status == "ready" || existing.Status == "transcoding")
        {
            return false;
        }
    }

    var queuedStatus = new TranscodeStatusInfo(
        ItemId: item.Id,
        Status: "queued",
        ProgressPercentage: 0,
        Message: "Queued",
        EstimatedTimeRemaining: "Waiting",
        LastUpdatedAtUtc: DateTime.UtcNow);
    transcodeStatuses[item.Id] = queuedStatus;
    db.SaveTranscodeStatus(queuedStatus);

    // The per-item semaphore is taken before the global gate, so a second task for the same item
    // waits without holding a shared permit. If an item is queued twice, the second task runs
    // after the first and, if the first finished the playlist, only records ready.
    var itemLock = transcodeLocks.GetOrAdd(item.Id, _ => new SemaphoreSlim(1, 1));

    // The caller does not await this task; its progress and outcome are reported only through
    // transcodeStatuses and the database.
    _ = Task.Run(async () =>
    {
        await itemLock.WaitAsync();
        await globalTranscodeGate.WaitAsync();
        try
        {
            // Checked again after waiting, because the item may have been deleted while queued;
            // its status is then removed instead of staying queued.
            if (!mediaItems.ContainsKey(item.Id))
            {
                transcodeStatuses.TryRemove(item.Id, out _);
                db.DeleteTranscodeStatus(item.Id);
                return;
            }

            // Checked again too: an earlier run may have finished this item's playlist while this
            // task waited.
            var currentHlsState = GetHlsState(hlsRootPath, item.Id);
            if (currentHlsState == "Ready")
            {
                var readyStatus = new TranscodeStatusInfo(
                    ItemId: item.Id,
                    Status: "ready",
                    ProgressPercentage: 100,
                    Message: "Done",
                    EstimatedTimeRemaining: "Done",
                    LastUpdatedAtUtc: DateTime.UtcNow);
                transcodeStatuses[item.Id] = readyStatus;
                db.SaveTranscodeStatus(readyStatus);
                return;
            }

            await RunTranscodeAsync(
                item: item,
                probe: probe,
                hlsRootPath: hlsRootPath,
                mediaItems: mediaItems,
                transcodeStatuses: transcodeStatuses,
                activeTranscodeProcesses: activeTranscodeProcesses,
                db: db);
        }
        finally
        {
            // Released in reverse order of acquisition, whether the transcode succeeded, failed or
            // threw.
            globalTranscodeGate.Release();
            itemLock.Release();
        }
    });

    return true;
}

/// <summary>
/// True once /transcodes/stop-all has cancelled the item: its transcode is then neither started,
/// retried nor marked failed.
/// </summary>
static bool IsTranscodeCancelled(ConcurrentDictionary<int, TranscodeStatusInfo> transcodeStatuses, int itemId)
{
    return transcodeStatuses.TryGetValue(itemId, out var status) && status.Status == "cancelled";
}

// Fallback duration from ffmpeg's stderr banner. 'ffmpeg -i' without an output file exits with an
// error, so the exit code is ignored and only the Duration line matters: 'Duration: 01:02:03.50'
// gives 3600 + 120 + 3.5 = 3723.5 seconds. Returns 0 when nothing matches or anything fails.
static async Task<double> GetMediaDurationAsync(string filePath)
{
    try
    {
        var psi = new ProcessStartInfo
        {
            FileName = GetToolPath("ffmpeg"),
            Arguments = $"-i {QuoteProcessArgument(filePath)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi);
        if (process == null) return 0;

        var stderr = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        var match = System.Text.RegularExpressions.Regex.Match(stderr, @"Duration:\s*(\d+):(\d+):(\d+\.?\d*)");
        if (match.Success)
        {
            var hours = int.Parse(match.Groups[1].Value);
            var mins = int.Parse(match.Groups[2].Value);
            var secs = double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            var totalSecs = hours * 3600 + mins * 60 + secs;
            return totalSecs;
        }
        return 0;
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Failed to get media duration for {filePath}: {ex.Message}");
        return 0;
    }
}

// Runs one item's transcode: reset the folder and master playlist, pick an encoder, run ffmpeg,
// and retry once with libx264 when a hardware encoder fails. It ends by storing ready or failed,
// or returns early leaving a cancelled status in place, or removes the status when the item is
// gone.
static async Task RunTranscodeAsync(
    MediaItem item,
    MediaProbeResult probe,
    string hlsRootPath,
    ConcurrentDictionary<int, MediaItem> mediaItems,
    ConcurrentDictionary<int, TranscodeStatusInfo> transcodeStatuses,
    ConcurrentDictionary<int, Process> activeTranscodeProcesses,
    Database db)
{
    if (!mediaItems.ContainsKey(item.Id))
    {
        transcodeStatuses.TryRemove(item.Id, out _);
        db.DeleteTranscodeStatus(item.Id);
        return;
    }

    var itemHlsPath = GetItemHlsPath(hlsRootPath, item.Id);
    Directory.CreateDirectory(itemHlsPath);

    // More than one audio stream switches to ffmpeg's variant naming, where %v is the variant
    // number: stream_0.m3u8 holds the video with the first audio track, stream_1.m3u8 and up hold
    // the other tracks.
    var hasMultipleAudioStreams = (probe.AudioStreams?.Count ?? 0) > 1;

    string playlistPath, segmentPattern, sentinelPath;

    if (hasMultipleAudioStreams)
    {
        playlistPath = Path.Combine(itemHlsPath, "stream_%v.m3u8");
        segmentPattern = Path.Combine(itemHlsPath, "stream_%v_%03d.ts");
        sentinelPath = Path.Combine(itemHlsPath, "stream_0.m3u8");   // Sentinel for stream 0
    }
    else
    {
        playlistPath = Path.Combine(itemHlsPath, "stream.m3u8");
        segmentPattern = Path.Combine(itemHlsPath, "segment_%03d.ts");
        sentinelPath = Path.Combine(itemHlsPath, "stream.m3u8");
    }

    var masterPlaylistPath = Path.Combine(itemHlsPath, "master.m3u8");

    // Clear all old transcode assets inside this item's folder before starting
    foreach (var file in Directory.GetFiles(itemHlsPath))
    {
        // Only files directly in the folder are removed. A leftover finished playlist would
        // otherwise make GetHlsState report Ready before the new run finishes.
        File.Delete(file);
    }

    // Pass 1: write the master manifest before any segment is produced.
    WriteHlsMasterPlaylist(masterPlaylistPath, probe);

    // Get media duration for progress calculation
    var durationSeconds = probe.DurationSeconds ?? 0;
    // Progress needs a duration; when the probe has none, ffmpeg's banner is parsed, and a result
    // of 0 keeps progress at 0 for the whole run.
    if (durationSeconds <= 0)
    {
        durationSeconds = await GetMediaDurationAsync(item.FilePath);
    }

    // The encoder list only shows what ffmpeg was built with, which need not work on this machine;
    // that is why a failed hardware run is retried below with libx264.
    var candidateEncoder = GetBestHardwareEncoderName();
    var selectedEncoder = candidateEncoder ?? "libx264";

    // A stop-all that arrived while this task waited on the semaphores ends it here, after the
    // folder was reset but before ffmpeg starts.
    if (IsTranscodeCancelled(transcodeStatuses, item.Id))
    {
        return;
    }

    var transcodingStatus = new TranscodeStatusInfo(
        ItemId: item.Id,
        Status: "transcoding",
        ProgressPercentage: 0,
        Message: $"Starting ({selectedEncoder})",
        EstimatedTimeRemaining: "Calculating...",
        LastUpdatedAtUtc: DateTime.UtcNow);
    transcodeStatuses[item.Id] = transcodingStatus;
    db.SaveTranscodeStatus(transcodingStatus);

    // Pass 2: FFmpeg writes playlists + segments.
    var (ok, error) = await RunHlsTranscodeAsync(
        item: item,
        probe: probe,
        segmentPattern: segmentPattern,
        playlistPath: playlistPath,
        sentinelPath: sentinelPath,
        durationSeconds: durationSeconds,
        encoderName: selectedEncoder,
        transcodeStatuses: transcodeStatuses,
        activeTranscodeProcesses: activeTranscodeProcesses,
        db: db);

    if (ok)
    {
        var readyStatus = new TranscodeStatusInfo(
            ItemId: item.Id,
            Status: "ready",
            ProgressPercentage: 100,
            Message: $"Ready ({selectedEncoder})",
            EstimatedTimeRemaining: "Done",
            LastUpdatedAtUtc: DateTime.UtcNow);
        transcodeStatuses[item.Id] = readyStatus;
        db.SaveTranscodeStatus(readyStatus);
        return;
    }

    // A run killed by stop-all exits non-zero; the cancelled status keeps it from being retried or
    // recorded as failed.
    if (IsTranscodeCancelled(transcodeStatuses, item.Id))
    {
        return;
    }

    if (!string.Equals(selectedEncoder, "libx264", StringComparison.OrdinalIgnoreCase))
    {
        var retryingStatus = new TranscodeStatusInfo(
            ItemId: item.Id,
            Status: "transcoding",
            ProgressPercentage: 0,
            Message: $"Hardware failed ({selectedEncoder}), retrying with libx264",
            EstimatedTimeRemaining: "Retrying...",
            LastUpdatedAtUtc: DateTime.UtcNow,
            Error: error);
        transcodeStatuses[item.Id] = retryingStatus;
        db.SaveTranscodeStatus(retryingStatus);

        // The failed run's partial playlists and segments are removed so the retry's segment
        // numbering and the Ready check start fresh.
        foreach (var file in Directory.GetFiles(itemHlsPath))
        {
            File.Delete(file);
        }

        // Re-write the master manifest so the retry starts from a clean playlist.
        WriteHlsMasterPlaylist(masterPlaylistPath, probe);

        var (softwareOk, softwareError) = await RunHlsTranscodeAsync(
            item: item,
            probe: probe,
            segmentPattern: segmentPattern,
            playlistPath: playlistPath,
            sentinelPath: sentinelPath,
            durationSeconds: durationSeconds,
            encoderName: "libx264",
            transcodeStatuses: transcodeStatuses,
            activeTranscodeProcesses: activeTranscodeProcesses,
            db: db);

        if (softwareOk)
        {
            var readyStatus = new TranscodeStatusInfo(
                ItemId: item.Id,
                Status: "ready",
                ProgressPercentage: 100,
                Message: "Ready (libx264 fallback)",
                EstimatedTimeRemaining: "Done",
                LastUpdatedAtUtc: DateTime.UtcNow);
            transcodeStatuses[item.Id] = readyStatus;
            db.SaveTranscodeStatus(readyStatus);
            return;
        }

        if (IsTranscodeCancelled(transcodeStatuses, item.Id))
        {
            return;
        }

        var failedStatus = new TranscodeStatusInfo(
            ItemId: item.Id,
            Status: "failed",
            ProgressPercentage: 0,
            Message: "Hardware and software transcoding both failed",
            EstimatedTimeRemaining: null,
            LastUpdatedAtUtc: DateTime.UtcNow,
            Error: softwareError);
        transcodeStatuses[item.Id] = failedStatus;
        db.SaveTranscodeStatus(failedStatus);
        return;
    }

    var terminalFailedStatus = new TranscodeStatusInfo(
        ItemId: item.Id,
        Status: "failed",
        ProgressPercentage: 0,
        Message: "Software transcoding failed",
        EstimatedTimeRemaining: null,
        LastUpdatedAtUtc: DateTime.UtcNow,
        Error: error);
    transcodeStatuses[item.Id] = terminalFailedStatus;
    db.SaveTranscodeStatus(terminalFailedStatus);
}

// Starts ffmpeg with the built arguments, registers the process so stop-all and the delete routes
// can kill it, and turns its -progress output into status updates. Success needs exit code 0 and
// the sentinel playlist on disk.
static async Task<(bool Ok, string? Error)> RunHlsTranscodeAsync(
    MediaItem item,
    MediaProbeResult probe,
    string segmentPattern,
    string playlistPath,
    string sentinelPath,
    double durationSeconds,
    string encoderName,
    ConcurrentDictionary<int, TranscodeStatusInfo> transcodeStatuses,
    ConcurrentDictionary<int, Process> activeTranscodeProcesses,
    Database db)
{
    var args = BuildHlsFfmpegArguments(item.FilePath, segmentPattern, playlistPath, probe, encoderName);
    
    var psi = new ProcessStartInfo
    {
        FileName = GetToolPath("ffmpeg"),
        Arguments = args,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        StandardOutputEncoding = System.Text.Encoding.UTF8,
        StandardErrorEncoding = System.Text.Encoding.UTF8
    };

    try
    {
        using var process = Process.Start(psi);
        if (process == null)
        {
            return (false, "Failed to start ffmpeg.");
        }

        // Registered before output is read so the process can be killed while it runs; it is
        // removed again after exit or on exception.
        activeTranscodeProcesses[item.Id] = process;

        // stderr is drained on its own task while stdout is read line by line, so neither pipe can
        // fill up and stall ffmpeg.
        var stderrTask = process.StandardError.ReadToEndAsync();
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync()) != null)
        {
            if (!string.IsNullOrWhiteSpace(line) && line.Contains('='))
            {
                var parts = line.Split('=', 2);
                var key = parts[0].Trim();
                var val = parts[1].Trim();

                // ffmpeg's out_time_ms is in microseconds, hence the division by 1,000,000:
                // out_time_ms=1800000000 is 1800 s, which with a 3600 s duration gives 50%.
                // Progress is capped at 99.5 so that 100 only appears once the run is marked
                // ready.
                if (key == "out_time_ms" && long.TryParse(val, out var outTimeMs))
                {
                    var currentSeconds = outTimeMs / 1000000.0;
                    var progress = durationSeconds > 0 
                        ? Math.Clamp((currentSeconds / durationSeconds) * 100.0, 0, 99.5)
                        : 0;

                    var timeRemainingStr = GetEstimatedTimeRemaining(currentSeconds, durationSeconds);

                    var runningStatus = new TranscodeStatusInfo(
                        ItemId: item.Id,
                        Status: "transcoding",
                        ProgressPercentage: Math.Round(progress, 1),
                        Message: $"Transcoding {Math.Round(progress, 1)}% ({encoderName})",
                        EstimatedTimeRemaining: timeRemainingStr,
                        LastUpdatedAtUtc: DateTime.UtcNow);
                    // Every progress line is written to memory and to the database, so the status
                    // route and a restarted server both see the latest value.
                    transcodeStatuses[item.Id] = runningStatus;
                    db.SaveTranscodeStatus(runningStatus);
                }
                else if (key == "progress" && val == "end")
                {
                    // progress=end marks ffmpeg's last progress block; WaitForExitAsync below then
                    // collects the exit code.
                    break;
                }
            }
        }

        await process.WaitForExitAsync();
        activeTranscodeProcesses.TryRemove(item.Id, out _);

        var stderr = await stderrTask;

        if (process.ExitCode != 0)
        {
            return (false, $"ffmpeg failed ({encoderName}) exit code {process.ExitCode}: {stderr}");
        }

        if (!File.Exists(sentinelPath))
        {
            return (false, $"Playlist was not created using {encoderName}.");
        }

        return (true, null);
    }
    catch (Exception ex)
    {
        activeTranscodeProcesses.TryRemove(item.Id, out _);
        return (false, $"{encoderName} exception: {ex.Message}");
    }
}

// Builds one ffmpeg command line. When container, video and resolution would allow direct play and
// only the audio does not, video is copied and only audio re-encoded; otherwise video is scaled
// and re-encoded at 30 fps with the chosen encoder. Both paths encode every audio track as AAC
// stereo, 48 kHz, 192k and share the HLS options.
static string BuildHlsFfmpegArguments(
    string inputPath,
    string segmentPattern,
    string playlistPath,
    MediaProbeResult probe,
    string? encoderOverride = null)
{
    var container = probe.Container?.ToLowerInvariant() ?? string.Empty;
    var videoCodec = probe.VideoCodec?.ToLowerInvariant() ?? string.Empty;
    var audioCodec = probe.AudioCodec?.ToLowerInvariant() ?? string.Empty;
    var width = probe.Width ?? 0;
    var height = probe.Height ?? 0;

    // Same checks as GetPlaybackDecision, so the copy path here matches the transcode_audio_only
    // mode reported there.
    var containerOk = new[] { "mov", "mp4", "m4v" }.Any(x => container.Contains(x));
    var videoOk = new[] { "h264", "hevc" }.Contains(videoCodec);
    var audioOk = string.IsNullOrWhiteSpace(audioCodec) || new[] { "aac", "ac3", "eac3" }.Contains(audioCodec);
    var resolutionOk = width <= 3840 && height <= 2160;

    // Streams are put in index order to match WriteHlsMasterPlaylist, which numbers its
    // stream_{i}.m3u8 entries the same way.
    var audioStreams = (probe.AudioStreams ?? new List<AudioStreamInfo>())
        .OrderBy(x => x.Index)
        .ToList();

    var encoder = string.IsNullOrWhiteSpace(encoderOverride) ? "libx264" : encoderOverride!;
    var isMultiAudio = audioStreams.Count > 1;
    var hlsFlags = isMultiAudio
        ? "independent_segments+split_by_time"
        : "independent_segments";

    // Six-second segments numbered from 0 (segment_000.ts), every segment kept in the playlist
    // (list size 0), progress as key=value lines on stdout for RunHlsTranscodeAsync, and -nostats
    // to keep the periodic stats line off stderr.
    var hlsArgsList = new List<string>
    {
        "-start_number", "0",
        "-hls_time", "6",
        "-hls_list_size", "0",
        "-hls_flags", hlsFlags,
        "-f", "hls",
        "-hls_segment_filename", QuoteProcessArgument(segmentPattern),
        "-progress", "pipe:1",
        "-nostats"
    };

    if (isMultiAudio)
    {
        // Variant 0 pairs the video with the first audio track and each further track becomes an
        // audio-only variant: three tracks give "v:0,a:0 a:1 a:2", producing stream_0, stream_1
        // and stream_2.m3u8.
        var varStreamMap = new List<string> { "v:0,a:0" };
        for (var i = 1; i < audioStreams.Count; i++)
        {
            varStreamMap.Add($"a:{i}");
        }
        hlsArgsList.AddRange(new[] { "-var_stream_map", $"\"{string.Join(" ", varStreamMap)}\"" });
    }

    // The playlist path is the output file and must come last, after every input and codec option.
    hlsArgsList.Add(QuoteProcessArgument(playlistPath));

    if (containerOk && videoOk && !audioOk && resolutionOk)
    {
        var copyArgsList = new List<string>
        {
            "-y",
            "-avoid_negative_ts", "make_zero",
            "-i", QuoteProcessArgument(inputPath),
            "-map", "0:v:0"
        };

        if (audioStreams.Count > 0)
        {
            foreach (var stream in audioStreams)
            {
                copyArgsList.Add("-map");
                // IndexOf gives the stream's position among the audio streams, which is what 0:a:N
                // selects, not ffprobe's global stream index.
                copyArgsList.Add($"0:a:{audioStreams.IndexOf(stream)}");
            }
        }
        else
        {
            copyArgsList.Add("-map");
            // The trailing '?' makes the audio mapping optional, so a file without audio does not
            // fail.
            copyArgsList.Add("0:a?");
        }

        copyArgsList.AddRange(new[]
        {
            "-sn",
            "-dn",
            "-c:v", "copy"
        });

        // Per-output-stream options (-c:a:0, -c:a:1, ...) let each track get its own language tag,
        // in the same order as the maps above.
        if (audioStreams.Count > 0)
        {
            for (var i = 0; i < audioStreams.Count; i++)
            {
                var lang = NormalizeLanguageTagForFfmpeg(audioStreams[i].Language);
                copyArgsList.AddRange(new[]
                {
                    $"-c:a:{i}", "aac",
                    $"-ac:a:{i}", "2",
                    $"-ar:a:{i}", "48000",
                    $"-b:a:{i}", "192k",
                    $"-metadata:s:a:{i}", $"language={lang}"
                });
            }
        }
        else
        {
            copyArgsList.AddRange(new[]
            {
                "-c:a", "aac",
                "-ac", "2",
                "-ar", "48000",
                "-b:a", "192k"
            });
        }

        copyArgsList.AddRange(hlsArgsList);

        return string.Join(" ", copyArgsList);
    }

    var fullTranscodeArgsList = new List<string>
    {
        "-y",
        "-avoid_negative_ts", "make_zero",
        "-i", QuoteProcessArgument(inputPath),
        "-map", "0:v:0"
    };

    if (audioStreams.Count > 0)
    {
        foreach (var stream in audioStreams)
        {
            fullTranscodeArgsList.Add("-map");
            fullTranscodeArgsList.Add($"0:a:{audioStreams.IndexOf(stream)}");
        }
    }
    else
    {
        fullTranscodeArgsList.Add("-map");
        fullTranscodeArgsList.Add("0:a?");
    }

    // GOP 180 at 30 fps is 6 seconds, equal to -hls_time, and -sc_threshold 0 stops scene-cut
    // keyframes, so each segment starts on a keyframe; -sn and -dn drop subtitle and data streams.
    fullTranscodeArgsList.AddRange(new[]
    {
        "-sn",
        "-dn",
        // Scale down to at most 1920x1080 (never up), keeping the aspect ratio and even dimensions.
        "-vf", "\"scale='min(1920,iw)':'min(1080,ih)':force_original_aspect_ratio=decrease,scale=trunc(iw/2)*2:trunc(ih/2)*2\"",
        "-r", "30",
        "-c:v", encoder,
        "-preset", "veryfast",
        "-profile:v", "high",
        "-level:v", "4.1",
        "-pix_fmt", "yuv420p",
        "-g", "180",
        "-keyint_min", "180",
        "-sc_threshold", "0"
    });

    if (audioStreams.Count > 0)
    {
        for (var i = 0; i < audioStreams.Count; i++)
        {
            var lang = NormalizeLanguageTagForFfmpeg(audioStreams[i].Language);
            fullTranscodeArgsList.AddRange(new[]
            {
                $"-c:a:{i}", "aac",
                $"-ac:a:{i}", "2",
                $"-ar:a:{i}", "48000",
                $"-b:a:{i}", "192k",
                $"-metadata:s:a:{i}", $"language={lang}"
            });
        }
    }
    else
    {
        fullTranscodeArgsList.AddRange(new[]
        {
            "-c:a", "aac",
            "-ac", "2",
            "-ar", "48000",
            "-b:a", "192k"
        });
    }

    fullTranscodeArgsList.AddRange(hlsArgsList);

    return string.Join(" ", fullTranscodeArgsList);
}

/// <summary>
/// Trims and lower-cases a language tag, keeping only letters, digits and hyphens.
/// Empty / null inputs collapse to `und`.
/// </summary>
static string NormalizeLanguageTagForFfmpeg(string? language)
{
    if (string.IsNullOrWhiteSpace(language))
    {
        return "und";
    }
    // ' en-US ' becomes 'en-us' and 'eng' stays 'eng'; a tag made only of symbols such as '??'
    // filters to empty and becomes 'und'.
    var trimmed = language.Trim().ToLowerInvariant();
    var primary = new string(trimmed.Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray());
    if (!string.IsNullOrWhiteSpace(primary))
    {
        return primary;
    }
    return "und";
}

/// <summary>
/// Writes the HLS master.m3u8 manifest. For titles with audio streams it adds
/// EXT-X-MEDIA:TYPE=AUDIO entries keyed by language.
/// </summary>
static void WriteHlsMasterPlaylist(string masterPlaylistPath, MediaProbeResult probe)
{
    var audioStreams = (probe.AudioStreams ?? new())
        .OrderBy(x => x.Index)
        .ToList();

    var sb = new System.Text.StringBuilder();
    sb.AppendLine("#EXTM3U");
    sb.AppendLine("#EXT-X-VERSION:6");
    sb.AppendLine();

    // Several tracks: one EXT-X-MEDIA entry per track in index order, with URIs from stream_1.m3u8
    // onward matching the var_stream_map variants BuildHlsFfmpegArguments creates, and one variant
    // line for stream_0.m3u8 that references the group.
    if (audioStreams.Count > 1)
    {
        for (var i = 0; i < audioStreams.Count; i++)
        {
            var lang = NormalizeLanguageTagForFfmpeg(audioStreams[i].Language);
            var name = LanguageDisplayName(lang);
            if (i == 0)
            {
                // First stream is the default rendition, without its own URI.
                sb.AppendLine($"#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"audio\",LANGUAGE=\"{lang}\",NAME=\"{name}\",DEFAULT=YES,AUTOSELECT=YES,CHANNELS=\"2\"");
            }
            else
            {
                sb.AppendLine($"#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"audio\",LANGUAGE=\"{lang}\",NAME=\"{name}\",DEFAULT=NO,AUTOSELECT=YES,CHANNELS=\"2\",URI=\"stream_{i}.m3u8\"");
            }
        }
        sb.AppendLine();
        sb.AppendLine("#EXT-X-STREAM-INF:BANDWIDTH=4000000,CODECS=\"avc1.640028,mp4a.40.2\",AUDIO=\"audio\"");
        sb.AppendLine("stream_0.m3u8");
    }
    else if (audioStreams.Count == 1)
    {
        // One track: the audio lives in stream.m3u8 together with the video, so the group entry
        // carries only language, name and defaults.
        var lang = NormalizeLanguageTagForFfmpeg(audioStreams[0].Language);
        var name = LanguageDisplayName(lang);
        sb.AppendLine($"#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"audio\",LANGUAGE=\"{lang}\",NAME=\"{name}\",DEFAULT=YES,AUTOSELECT=YES,CHANNELS=\"2\"");
        sb.AppendLine();
        sb.AppendLine("#EXT-X-STREAM-INF:BANDWIDTH=4000000,CODECS=\"avc1.640028,mp4a.40.2\",AUDIO=\"audio\"");
        sb.AppendLine("stream.m3u8");
    }
    else
    {
        // No audio stream list, as after a fallback probe: no AUDIO group and a single stream.m3u8
        // variant.
        sb.AppendLine("#EXT-X-STREAM-INF:BANDWIDTH=4000000,CODECS=\"avc1.640028,mp4a.40.2\"");
        sb.AppendLine("stream.m3u8");
    }

    // Overwrites any existing manifest. RunTranscodeAsync calls this before each ffmpeg run, so a
    // player can fetch master.m3u8 before the stream playlist it names exists.
    File.WriteAllText(masterPlaylistPath, sb.ToString());
}

/// <summary>Maps a 3-letter ISO 639-2 code to a human description for the HLS NAME attribute.</summary>
static string LanguageDisplayName(string lang) => lang switch
{
    "eng" or "en" => "English",
    "spa" or "es" => "Spanish",
    "fra" or "fre" or "fr" => "French",
    "deu" or "ger" or "de" => "German",
    "ita" or "it" => "Italian",
    "por" or "pt" => "Portuguese",
    "jpn" or "ja" => "Japanese",
    "kor" or "ko" => "Korean",
    "zho" or "chi" or "zh" => "Chinese",
    "ara" or "ar" => "Arabic",
    "rus" or "ru" => "Russian",
    "hin" or "hi" => "Hindi",
    "nld" or "nl" => "Dutch",
    "pol" or "pl" => "Polish",
    "swe" or "sv" => "Swedish",
    "nor" or "no" => "Norwegian",
    "dan" or "da" => "Danish",
    "fin" or "fi" => "Finnish",
    "tur" or "tr" => "Turkish",
    "und" => "Unknown",
    _ => lang is { Length: > 0 } l
        ? char.ToUpperInvariant(l[0]) + l[1..]
        : "Unknown"
};

// Runs ffmpeg -encoders and returns the first H.264 hardware encoder found, checked in the order
// videotoolbox, nvenc, qsv, amf; null when none is listed or ffmpeg cannot run. The match is a
// plain substring search over stdout and stderr together.
static string? GetBestHardwareEncoderName()
{
    try
    {
        var psi = new ProcessStartInfo
        {
            FileName = GetToolPath("ffmpeg"),
            Arguments = "-hide_banner -encoders",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };

        using var process = Process.Start(psi);
        if (process == null)
        {
            return null;
        }

        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            return null;
        }

        var output = stdout + "\n" + stderr;
        if (output.Contains("h264_videotoolbox", StringComparison.OrdinalIgnoreCase))
        {
            return "h264_videotoolbox";
        }

        if (output.Contains("h264_nvenc", StringComparison.OrdinalIgnoreCase))
        {
            return "h264_nvenc";
        }

        if (output.Contains("h264_qsv", StringComparison.OrdinalIgnoreCase))
        {
            return "h264_qsv";
        }

        if (output.Contains("h264_amf", StringComparison.OrdinalIgnoreCase))
        {
            return "h264_amf";
        }

        return null;
    }
    catch
    {
        return null;
    }
}

// Names the tools subfolder for this machine: macOS tells arm64 from x64, while Windows and Linux
// get x64 names whatever the architecture, and other systems get 'unknown'.
static string? GetRuntimeIdentifier()
{
    if (OperatingSystem.IsMacOS())
    {
        return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "osx-arm64" : "osx-x64";
    }
    if (OperatingSystem.IsWindows()) return "win-x64";
    if (OperatingSystem.IsLinux()) return "linux-x64";
    return "unknown";
}

// Search order for a bundled tool: tools/{rid}/ under the app base, working and executable
// directories, then a per-user cache on Windows or Linux; the first existing file wins. Otherwise
// the bare name is returned so Process.Start resolves it through the PATH.
static string GetToolPath(string toolName)
{
    var ridFolder = GetRuntimeIdentifier();
    var executableName = OperatingSystem.IsWindows() ? toolName + ".exe" : toolName;

    // 1. App content directory, working directory or executable directory
    var roots = new[] {
        AppContext.BaseDirectory,
        System.IO.Directory.GetCurrentDirectory(),
        Path.GetDirectoryName(System.Environment.ProcessPath) ?? ""
    };

    foreach (var root in roots)
    {
        var path = Path.Combine(root, "tools", ridFolder!, executableName);
        if (File.Exists(path)) return path;
    }

    // 2. Centralized app cache for Windows
    if (OperatingSystem.IsWindows())
    {
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var cacheRoot = Path.Combine(localAppData, "HomeStream Server", "tools", ridFolder!, executableName);
        if (File.Exists(cacheRoot)) return cacheRoot;
    }

    // 3. Linux: XDG data dir
    if (OperatingSystem.IsLinux())
    {
        // XDG_DATA_HOME when set, else ~/.local/share, following the XDG base directory
        // convention.
        var dataHome = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME")
            ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
        var linuxCache = Path.Combine(dataHome, "homestream-server", "tools", ridFolder!, executableName);
        if (File.Exists(linuxCache)) return linuxCache;
    }

    // 4. Fall back to system PATH
    return toolName;
}

// Estimates from media time left, not from encoding speed. 5400 s total with 1200 s done leaves
// 4200 s, which prints '~1h 10m'; 90 s left prints '~1m 30s'.
static string GetEstimatedTimeRemaining(double currentSeconds, double durationSeconds)
{
    if (durationSeconds <= 0 || currentSeconds <= 0)
    {
        return "Calculating...";
    }

    var remainingSeconds = Math.Max(0, durationSeconds - currentSeconds);
    var ts = TimeSpan.FromSeconds(remainingSeconds);

    if (ts.TotalHours >= 1)
    {
        return $"~{((int)ts.TotalHours)}h {ts.Minutes}m";
    }
    if (ts.TotalMinutes >= 1)
    {
        return $"~{ts.Minutes}m {ts.Seconds}s";
    }
    return $"~{ts.Seconds}s";
}

// Returns the existing item for this path in this library, compared case-insensitively, or
// creates, stores and persists a new one with the next id. Each call scans all items, so a scan
// costs files times items comparisons.
static MediaItem UpsertMediaItemForFile(
    int libraryId,
    string fullPath,
    ConcurrentDictionary<int, MediaItem> mediaItems,
    int[] nextItemIdBox,
    Database db)
{
    var existing = mediaItems.Values.FirstOrDefault(x =>
        x.LibraryId == libraryId &&
        string.Equals(x.FilePath, fullPath, StringComparison.OrdinalIgnoreCase));

    if (existing is not null)
    {
        return existing;
    }

    var newId = Interlocked.Increment(ref nextItemIdBox[0]);
    var mediaItem = new MediaItem(
        Id: newId,
        LibraryId: libraryId,
        FileName: Path.GetFileName(fullPath),
        FilePath: fullPath,
        Extension: Path.GetExtension(fullPath),
        ScannedAtUtc: DateTime.UtcNow);

    mediaItems[newId] = mediaItem;
    db.SaveMediaItem(mediaItem);
    return mediaItem;
}

// Removes the item found by library and path from all three dictionaries, the database, its HLS
// folder and its thumbnail; an unknown path does nothing.
static void RemoveMediaItemByPath(
    int libraryId,
    string fullPath,
    ConcurrentDictionary<int, MediaItem> mediaItems,
    ConcurrentDictionary<int, MediaProbeResult> mediaProbes,
    ConcurrentDictionary<int, TranscodeStatusInfo> transcodeStatuses,
    string hlsRootPath,
    string thumbnailsRootPath,
    Database db)
{
    var existing = mediaItems.Values.FirstOrDefault(x =>
        x.LibraryId == libraryId &&
        string.Equals(x.FilePath, fullPath, StringComparison.OrdinalIgnoreCase));

    if (existing is null)
    {
        return;
    }

    mediaItems.TryRemove(existing.Id, out _);
    mediaProbes.TryRemove(existing.Id, out _);
    transcodeStatuses.TryRemove(existing.Id, out _);
    db.DeleteMediaItem(existing.Id);
    db.DeleteProbe(existing.Id);
    db.DeleteTranscodeStatus(existing.Id);

    var itemHlsPath = GetItemHlsPath(hlsRootPath, existing.Id);
    if (Directory.Exists(itemHlsPath))
    {
        Directory.Delete(itemHlsPath, recursive: true);
    }

    var thumbnailPath = GetItemThumbnailPath(thumbnailsRootPath, existing.Id);
    if (File.Exists(thumbnailPath))
    {
        File.Delete(thumbnailPath);
    }
}

// Walks the library folder recursively for the six supported extensions, first removing items
// whose files are gone, then adding items for new files. Paths compare case-insensitively, so a
// file renamed only in case keeps its item. A missing folder makes the scan do nothing.
static void ScanLibrary(
    MediaLibrary library,
    ConcurrentDictionary<int, MediaItem> mediaItems,
    ConcurrentDictionary<int, MediaProbeResult> mediaProbes,
    ConcurrentDictionary<int, TranscodeStatusInfo> transcodeStatuses,
    string hlsRootPath,
    string thumbnailsRootPath,
    int[] nextItemIdBox,
    Database db)
{
    if (!Directory.Exists(library.Path))
    {
        return;
    }

    var supportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".mov", ".m4v", ".avi", ".wmv"
    };

    var files = Directory
        .EnumerateFiles(library.Path, "*.*", SearchOption.AllDirectories)
        .Where(path => supportedExtensions.Contains(Path.GetExtension(path)))
        .ToList();

    var currentFileSet = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
    var currentItems = mediaItems.Values
        .Where(x => x.LibraryId == library.Id)
        .ToList();

    foreach (var item in currentItems)
    {
        if (!currentFileSet.Contains(item.FilePath))
        {
            RemoveMediaItemByPath(
                libraryId: library.Id,
                fullPath: item.FilePath,
                mediaItems: mediaItems,
                mediaProbes: mediaProbes,
                transcodeStatuses: transcodeStatuses,
                hlsRootPath: hlsRootPath,
                thumbnailsRootPath: thumbnailsRootPath!,
                db: db);
        }
    }

    foreach (var fullPath in files)
    {
        UpsertMediaItemForFile(
            libraryId: library.Id,
            fullPath: fullPath,
            mediaItems: mediaItems,
            nextItemIdBox: nextItemIdBox,
            db: db);
    }
}

/// <summary>
/// Outcome of AuthorizePlaybackAccess; the playback routes copy Error, RequiresPairing and
/// RequiresPro into their JSON body and use StatusCode as the HTTP status.
/// </summary>
record PlaybackAccessResult(
    bool Allowed,
    int StatusCode,
    string? Error,
    bool RequiresPairing,
    bool RequiresPro);

/// <summary>
/// Result of ProbeMediaItem. Success with a Probe can still carry an Error note when the probe is
/// an extension-based guess.
/// </summary>
record ProbeResult(
    bool Success,
    MediaProbeResult? Probe,
    string? Error);
