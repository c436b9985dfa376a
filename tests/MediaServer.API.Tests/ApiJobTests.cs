/*
 * Checks the API end to end over HTTP through the ApiServer helper, which starts and restarts the
 * server, creates sample videos in MediaDir, creates a library, pairs devices and waits for
 * transcodes. Each test builds its own fixtures and asserts on status codes and JSON fields.
 * Several tests restart the server midway to show that libraries, items, probes, pairing codes,
 * Pro flags and interrupted transcodes come back. Device credentials travel as deviceId and
 * authToken query parameters or body fields, taken from PairAsync.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace MediaServer.API.Tests;

/// <summary>One test for each API job (A1–A14), against the API started as its own process.</summary>
public sealed class ApiJobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test method, so every test gets its own
    /// ApiServer, and Dispose tears it down afterwards.
    /// </summary>
    private readonly ApiServer _api = new();

    public void Dispose() => _api.Dispose();

    [Fact]
    public async Task A1_StartListensOnBothPortsAndCountsFollowTheData()
    {
        await _api.StartAsync();
        // Accepts any server certificate so the HTTPS port can be reached no matter who issued the
        // server's certificate.
        using var https = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        Assert.Equal(HttpStatusCode.OK, (await https.GetAsync("https://localhost:8443/health")).StatusCode);

        // The files exist before the library is created, so its scan finds both: one library, two
        // items, and none probed yet, since creating a library does not probe.
        _api.MakeVideo("a.mp4");
        _api.MakeVideo("b.avi", "mpeg4", "mp3");
        await _api.CreateLibraryAsync();
        var root = await _api.GetJsonAsync("/");
        Assert.Equal("running", root.GetProperty("status").GetString());
        Assert.Equal(1, root.GetProperty("libraryCount").GetInt32());
        Assert.Equal(2, root.GetProperty("mediaItemCount").GetInt32());
        Assert.Equal(0, root.GetProperty("probedItemCount").GetInt32());
        Assert.False(root.GetProperty("hasProAccess").GetBoolean());

        // Pro access is reported per device: false before unlocking, true after, and a wrong token
        // reads as false rather than an error.
        var token = await _api.PairAsync("tv-1");
        Assert.False((await _api.GetJsonAsync($"/?deviceId=tv-1&authToken={token}")).GetProperty("hasProAccess").GetBoolean());
        await _api.SendAsync(HttpMethod.Post, "/pro/unlock", new { deviceId = "tv-1", authToken = token, unlocked = true });
        Assert.True((await _api.GetJsonAsync($"/?deviceId=tv-1&authToken={token}")).GetProperty("hasProAccess").GetBoolean());
        Assert.False((await _api.GetJsonAsync("/?deviceId=tv-1&authToken=wrong")).GetProperty("hasProAccess").GetBoolean());
    }

    [Fact]
    public async Task A2_DiagnosticsShowTheCertificateAndLocalAddresses()
    {
        await _api.StartAsync();
        var diagnostics = await _api.GetJsonAsync("/diagnostics");
        var certificate = diagnostics.GetProperty("certificate");
        Assert.Equal("CN=HomeStreamServer", certificate.GetProperty("subject").GetString());
        Assert.Contains("127.0.0.1", certificate.GetProperty("sanRaw").GetString());
        Assert.Contains("localhost", certificate.GetProperty("sanRaw").GetString());
        Assert.True(DateTime.Parse(certificate.GetProperty("notAfter").GetString()!) > DateTime.Now.AddDays(300));
        Assert.True(certificate.GetProperty("hasPrivateKey").GetBoolean());
        Assert.Contains("127.0.0.1", diagnostics.GetProperty("network").GetProperty("localIpv4Addresses").EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public async Task A3_MaxTranscodesAcceptsOneToFiveAndWarnsAboveThree()
    {
        await _api.StartAsync();
        // A fresh server reports 2 concurrent transcodes.
        Assert.Equal(2, (await _api.GetJsonAsync("/settings")).GetProperty("maxConcurrentTranscodes").GetInt32());

        var (status, body) = await _api.SendAsync(HttpMethod.Put, "/settings/max-transcodes?value=4");
        Assert.Equal(200, status);
        // The warning appears only strictly above 3: value 4 gets the text, value 3 gets a JSON
        // null.
        Assert.Equal("Setting above 3 may affect server performance.", body.GetProperty("warning").GetString());
        (status, body) = await _api.SendAsync(HttpMethod.Put, "/settings/max-transcodes?value=3");
        Assert.Equal(JsonValueKind.Null, body.GetProperty("warning").ValueKind);
        Assert.Equal(3, (await _api.GetJsonAsync("/settings")).GetProperty("maxConcurrentTranscodes").GetInt32());

        // Both sides of the 1 to 5 range are refused with 400, and the check afterwards shows the
        // stored value stays 3.
        foreach (var refused in new[] { 0, 6 })
        {
            (status, body) = await _api.SendAsync(HttpMethod.Put, $"/settings/max-transcodes?value={refused}");
            Assert.Equal(400, status);
            Assert.Equal("Max concurrent transcodes must be between 1 and 5.", body.GetProperty("error").GetString());
        }
        Assert.Equal(3, (await _api.GetJsonAsync("/settings")).GetProperty("maxConcurrentTranscodes").GetInt32());
    }

    [Fact]
    public async Task A4_PairingCodeSurvivesRestartAndGivesAToken()
    {
        await _api.StartAsync();
        var code = (await _api.GetJsonAsync("/pairing")).GetProperty("pairingCode").GetString();
        // A six-character code drawn from a restricted character set.
        Assert.Matches("^[A-HJ-NP-Z2-9]{6}$", code);
        // The code is read on the server itself: asked through a network address, it is refused.
        var networkAddress = (await _api.GetJsonAsync("/diagnostics")).GetProperty("network").GetProperty("localIpv4Addresses").EnumerateArray().Select(x => x.GetString()).First(x => !x!.StartsWith("127."));
        Assert.Equal(HttpStatusCode.Forbidden, (await _api.Client.GetAsync($"http://{networkAddress}:5076/pairing")).StatusCode);
        await _api.RestartAsync();
        // The same code comes back after a restart, so the code is stored rather than regenerated
        // at start.
        Assert.Equal(code, (await _api.GetJsonAsync("/pairing")).GetProperty("pairingCode").GetString());

        // Spaces around both the device id and the code are trimmed: " tv-1 " is stored as "tv-1".
        var (status, body) = await _api.SendAsync(HttpMethod.Post, "/pairing/complete", new { deviceId = " tv-1 ", pairingCode = " " + code + " " });
        Assert.Equal(200, status);
        Assert.Equal("tv-1", body.GetProperty("deviceId").GetString());
        // The token is 64 uppercase hexadecimal characters.
        Assert.Matches("^[0-9A-F]{64}$", body.GetProperty("authToken").GetString());
    }

    [Fact]
    public async Task A5_HeartbeatUpdatesLastSeenAndRefusesAWrongToken()
    {
        await _api.StartAsync();
        var token = await _api.PairAsync("tv-1");
        var before = (await _api.GetJsonAsync("/devices"))[0];
        Assert.Equal("tv-1", before.GetProperty("deviceId").GetString());
        // PairAsync registers the device under the name Living room, which the heartbeat below
        // changes.
        Assert.Equal("Living room", before.GetProperty("deviceName").GetString());

        // A short pause makes sure the heartbeat's last-seen time is strictly later than the
        // pairing time.
        await Task.Delay(20);
        var (status, body) = await _api.SendAsync(HttpMethod.Post, "/devices/heartbeat", new { deviceId = "tv-1", deviceName = "Bedroom", authToken = token });
        Assert.Equal(200, status);
        var after = (await _api.GetJsonAsync("/devices"))[0];
        Assert.True(after.GetProperty("lastSeenAtUtc").GetDateTime() > before.GetProperty("lastSeenAtUtc").GetDateTime());
        Assert.Equal("Bedroom", after.GetProperty("deviceName").GetString());
        // A heartbeat updates the name and last-seen time but keeps the original pairing time.
        Assert.Equal(before.GetProperty("pairedAtUtc").GetDateTime(), after.GetProperty("pairedAtUtc").GetDateTime());

        (status, _) = await _api.SendAsync(HttpMethod.Post, "/devices/heartbeat", new { deviceId = "tv-1", deviceName = "Bedroom", authToken = "0000" });
        // A wrong token gives 401, while an empty one is rejected earlier as a bad request with
        // 400.
        Assert.Equal(401, status);
        (status, _) = await _api.SendAsync(HttpMethod.Post, "/devices/heartbeat", new { deviceId = "tv-1", deviceName = "Bedroom", authToken = "" });
        Assert.Equal(400, status);
    }

    [Fact]
    public async Task A6_ProFlagChangesOnlyThroughItsChecks()
    {
        await _api.StartAsync();
        var token = await _api.PairAsync("tv-1");
        // Local helper that reads the stored Pro flag through the license endpoint with the valid
        // token.
        async Task<bool> IsPro() => (await _api.GetJsonAsync($"/devices/tv-1/license?authToken={token}")).GetProperty("isProAuthorized").GetBoolean();

        var (status, body) = await _api.SendAsync(HttpMethod.Post, "/devices/pro-unlock", new { deviceId = "tv-1", deviceName = "TV", authToken = token, proKey = "not-the-key" });
        Assert.Equal(400, status);
        Assert.Equal("Invalid Pro key.", body.GetProperty("error").GetString());
        (status, _) = await _api.SendAsync(HttpMethod.Post, "/devices/pro-unlock", new { deviceId = "tv-1", deviceName = "TV", authToken = "wrong", proKey = "not-the-key" });
        // With a wrong token and a bad key the answer is 401, not the key error, so the token is
        // checked before the key.
        Assert.Equal(401, status);
        (status, _) = await _api.SendAsync(HttpMethod.Post, "/pro/unlock", new { deviceId = "tv-1", authToken = token, unlocked = false });
        // unlocked set to false is refused rather than treated as a lock, and the flag stays off.
        Assert.Equal(400, status);
        Assert.False(await IsPro());

        (status, _) = await _api.SendAsync(HttpMethod.Post, "/pro/unlock", new { deviceId = "tv-1", authToken = token, unlocked = true });
        Assert.Equal(200, status);
        Assert.True(await IsPro());
        (status, _) = await _api.SendAsync(HttpMethod.Post, "/pro/lock", new { deviceId = "tv-1", authToken = "wrong" });
        Assert.Equal(401, status);
        // A refused lock leaves the flag on; only the valid token turns it off.
        Assert.True(await IsPro());
        (status, _) = await _api.SendAsync(HttpMethod.Post, "/pro/lock", new { deviceId = "tv-1", authToken = token });
        Assert.Equal(200, status);
        Assert.False(await IsPro());

        (status, _) = await _api.SendAsync(HttpMethod.Get, "/devices/tv-1/license?authToken=wrong");
        Assert.Equal(401, status);
    }

    [Fact]
    public async Task A7_LibraryScanFollowsTheFolderAndDeleteIsForGood()
    {
        await _api.StartAsync();
        _api.MakeVideo("a.mp4");
        _api.MakeVideo("b.avi", "mpeg4", "mp3");
        // The text file sits in the folder to show that the scan takes only video files.
        File.WriteAllText(Path.Combine(_api.MediaDir, "notes.txt"), "not a video");
        var id = await _api.CreateLibraryAsync();
        Assert.Equal("Films", (await _api.GetJsonAsync("/libraries"))[0].GetProperty("name").GetString());
        var items = await _api.GetJsonAsync($"/libraries/{id}/items");
        // Items come back ordered by file name.
        Assert.Equal(new[] { "a.mp4", "b.avi" }, items.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("fileName").GetString()));

        File.Delete(Path.Combine(_api.MediaDir, "a.mp4"));
        Directory.CreateDirectory(Path.Combine(_api.MediaDir, "sub"));
        File.Copy(Path.Combine(_api.MediaDir, "b.avi"), Path.Combine(_api.MediaDir, "sub", "c.avi"));
        // A rescan drops the deleted file and picks up the copy in a subfolder, so scanning is
        // recursive; the count stays at 2.
        var (status, scan) = await _api.SendAsync(HttpMethod.Post, $"/libraries/{id}/scan");
        Assert.Equal(200, status);
        Assert.Equal(2, scan.GetProperty("itemsAfter").GetInt32());
        items = await _api.GetJsonAsync($"/libraries/{id}/items");
        Assert.Equal(new[] { "b.avi", "c.avi" }, items.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("fileName").GetString()));

        (status, _) = await _api.SendAsync(HttpMethod.Delete, $"/libraries/{id}");
        Assert.Equal(200, status);
        // The restart shows the delete reached storage: no libraries, no items, and the old id's
        // items answer 404.
        await _api.RestartAsync();
        Assert.Equal(0, (await _api.GetJsonAsync("/libraries")).GetArrayLength());
        Assert.Equal(0, (await _api.GetJsonAsync("/items")).GetArrayLength());
        (status, _) = await _api.SendAsync(HttpMethod.Get, $"/libraries/{id}/items");
        Assert.Equal(404, status);
    }

    [Fact]
    public async Task A8_ProbeReadsStreamsWithFfprobeAndFallsBackToTheExtensionWithout()
    {
        await _api.StartAsync();
        _api.MakeVideo("b.avi", "mpeg4", "mp3");
        var id = await _api.CreateLibraryAsync();
        var (status, result) = await _api.SendAsync(HttpMethod.Post, $"/libraries/{id}/probe-all");
        // The asserted 320x240 size and 7.5 to 8.5 second duration are what MakeVideo produces
        // without size and seconds arguments.
        Assert.Equal(1, result.GetProperty("probed").GetInt32());
        var itemId = await _api.ItemIdAsync("b.avi");
        var probe = (await _api.GetJsonAsync($"/items/{itemId}")).GetProperty("probe");
        Assert.Equal("avi", probe.GetProperty("container").GetString());
        Assert.Equal("mpeg4", probe.GetProperty("videoCodec").GetString());
        Assert.Equal("mp3", probe.GetProperty("audioCodec").GetString());
        Assert.Equal(320, probe.GetProperty("width").GetInt32());
        Assert.Equal(240, probe.GetProperty("height").GetInt32());
        Assert.InRange(probe.GetProperty("durationSeconds").GetDouble(), 7.5, 8.5);
        Assert.True(probe.GetProperty("bitRate").GetInt64() > 0);
        Assert.Equal("mp3", probe.GetProperty("audioStreams")[0].GetProperty("codec").GetString());

        // Without ffprobe (a PATH holding only openssl) the probe comes from the extension.
        var bin = Directory.CreateDirectory(Path.Combine(_api.Root, "bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "openssl"), "/usr/bin/openssl");
        // With PATH narrowed to this folder, openssl can still be found but ffprobe cannot, which
        // the root endpoint reports as ffprobeAvailable false.
        await _api.RestartAsync(new Dictionary<string, string> { ["PATH"] = bin });
        Assert.False((await _api.GetJsonAsync("/")).GetProperty("ffprobeAvailable").GetBoolean());
        // Clearing the item's data removes the earlier ffprobe result, so the next probe must be
        // produced afresh.
        await _api.SendAsync(HttpMethod.Delete, $"/items/{itemId}/data");
        (status, probe) = await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/probe");
        Assert.Equal(200, status);
        // The fallback values come from the file extension, not the file: mpeg4 and libmp3lame for
        // .avi, a width of 1920 although the video is 320 wide, and no duration.
        Assert.Equal("mpeg4", probe.GetProperty("videoCodec").GetString());
        Assert.Equal("libmp3lame", probe.GetProperty("audioCodec").GetString());
        Assert.Equal(1920, probe.GetProperty("width").GetInt32());
        Assert.Equal(JsonValueKind.Null, probe.GetProperty("durationSeconds").ValueKind);
    }

    [Fact]
    public async Task A9_TranscodeGoesToReadyAndServesHls()
    {
        await _api.StartAsync();
        _api.MakeVideo("b.avi", "mpeg4", "mp3");
        var id = await _api.CreateLibraryAsync();
        var itemId = await _api.ItemIdAsync("b.avi");
        // Only b.avi is in the library, and the endpoint queues it, so the count is 1.
        var (status, queued) = await _api.SendAsync(HttpMethod.Post, $"/libraries/{id}/transcode-unsupported");
        Assert.Equal(200, status);
        Assert.Equal(1, queued.GetProperty("queued").GetInt32());

        var seen = new List<string>();
        // seen collects the statuses observed while waiting; the last one and the final result
        // must both be ready at 100 percent.
        var final = await _api.WaitForTranscodeAsync(itemId, seen);
        Assert.Equal("ready", final.GetProperty("status").GetString());
        Assert.Equal(100, final.GetProperty("progressPercentage").GetDouble());
        Assert.Equal("ready", seen[^1]);
        Assert.Equal("Ready", (await _api.GetJsonAsync($"/items/{itemId}/status")).GetProperty("hlsState").GetString());

        // A paired Pro device follows the playlists, which hand its credentials on, down to a segment.
        var token = await _api.PairAsync("tv-1");
        await _api.SendAsync(HttpMethod.Post, "/pro/unlock", new { deviceId = "tv-1", authToken = token, unlocked = true });
        var auth = $"deviceId=tv-1&authToken={token}";
        using var master = await _api.Client.GetAsync($"/hls/{itemId}/master.m3u8?{auth}");
        Assert.Equal("application/vnd.apple.mpegurl", master.Content.Headers.ContentType!.MediaType);
        // The newlines around each line check that the whole playlist line carries the device's
        // query string, so a player following the links keeps sending credentials down to the
        // segment.
        Assert.Contains($"\nstream.m3u8?{auth}\n", await master.Content.ReadAsStringAsync());
        var playlist = await _api.Client.GetStringAsync($"/hls/{itemId}/stream.m3u8?{auth}");
        Assert.Contains($"\nsegment_000.ts?{auth}\n", playlist);
        using var segment = await _api.Client.GetAsync($"/hls/{itemId}/segment_000.ts?{auth}");
        Assert.Equal("video/mp2t", segment.Content.Headers.ContentType!.MediaType);
        Assert.True((await segment.Content.ReadAsByteArrayAsync()).Length > 1000);
        // A file name that is not in the item's HLS output gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Client.GetAsync($"/hls/{itemId}/missing.ts?{auth}")).StatusCode);

        (status, _) = await _api.SendAsync(HttpMethod.Delete, $"/items/{itemId}/transcode");
        Assert.Equal(200, status);
        // Deleting the transcode removes the HLS output, so the state returns to Missing.
        Assert.Equal("Missing", (await _api.GetJsonAsync($"/items/{itemId}/status")).GetProperty("hlsState").GetString());

        // Stop-all cancels a queued transcode for good: it neither runs on nor turns to failed.
        (status, var started) = await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/transcode");
        Assert.True(started.GetProperty("started").GetBoolean());
        (status, _) = await _api.SendAsync(HttpMethod.Post, "/transcodes/stop-all");
        Assert.Equal(200, status);
        // The three-second wait gives a queued job time to start or fail if stop-all had not
        // cancelled it for good.
        await Task.Delay(3000);
        var stopped = await _api.GetJsonAsync($"/items/{itemId}/status");
        Assert.Equal("cancelled", stopped.GetProperty("transcodeStatus").GetProperty("status").GetString());
        Assert.Equal("Missing", stopped.GetProperty("hlsState").GetString());
    }

    [Fact]
    public async Task A10_ItemViewsCarryProbeHlsStateModeAndStatus()
    {
        await _api.StartAsync();
        _api.MakeVideo("b.avi", "mpeg4", "mp3");
        var id = await _api.CreateLibraryAsync();
        var itemId = await _api.ItemIdAsync("b.avi");
        var item = await _api.GetJsonAsync($"/items/{itemId}");
        // Before any probe the item has no probe data and its playback mode is unknown.
        Assert.Equal("unknown", item.GetProperty("playbackMode").GetString());
        Assert.Equal(JsonValueKind.Null, item.GetProperty("probe").ValueKind);

        await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/transcode");
        await _api.WaitForTranscodeAsync(itemId);
        item = (await _api.GetJsonAsync("/items"))[0];
        // A transcode on an unprobed item leaves probe data behind, and the finished item is
        // played by transcode.
        Assert.Equal("mpeg4", item.GetProperty("probe").GetProperty("videoCodec").GetString());
        Assert.Equal("Ready", item.GetProperty("hlsState").GetString());
        Assert.Equal("transcode", item.GetProperty("playbackMode").GetString());
        Assert.Equal("ready", item.GetProperty("transcodeStatus").GetProperty("status").GetString());
        // The item view's HLS URL carries no credentials, unlike the playback decision's URLs.
        Assert.Equal($"/hls/{itemId}/master.m3u8", (await _api.GetJsonAsync($"/items/{itemId}")).GetProperty("hlsUrl").GetString());

        // Deleting the data clears probe, transcode status and HLS output but keeps the item
        // itself.
        var (status, _) = await _api.SendAsync(HttpMethod.Delete, $"/items/{itemId}/data");
        Assert.Equal(200, status);
        item = await _api.GetJsonAsync($"/items/{itemId}");
        Assert.Equal(JsonValueKind.Null, item.GetProperty("probe").ValueKind);
        Assert.Equal(JsonValueKind.Null, item.GetProperty("transcodeStatus").ValueKind);
        Assert.Equal("Missing", item.GetProperty("hlsState").GetString());

        (status, _) = await _api.SendAsync(HttpMethod.Delete, $"/items/{itemId}");
        Assert.Equal(200, status);
        (status, _) = await _api.SendAsync(HttpMethod.Get, $"/items/{itemId}");
        Assert.Equal(404, status);
        // The restart shows the item deletion was stored, not just dropped from memory.
        await _api.RestartAsync();
        Assert.Equal(0, (await _api.GetJsonAsync("/items")).GetArrayLength());
    }

    [Fact]
    public async Task A11_CustomPosterWinsOverTheFfmpegFrame()
    {
        await _api.StartAsync();
        _api.MakeVideo("b.avi", "mpeg4", "mp3");
        var id = await _api.CreateLibraryAsync();
        var itemId = await _api.ItemIdAsync("b.avi");
        // With no probe yet there is no frame to serve, so the thumbnail is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Client.GetAsync($"/items/{itemId}/thumbnail")).StatusCode);

        await _api.SendAsync(HttpMethod.Post, $"/libraries/{id}/probe-all");
        using (var frame = await _api.Client.GetAsync($"/items/{itemId}/thumbnail"))
        {
            Assert.Equal("image/jpeg", frame.Content.Headers.ContentType!.MediaType);
            // The body must start with the two bytes the test expects of the generated frame.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await frame.Content.ReadAsByteArrayAsync())[..2]);
        }
        Assert.True((await _api.GetJsonAsync($"/items/{itemId}")).GetProperty("hasPoster").GetBoolean());

        var (status, _) = await _api.SendAsync(HttpMethod.Delete, $"/items/{itemId}/thumbnail");
        // After deleting the generated thumbnail the endpoint is 404 again, and regenerate reports
        // true.
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Client.GetAsync($"/items/{itemId}/thumbnail")).StatusCode);
        (status, var regenerated) = await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/thumbnail/regenerate");
        Assert.True(regenerated.GetProperty("thumbnail").GetBoolean());

        var poster = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // An image named after the video's base name and placed beside it is served byte for byte
        // as image/png, taking precedence over the generated frame.
        File.WriteAllBytes(Path.Combine(_api.MediaDir, "b.png"), poster);
        using var custom = await _api.Client.GetAsync($"/items/{itemId}/thumbnail");
        Assert.Equal("image/png", custom.Content.Headers.ContentType!.MediaType);
        Assert.Equal(poster, await custom.Content.ReadAsByteArrayAsync());
        (status, regenerated) = await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/thumbnail/regenerate");
        // With a custom poster present, regenerate answers with a string instead of the boolean
        // seen above.
        Assert.Equal("custom_thumbnail_present", regenerated.GetProperty("thumbnail").GetString());
    }

    [Fact]
    public async Task A12_PlaybackNeedsAPairedProDeviceThenDecidesAndStreams()
    {
        await _api.StartAsync();
        _api.MakeVideo("a.mp4");
        var id = await _api.CreateLibraryAsync();
        var itemId = await _api.ItemIdAsync("a.mp4");
        // Without any credentials the playback decision answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _api.Client.GetAsync($"/items/{itemId}/playback")).StatusCode);
        var token = await _api.PairAsync("tv-1");
        var auth = $"deviceId=tv-1&authToken={token}";
        var (status, refused) = await _api.SendAsync(HttpMethod.Get, $"/stream/direct/{itemId}?{auth}");
        // A paired device without Pro gets 403 with requiresPro set, rather than 401.
        Assert.Equal(403, status);
        Assert.True(refused.GetProperty("requiresPro").GetBoolean());
        await _api.SendAsync(HttpMethod.Post, "/pro/unlock", new { deviceId = "tv-1", authToken = token, unlocked = true });

        // With Pro but no probe, the decision asks for a probe first.
        Assert.Equal("probe_required", (await _api.GetJsonAsync($"/items/{itemId}/playback?{auth}")).GetProperty("mode").GetString());
        await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/probe");
        using (var started = await _api.Client.GetAsync($"/stream/hls/{itemId}/master.m3u8?{auth}"))
        {
            // Asking for the HLS master before a transcode exists answers 202 Accepted and starts
            // one.
            Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        }
        Assert.Equal("ready", (await _api.WaitForTranscodeAsync(itemId)).GetProperty("status").GetString());

        var decision = await _api.GetJsonAsync($"/items/{itemId}/playback?{auth}");
        // After the transcode is ready the mp4 is still played directly, and its URL carries the
        // device's credentials.
        Assert.Equal("direct", decision.GetProperty("mode").GetString());
        Assert.Equal($"/stream/direct/{itemId}?{auth}", decision.GetProperty("directUrl").GetString());

        using var ranged = new HttpRequestMessage(HttpMethod.Get, decision.GetProperty("directUrl").GetString());
        // The inclusive range 0 to 99 must return 206 with exactly 100 bytes.
        ranged.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 99);
        using var partial = await _api.Client.SendAsync(ranged);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("video/mp4", partial.Content.Headers.ContentType!.MediaType);
        Assert.Equal(100, (await partial.Content.ReadAsByteArrayAsync()).Length);

        // Redirects are not followed so the Location header can be checked: once ready, the stream
        // path points to the HLS path with the same query string.
        using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(ApiServer.BaseUrl) };
        using var redirect = await noRedirect.GetAsync($"/stream/hls/{itemId}/master.m3u8?{auth}");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal($"/hls/{itemId}/master.m3u8?{auth}", redirect.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task A13_RestartBringsBackTheDataAndResumesACutTranscode()
    {
        await _api.StartAsync();
        // A 120-second, 640x360 video makes the transcode last long enough to be interrupted by
        // the restart.
        _api.MakeVideo("long.avi", "mpeg4", "mp3", seconds: 120, size: "640x360");
        var id = await _api.CreateLibraryAsync();
        var itemId = await _api.ItemIdAsync("long.avi");
        await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/probe");
        var token = await _api.PairAsync("tv-1");
        await _api.SendAsync(HttpMethod.Post, "/pro/unlock", new { deviceId = "tv-1", authToken = token, unlocked = true });
        var code = (await _api.GetJsonAsync("/pairing")).GetProperty("pairingCode").GetString();

        await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/transcode");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 20 ms until progress reaches 10 percent, failing after 30 seconds.
        while ((await _api.GetJsonAsync($"/items/{itemId}/status")).GetProperty("transcodeStatus").GetProperty("progressPercentage").GetDouble() < 10)
        {
            Assert.True(DateTime.UtcNow < deadline, "transcode did not start");
            await Task.Delay(20);
        }
        // ffmpeg has written the first segments, yet the unfinished copy is not Ready, and asking again leaves it running.
        var (_, again) = await _api.SendAsync(HttpMethod.Post, $"/items/{itemId}/transcode");
        // A second request during the transcode reports the running job instead of restarting it,
        // and the partial output does not count as Ready.
        Assert.Equal("Missing", again.GetProperty("hlsState").GetString());
        Assert.Equal("transcoding", again.GetProperty("transcodeStatus").GetProperty("status").GetString());
        // While transcoding, the decision offers the stream path with the device's credentials.
        Assert.Equal($"/stream/hls/{itemId}/master.m3u8?deviceId=tv-1&authToken={token}", (await _api.GetJsonAsync($"/items/{itemId}/playback?deviceId=tv-1&authToken={token}")).GetProperty("transcodeUrl").GetString());
        // The restart cuts the running transcode midway.
        await _api.RestartAsync();

        var library = (await _api.GetJsonAsync("/libraries"))[0];
        Assert.Equal(id, library.GetProperty("id").GetInt32());
        Assert.Equal(_api.MediaDir, library.GetProperty("path").GetString());
        var item = await _api.GetJsonAsync($"/items/{itemId}");
        Assert.Equal("long.avi", item.GetProperty("fileName").GetString());
        Assert.Equal("mpeg4", item.GetProperty("probe").GetProperty("videoCodec").GetString());
        // The probe's audio stream list comes back after the restart with its codec intact.
        Assert.Equal("mp3", item.GetProperty("probe").GetProperty("audioStreams")[0].GetProperty("codec").GetString());
        // The cut transcode resumes on its own and reaches ready, after which no transcode is
        // counted as active.
        Assert.Equal("ready", (await _api.WaitForTranscodeAsync(itemId)).GetProperty("status").GetString());
        using var master = await _api.Client.GetAsync($"/hls/{itemId}/master.m3u8?deviceId=tv-1&authToken={token}");
        Assert.Equal(HttpStatusCode.OK, master.StatusCode);
        Assert.Equal(0, (await _api.GetJsonAsync("/")).GetProperty("activeTranscodeCount").GetInt32());
        // The pairing code and the device's Pro flag also come back after the restart.
        Assert.Equal(code, (await _api.GetJsonAsync("/pairing")).GetProperty("pairingCode").GetString());
        Assert.True((await _api.GetJsonAsync($"/devices/tv-1/license?authToken={token}")).GetProperty("isProAuthorized").GetBoolean());
    }

    [Fact]
    public async Task A14_DevelopmentServesSwagger()
    {
        await _api.StartAsync();
        // Outside the Development environment the Swagger document is not served.
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Client.GetAsync("/swagger/v1/swagger.json")).StatusCode);
        // Restarting with ASPNETCORE_ENVIRONMENT set to Development turns on the Swagger document
        // and UI, which must list the pairing completion path.
        await _api.RestartAsync(new Dictionary<string, string> { ["ASPNETCORE_ENVIRONMENT"] = "Development" });
        var document = await _api.GetJsonAsync("/swagger/v1/swagger.json");
        Assert.True(document.GetProperty("paths").TryGetProperty("/pairing/complete", out _));
        Assert.Contains("swagger-ui", await _api.Client.GetStringAsync("/swagger/index.html"));
    }
}
