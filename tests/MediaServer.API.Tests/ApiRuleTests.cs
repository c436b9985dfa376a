/*
 * Tests three API rules against a live server process that each test starts through its own
 * ApiServer: the pairing input checks and token replacement, the order of refusals on playback
 * routes (no pairing, wrong token, no Pro), and the direct-versus-transcode playback answer. Each
 * test calls StartAsync first, because the server only runs after that call. Dispose stops the
 * process and deletes the temporary folder. The last test starts the server with its own
 * XDG_DATA_HOME to check where the database and the HLS folder are placed.
 */
using Xunit;

namespace MediaServer.API.Tests;

/// <summary>The rules that the jobs rest on: pairing checks, the Pro gate and the playback decision.</summary>
public sealed class ApiRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own temporary folders
    /// and server process.
    /// </summary>
    private readonly ApiServer _api = new();

    /// <summary>
    /// Stops the server process and deletes its temporary root once the test ends.
    /// </summary>
    public void Dispose() => _api.Dispose();

    [Fact]
    public async Task PairingRefusesAMissingIdAMissingCodeAndAWrongCode()
    {
        await _api.StartAsync();
        var code = (await _api.GetJsonAsync("/pairing")).GetProperty("pairingCode").GetString()!;
        // Picks a six-letter code that always differs from the real one: if the server shows
        // AAAAAA, BBBBBB is sent instead, so the third case always reaches the wrong-code check.
        var wrong = code == "AAAAAA" ? "BBBBBB" : "AAAAAA";
        // Each request breaks one rule while its other fields stay valid, so the expected message
        // shows which check fired. The device id " " is not empty, so it shows that whitespace
        // alone counts as missing.
        foreach (var (request, error) in new (object, string)[]
        {
            (new { deviceId = " ", pairingCode = code }, "Device ID is required."),
            (new { deviceId = "tv-1", pairingCode = "" }, "Pairing code is required."),
            (new { deviceId = "tv-1", pairingCode = wrong }, "Invalid pairing code.")
        })
        {
            var (status, body) = await _api.SendAsync(HttpMethod.Post, "/pairing/complete", request);
            Assert.Equal(400, status);
            Assert.Equal(error, body.GetProperty("error").GetString());
        }
        // None of the refused attempts may have registered a device.
        Assert.Equal(0, (await _api.GetJsonAsync("/devices")).GetArrayLength());

        // Pairing again replaces the token: the old one stops working.
        var first = await _api.PairAsync("tv-1");
        var second = await _api.PairAsync("tv-1");
        Assert.NotEqual(first, second);
        // The first token is refused with 401 because the second pairing replaced it for the same
        // device id.
        var (heartbeat, _) = await _api.SendAsync(HttpMethod.Post, "/devices/heartbeat", new { deviceId = "tv-1", deviceName = "TV", authToken = first });
        Assert.Equal(401, heartbeat);
        (heartbeat, _) = await _api.SendAsync(HttpMethod.Post, "/devices/heartbeat", new { deviceId = "tv-1", deviceName = "TV", authToken = second });
        Assert.Equal(200, heartbeat);
    }

    [Fact]
    public async Task ProGateRefusesUnpairedWrongTokenAndNonProOnEveryPlaybackRoute()
    {
        await _api.StartAsync();
        _api.MakeVideo("a.mp4");
        await _api.CreateLibraryAsync();
        var itemId = await _api.ItemIdAsync("a.mp4");
        var token = await _api.PairAsync("tv-1");
        // Covers the playback decision, the direct stream, and both master playlist paths,
        // /stream/hls and /hls.
        foreach (var route in new[] { $"/items/{itemId}/playback", $"/stream/direct/{itemId}", $"/stream/hls/{itemId}/master.m3u8", $"/hls/{itemId}/master.m3u8" })
        {
            // Each route is called three times in order. Without credentials it gives 401 with the
            // pairing message. A wrong token gives 401 with requiresPairing. A valid token on a
            // device without Pro gives 403 with requiresPro.
            var (status, body) = await _api.SendAsync(HttpMethod.Get, route);
            Assert.Equal(401, status);
            Assert.Equal("Pairing is required.", body.GetProperty("error").GetString());
            (status, body) = await _api.SendAsync(HttpMethod.Get, $"{route}?deviceId=tv-1&authToken=wrong");
            Assert.Equal(401, status);
            Assert.True(body.GetProperty("requiresPairing").GetBoolean());
            (status, body) = await _api.SendAsync(HttpMethod.Get, $"{route}?deviceId=tv-1&authToken={token}");
            Assert.Equal(403, status);
            Assert.True(body.GetProperty("requiresPro").GetBoolean());
        }
        // An unknown item id gives 404 here, not the 403 that the same device got above, so the
        // item lookup decides before the Pro gate does.
        Assert.Equal(404, (await _api.SendAsync(HttpMethod.Get, $"/items/999/playback?deviceId=tv-1&authToken={token}")).Status);
    }

    [Fact]
    public async Task PlaybackDecisionFollowsCodecsAndTheHlsState()
    {
        await _api.StartAsync();
        _api.MakeVideo("a.mp4");
        // An avi file with mpeg4 video and mp3 audio, so both the container and the audio codec
        // fail direct play, as the reason asserted below shows.
        _api.MakeVideo("b.avi", "mpeg4", "mp3");
        // An mp4 file with H.264 video but mp3 audio, which leads to the transcode_audio_only
        // mode.
        _api.MakeVideo("c.mp4", "libx264", "libmp3lame");
        var id = await _api.CreateLibraryAsync();
        // Probes every file in the library before any playback decision is asked for.
        await _api.SendAsync(HttpMethod.Post, $"/libraries/{id}/probe-all");
        var token = await _api.PairAsync("tv-1");
        // Unlocks Pro for the paired device. Without this, every playback call would get the 403
        // seen in the previous test.
        await _api.SendAsync(HttpMethod.Post, "/pro/unlock", new { deviceId = "tv-1", authToken = token, unlocked = true });
        var auth = $"deviceId=tv-1&authToken={token}";
        int a = await _api.ItemIdAsync("a.mp4"), b = await _api.ItemIdAsync("b.avi"), c = await _api.ItemIdAsync("c.mp4");

        var avi = await _api.GetJsonAsync($"/items/{b}/playback?{auth}");
        Assert.Equal("transcode", avi.GetProperty("mode").GetString());
        Assert.Contains("container 'avi' is not in the direct-play allow list", avi.GetProperty("reason").GetString());
        Assert.Contains("audio codec 'mp3'", avi.GetProperty("reason").GetString());
        // A plain transcode decision links to the /stream/hls route and carries the same device
        // credentials.
        Assert.Equal($"/stream/hls/{b}/master.m3u8?{auth}", avi.GetProperty("transcodeUrl").GetString());
        Assert.Equal("transcode_audio_only", (await _api.GetJsonAsync($"/items/{c}/playback?{auth}")).GetProperty("mode").GetString());

        // A compatible mp4 plays directly only once its HLS copy is complete.
        var mp4 = await _api.GetJsonAsync($"/items/{a}/playback?{auth}");
        Assert.Equal("transcode", mp4.GetProperty("mode").GetString());
        Assert.Equal("transcoding is not yet complete", mp4.GetProperty("reason").GetString());
        // Queues a transcode for a.mp4 and waits until its status is neither queued nor
        // transcoding.
        await _api.SendAsync(HttpMethod.Post, $"/items/{a}/transcode");
        await _api.WaitForTranscodeAsync(a);
        Assert.Equal("direct", (await _api.GetJsonAsync($"/items/{a}/playback?{auth}")).GetProperty("mode").GetString());
        // forceTranscode overrides the direct answer, and its link uses the /hls route instead of
        // /stream/hls.
        var forced = await _api.GetJsonAsync($"/items/{a}/playback?{auth}&forceTranscode=true");
        Assert.Equal("transcode", forced.GetProperty("mode").GetString());
        Assert.Equal("forced transcoding for universal device compatibility", forced.GetProperty("reason").GetString());
        Assert.Equal($"/hls/{a}/master.m3u8?{auth}", forced.GetProperty("transcodeUrl").GetString());
    }

    [Fact]
    public async Task DataGoesUnderXdgDataHomeEvenBeforeThatFolderExists()
    {
        // A path two levels below Root that does not exist yet, so the server must create the
        // folders itself.
        var dataHome = Path.Combine(_api.Root, "new-user", "share");
        // This value replaces the XDG_DATA_HOME that StartAsync sets to DataHome, because
        // StartAsync applies the caller's dictionary last.
        await _api.StartAsync(new Dictionary<string, string> { ["XDG_DATA_HOME"] = dataHome });
        // The root endpoint reports the HLS folder, which is expected under the data home at
        // MediaServer/hls.
        Assert.Equal(Path.Combine(dataHome, "MediaServer", "hls"), (await _api.GetJsonAsync("/")).GetProperty("hlsRootPath").GetString());
        Assert.True(File.Exists(Path.Combine(dataHome, "MediaServer", "mediaserver.db")));
    }
}
