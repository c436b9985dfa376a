/*
 * Runs the built API as a child dotnet process for tests and gives them JSON helpers over HTTP.
 * StartAsync launches the API dll with XDG_DATA_HOME set to this instance's data folder, then
 * polls /health until the server answers. The request, pairing, library and transcode helpers all
 * need a server that StartAsync has started. Stop kills the process tree. RestartAsync starts a
 * new process over the same temporary root, so the data written before survives the restart.
 * Dispose stops the process, disposes the client and removes the temporary root.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using MediaServer.Tests;
using Xunit;

// Every test runs the API on its fixed ports 5076 and 8443, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaServer.API.Tests;

/// <summary>
/// Runs the built API as its own process with XDG_DATA_HOME in a fresh temporary folder, and
/// makes the test media with ffmpeg.
/// </summary>
public sealed class ApiServer : IDisposable
{
    /// <summary>
    /// The fixed address that the API listens on. Both the client and the health check use it, so
    /// only one server can run at a time.
    /// </summary>
    public const string BaseUrl = "http://localhost:5076";

    /// <summary>
    /// Null before StartAsync and after Stop. Stop checks it so that it does nothing when no server
    /// runs.
    /// </summary>
    private Process? _process;

    /// <summary>
    /// A new, uniquely named temporary folder for each instance. Dispose deletes it with everything
    /// inside.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("mediaserver-test-").FullName;
    public string DataHome => Path.Combine(Root, "data");
    public string MediaDir => Path.Combine(Root, "media");
    public HttpClient Client { get; } = new() { BaseAddress = new Uri(BaseUrl) };

    public ApiServer()
    {
        Directory.CreateDirectory(DataHome);
        Directory.CreateDirectory(MediaDir);
    }

    public static string ApiDll
    {
        get
        {
            // The trailing slash is trimmed so that Name gives the last folder of the test output
            // (the target framework) and Parent gives the configuration folder.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var configuration = output.Parent!.Name;
            var repo = output;
            while (!File.Exists(Path.Combine(repo.FullName, "MediaServer.sln"))) repo = repo.Parent!;
            // Uses the same configuration and framework folder names as the test build, so the API
            // must be built the same way as the tests.
            return Path.Combine(repo.FullName, "001_MediaServerAPI", "bin", configuration, output.Name, "MediaServer.API.dll");
        }
    }

    /// <summary>Starts the API and waits until /health answers.</summary>
    public async Task StartAsync(IDictionary<string, string>? environment = null)
    {
        // Uses the host that runs the tests when DOTNET_HOST_PATH is set, and otherwise dotnet
        // found on PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root
        };
        psi.ArgumentList.Add(ApiDll);
        // The server keeps its data under this instance's DataHome unless the caller's environment
        // overrides it below.
        psi.Environment["XDG_DATA_HOME"] = DataHome;
        // The public IP echo service is not reachable here: point it at a closed local port.
        psi.Environment["MEDIASERVER_PUBLIC_IP_URL"] = "http://127.0.0.1:9/";
        psi.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        // The caller's values go in last, so they replace any of the three defaults above.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) psi.Environment[key] = value;

        _process = Process.Start(psi)!;
        // Output is read and discarded. Reading both redirected streams keeps the child process
        // from blocking on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Polls every 200 ms for up to 60 seconds. If the process exits, the wait ends at once
        // with its exit code. Connection errors while the server is still starting are ignored.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (_process.HasExited) throw new InvalidOperationException($"API exited with {_process.ExitCode}");
            try
            {
                using var response = await Client.GetAsync("/health");
                if (response.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(200);
        }
        throw new TimeoutException("API did not answer /health");
    }

    public void Stop()
    {
        if (_process is null) return;
        // Kill throws InvalidOperationException when the process has already exited. That case is
        // ignored, and WaitForExit still runs.
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit();
        _process.Dispose();
        // Cleared so that a later Stop or Dispose does nothing.
        _process = null;
    }

    public async Task RestartAsync(IDictionary<string, string>? environment = null)
    {
        // Root and DataHome stay the same, so the restarted server reads what the previous one
        // wrote.
        Stop();
        await StartAsync(environment);
    }

    public string MakeVideo(string fileName, string videoCodec = "libx264", string audioCodec = "aac", int seconds = 8, string size = "320x240")
        => TestMedia.MakeVideo(MediaDir, fileName, videoCodec, audioCodec, seconds, size);

    public async Task<JsonElement> GetJsonAsync(string url)
    {
        using var response = await Client.GetAsync(url);
        // Fails the test on any non-success status, naming the URL and the status code, before the
        // body is parsed.
        Assert.True(response.IsSuccessStatusCode, $"GET {url}: {(int)response.StatusCode}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<(int Status, JsonElement Body)> SendAsync(HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        // When body is null, the request is sent with no content.
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement whose kind is Undefined. Clone copies the root
        // so the returned element does not depend on the parsed document.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Creates a library over MediaDir and returns its id.</summary>
    public async Task<int> CreateLibraryAsync(string name = "Films")
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "/libraries", new { name, path = MediaDir });
        Assert.Equal(201, status);
        return body.GetProperty("id").GetInt32();
    }

    public async Task<int> ItemIdAsync(string fileName)
    {
        var items = await GetJsonAsync("/items");
        // Single throws unless exactly one listed item has this file name.
        return items.EnumerateArray().Single(x => x.GetProperty("fileName").GetString() == fileName).GetProperty("id").GetInt32();
    }

    /// <summary>Pairs a device with the server's code and returns its token.</summary>
    public async Task<string> PairAsync(string deviceId)
    {
        // Reads the pairing code just before completing, so each call pairs with the code the
        // server shows at that moment.
        var code = (await GetJsonAsync("/pairing")).GetProperty("pairingCode").GetString();
        var (status, body) = await SendAsync(HttpMethod.Post, "/pairing/complete", new { deviceId, deviceName = "Living room", pairingCode = code });
        Assert.Equal(200, status);
        return body.GetProperty("authToken").GetString()!;
    }

    /// <summary>Polls the item's transcode status until it is no longer queued or transcoding.</summary>
    public async Task<JsonElement> WaitForTranscodeAsync(int itemId, List<string>? seen = null)
    {
        // Polls every 100 ms for up to 120 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline)
        {
            var status = (await GetJsonAsync($"/items/{itemId}/status")).GetProperty("transcodeStatus");
            // A null transcodeStatus counts as the state none, which also ends the wait.
            var state = status.ValueKind == JsonValueKind.Null ? "none" : status.GetProperty("status").GetString()!;
            // Records a state only when it differs from the last one recorded. For example,
            // queued, queued, transcoding, ready is kept as queued, transcoding, ready.
            if (seen != null && (seen.Count == 0 || seen[^1] != state)) seen.Add(state);
            if (state is not ("queued" or "transcoding")) return status;
            await Task.Delay(100);
        }
        throw new TimeoutException($"item {itemId} did not finish transcoding");
    }

    public void Dispose()
    {
        Stop();
        Client.Dispose();
        // Only IOException is ignored here, for example when a file under Root is still in use.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
