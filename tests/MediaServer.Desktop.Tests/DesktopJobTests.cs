/*
 * Drives the desktop app on Avalonia's headless platform through its controls, with one test for
 * each desktop job. Each test gets its own DesktopHarness, which supplies a fresh data folder,
 * test videos and an HTTP client for checking what the API holds afterwards. Most tests open a
 * MainWindow through the harness, which waits for the pairing code and the first refresh. They
 * then act through buttons, list selections and menus, and wait on the window's StatusMessage or
 * lists, because each action finishes asynchronously. The harness's Dispose closes the windows and
 * waits for port 5076 to be free, so the next test can start its own API.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using MediaServer.Desktop;
using Xunit;
using static MediaServer.Desktop.Tests.DesktopHarness;

namespace MediaServer.Desktop.Tests;

/// <summary>One test for each desktop job that the headless platform can run (D1–D8).</summary>
public sealed class DesktopJobTests : IDisposable
{
    /// <summary>
    /// One harness per test. Its constructor sets XDG_DATA_HOME for this process, and the API that
    /// the window starts inherits it.
    /// </summary>
    private readonly DesktopHarness _harness = new();

    public void Dispose() => _harness.Dispose();

    [AvaloniaFact]
    public async Task D1_AppShowsTheSplashThenTheMainWindow()
    {
        // OnExplicitShutdown keeps the lifetime from shutting down when the splash closes and the
        // main window takes its place.
        using var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // A second App under the desktop lifetime, as Program's start gives it.
        var app = new App { ApplicationLifetime = desktop };
        var started = Stopwatch.StartNew();
        // Called directly here, without a platform start loop.
        app.OnFrameworkInitializationCompleted();

        // Right after initialization, the splash is the main window and is visible.
        var splash = Assert.IsType<SplashWindow>(desktop.MainWindow);
        Assert.True(splash.IsVisible);
        Assert.Contains("HomeStream Server", Texts(splash));
        await Until(() => desktop.MainWindow is MainWindow, 10);
        // The main window must replace the splash no sooner than 2.5 seconds and no later than 6
        // seconds after initialization.
        Assert.InRange(started.Elapsed.TotalSeconds, 2.5, 6);
        Assert.False(splash.IsVisible);

        var window = (MainWindow)desktop.MainWindow!;
        // A six-character pairing code shows that the window has reached the API. The wait allows
        // up to 60 seconds for the API to start.
        await Until(() => window.PairingText.Length == 6, 60);
        window.Close();
    }

    [AvaloniaFact]
    public async Task D2_WindowStartsTheBundledApiAndStopsItOnClose()
    {
        // No API may answer on the port before the window opens, so the one that answers
        // afterwards must be the window's.
        Assert.False(await IsApiUpAsync());
        var window = await _harness.OpenWindowAsync();
        Assert.True(await IsApiUpAsync());
        // Finds dotnet processes whose /proc command line contains the api folder next to the test
        // binaries. This relies on /proc, so it works only on Linux.
        var bundled = Process.GetProcessesByName("dotnet")
            .Where(p => File.Exists($"/proc/{p.Id}/cmdline") && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Path.Combine(AppContext.BaseDirectory, "api")))
            .ToList();
        // Exactly one such process must exist.
        Assert.Single(bundled);

        window.Close();
        // Closing the window must end the API process it started within 15 seconds.
        await Until(() => bundled[0].HasExited, 15);
        Assert.False(await IsApiUpAsync());

        // An API that already runs is left alone when the window closes.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "api", "MediaServer.API.dll"));
        using var running = Process.Start(psi)!;
        try
        {
            // Task.Run keeps the blocking Result call off the UI thread's synchronization context
            // while Until pumps UI jobs.
            await Until(() => Task.Run(IsApiUpAsync).Result, 60);
            var second = await _harness.OpenWindowAsync();
            second.Close();
            // Gives the closed window a second to act before the test checks that the separately
            // started process still runs.
            await Task.Delay(1000);
            Assert.False(running.HasExited);
            Assert.True(await IsApiUpAsync());
        }
        finally { running.Kill(entireProcessTree: true); running.WaitForExit(); }
    }

    [AvaloniaFact]
    public async Task D3_HeaderShowsCountsPairingCodeVersionAndRefreshes()
    {
        var window = await _harness.OpenWindowAsync();
        // The code read from the API must appear among the window's texts.
        var code = (await _harness.GetJsonAsync("/pairing")).GetProperty("pairingCode").GetString()!;
        var texts = Texts(window);
        Assert.Contains(code, texts);
        // The exact header line for a fresh data folder, with no libraries, items or transcodes.
        Assert.Contains("Server running | Libraries: 0 | Items: 0 | Active transcodes: 0", texts);
        Assert.Contains("v1.0.0", texts);
        Assert.Contains("Auto refresh every 5 seconds", texts);
        // The HTTPS line must also carry the local http address.
        Assert.Contains(texts, t => t.StartsWith("HTTPS: https://") && t.Contains("http://localhost:5076"));

        _harness.MakeVideo("a.mp4");
        // The library is created through the API rather than the window, so only the Refresh click
        // can make it appear in the window.
        await _harness.Api.PostAsJsonAsync("/libraries", new { name = "Films", path = _harness.MediaDir });
        Click(window, "Refresh");
        // Waits until the header counts, the library list and a new "Refreshed at" status all
        // agree.
        await Until(() => Texts(window).Contains("Server running | Libraries: 1 | Items: 1 | Active transcodes: 0")
            && window.Libraries.Any(x => x.Name == "Films") && window.StatusMessage.StartsWith("Refreshed at"));
    }

    [AvaloniaFact]
    public async Task D4_AddLibraryCardCreatesALibraryAndListsItsVideos()
    {
        _harness.MakeVideo("a.mp4");
        _harness.MakeVideo("b.avi", "mpeg4", "mp3");
        var window = await _harness.OpenWindowAsync();

        // Both text boxes are still empty, so Create Library must stop with the required-fields
        // message.
        Click(window, "Create Library");
        await Until(() => window.StatusMessage == "Library name and path are required.");
        Assert.Contains("Library name and path are required.", Texts(window));

        var library = await CreateAndSelectLibraryAsync(window, "Films", _harness.MediaDir);
        Assert.Equal(_harness.MediaDir, library.Path);
        var libraries = window.FindControl<ListBox>("LibrariesListBox")!;
        Assert.Contains(_harness.MediaDir, libraries.GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text));
        // The window must list both files in this order, a.mp4 first.
        Assert.Equal(new[] { "a.mp4", "b.avi" }, window.LibraryItems.Select(x => x.FileName));
        var texts = Texts(window);
        Assert.Contains("a.mp4", texts);
        Assert.Contains("2 items loaded", texts);
        Assert.Contains($"Path: {_harness.MediaDir}", texts);
    }

    [AvaloniaFact]
    public async Task D5_LibraryActionsCallTheirEndpoints()
    {
        _harness.MakeVideo("b.avi", "mpeg4", "mp3");
        var window = await _harness.OpenWindowAsync();
        var library = await CreateAndSelectLibraryAsync(window, "Films", _harness.MediaDir);

        // Made after the library exists, so only the Scan below can find it.
        _harness.MakeVideo("c.mp4");
        Click(window, "Scan");
        await Until(() => window.StatusMessage == "Scan completed.");
        // b.avi plus the new c.mp4.
        Assert.Equal(2, window.LibraryItems.Count);
        // The 5-second auto refresh selects the library again, and the action's message stays.
        var shown = window.Libraries[0];
        // A new object at Libraries[0] shows that an auto refresh has rebuilt the list. The extra
        // second lets any status update from that refresh land before the message is checked.
        await Until(() => !ReferenceEquals(window.Libraries[0], shown), 10);
        var settled = DateTime.UtcNow.AddSeconds(1);
        await Until(() => DateTime.UtcNow > settled);
        Assert.Equal("Scan completed.", window.StatusMessage);

        Click(window, "Probe All");
        await Until(() => window.StatusMessage == "Probe all completed.");
        var avi = window.LibraryItems.Single(x => x.FileName == "b.avi");
        // The probe results as the window shows them, including the 8-second test video shown as
        // 0:08.
        Assert.Equal(("avi", "mpeg4", "mp3", "320x240", "0:08"), (avi.Container, avi.VideoCodec, avi.AudioCodec, avi.Resolution, avi.Duration));
        Assert.Contains("mpeg4", Texts(window));

        Click(window, "Transcode Needed");
        await Until(() => window.StatusMessage == "Queued unsupported items for transcoding.");
        // Waits up to 120 seconds for every item's raw status to read ready. Then the first card
        // must show the colour #22C55E.
        await Until(() => window.LibraryItems.All(x => x.RawStatus == "ready"), 120);
        Assert.Equal("#22C55E", window.LibraryItems[0].StatusColor);

        Click(window, "Delete Library");
        await Until(() => window.StatusMessage == "Library 'Films' deleted.");
        // Deleting clears both the library list and the item list, and the API holds no library
        // afterwards.
        Assert.Empty(window.Libraries);
        Assert.Empty(window.LibraryItems);
        Assert.Equal(0, (await _harness.GetJsonAsync("/libraries")).GetArrayLength());
    }

    [AvaloniaFact]
    public async Task D6_VideoActionsActOnTheirOwnItem()
    {
        _harness.MakeVideo("a.mp4");
        _harness.MakeVideo("b.avi", "mpeg4", "mp3");
        var window = await _harness.OpenWindowAsync();
        await CreateAndSelectLibraryAsync(window, "Films", _harness.MediaDir);
        var items = window.FindControl<ListBox>("ItemsListBox")!;
        var b = window.LibraryItems.Single(x => x.FileName == "b.avi");

        // A right-click on a card opens its context menu alone; Re-probe probes only its own item.
        var card = items.ContainerFromItem(b)!.GetVisualDescendants().OfType<Border>().First(x => x.ContextFlyout != null);
        var menu = (MenuFlyout)card.ContextFlyout!;
        // A point 20 by 10 inside the card, converted to window coordinates for the headless mouse
        // events.
        var point = card.TranslatePoint(new Point(20, 10), window)!.Value;
        window.MouseDown(point, MouseButton.Right);
        window.MouseUp(point, MouseButton.Right);
        await Until(() => menu.IsOpen);
        // The right-click must open only the menu and no dialog window, unlike a selection.
        Assert.Empty(window.OwnedWindows);
        var reprobe = menu.Items.OfType<MenuItem>().Single(x => (string?)x.Header == "Re-probe");
        // The menu item's Tag carries the id of the card's own item, b.avi.
        Assert.Equal(b.Id, reprobe.Tag);
        reprobe.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // The status line is set before the list is synced again.
        await Until(() => window.StatusMessage == $"Re-probed item {b.Id}." && window.LibraryItems.Any(x => x.VideoCodec == "mpeg4"));
        // Closes the menu so it does not stay open during the later steps.
        menu.Hide();
        Assert.Equal("mpeg4", window.LibraryItems.Single(x => x.FileName == "b.avi").VideoCodec);
        // a.mp4 was never probed in this test, so its codec stays empty, which shows that Re-probe
        // acted only on b.avi.
        Assert.Equal(string.Empty, window.LibraryItems.Single(x => x.FileName == "a.mp4").VideoCodec);

        // Clicking a card opens the action dialog; Re-transcode queues it, Remove from list removes it.
        items.SelectedItem = window.LibraryItems.Single(x => x.FileName == "b.avi");
        await Until(() => window.OwnedWindows.Count == 1);
        Click(window.OwnedWindows[0], "Re-transcode");
        await Until(() => window.StatusMessage == $"Queued re-transcode for item {b.Id}."
            && window.LibraryItems.Single(x => x.FileName == "b.avi").RawStatus != string.Empty);
        // Selecting a.mp4 opens a new dialog for that item.
        items.SelectedItem = window.LibraryItems.Single(x => x.FileName == "a.mp4");
        await Until(() => window.OwnedWindows.Count == 1);
        Click(window.OwnedWindows[0], "Remove from list");
        await Until(() => window.StatusMessage.StartsWith("Removed item") && window.LibraryItems.Count == 1);
        Assert.Equal(new[] { "b.avi" }, window.LibraryItems.Select(x => x.FileName));
        // The removal reaches the API as well, which now lists a single item.
        Assert.Equal(1, (await _harness.GetJsonAsync("/items")).GetArrayLength());
    }

    [AvaloniaFact]
    public async Task D7_MaxTranscodesSpinnerWarnsAboveThreeAndApplies()
    {
        var window = await _harness.OpenWindowAsync();
        // The window has exactly one spinner and one warning text, because Single fails otherwise.
        var spinner = window.GetLogicalDescendants().OfType<NumericUpDown>().Single();
        var warning = window.GetLogicalDescendants().OfType<TextBlock>().Single(x => x.Text == "⚠ May affect performance above 3");
        // The spinner starts at 2, and the warning is hidden at that value.
        Assert.Equal(2, spinner.Value);
        Assert.False(warning.IsVisible);

        spinner.Value = 4;
        // Runs pending UI jobs so the warning's visibility follows the new value before it is
        // checked.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(warning.IsVisible);
        Click(window, "Apply");
        await Until(() => window.StatusMessage == "Max concurrent transcodes set to 4.");
        // Apply must have stored the value in the API's settings.
        Assert.Equal(4, (await _harness.GetJsonAsync("/settings")).GetProperty("maxConcurrentTranscodes").GetInt32());
    }

    [AvaloniaFact]
    public async Task D8_FfmpegCardFollowsTheToolsFolderAndRemovesTheTools()
    {
        var window = await _harness.OpenWindowAsync();
        // With a fresh data folder, the card reports FFmpeg as missing and offers the download.
        Assert.Contains("✗ Not found — transcoding unavailable", Texts(window));
        Assert.True(Button(window, "Download FFmpeg").IsVisible);

        // The tools folder that the card checks, under the data home.
        var tools = Directory.CreateDirectory(Path.Combine(_harness.DataHome, "homestream-server", "tools", "linux-x64")).FullName;
        // Links the system ffmpeg and ffprobe into that folder so the card finds both after a
        // refresh.
        File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg"), "/usr/bin/ffmpeg");
        File.CreateSymbolicLink(Path.Combine(tools, "ffprobe"), "/usr/bin/ffprobe");
        Click(window, "Refresh");
        await Until(() => window.FfmpegStatusText == "✓ Installed");
        Assert.True(Button(window, "Remove FFmpeg").IsVisible);
        Assert.False(Button(window, "Download FFmpeg").IsVisible);

        Click(window, "Remove FFmpeg");
        await Until(() => window.OwnedWindows.Count == 1);
        // Confirms the removal in the dialog that Remove FFmpeg opens.
        Click(window.OwnedWindows[0], "Remove");
        await Until(() => window.StatusMessage == "FFmpeg removed. Transcoding is unavailable until reinstalled.", 10);
        // Removal deletes the links in the tools folder, while the system binary they pointed to
        // remains in place.
        Assert.Empty(Directory.GetFiles(tools));
        Assert.True(File.Exists("/usr/bin/ffmpeg"));
        Assert.Contains("✗ Not found — transcoding unavailable", Texts(window));
    }
}
