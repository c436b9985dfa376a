using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MediaServer.Desktop;
using MediaServer.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MediaServer.Desktop.Tests.DesktopHarness))]
// The window drives the API on its fixed port 5076, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaServer.Desktop.Tests;

/// <summary>
/// The program's App on the headless platform, a fresh XDG_DATA_HOME for each test (which the API
/// that the window starts inherits), test videos made with ffmpeg, and ways to reach the window's
/// controls as a user would.
/// </summary>
public sealed class DesktopHarness : IDisposable
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public string Root { get; } = Directory.CreateTempSubdirectory("mediaserver-desktop-test-").FullName;
    public string MediaDir => Path.Combine(Root, "media");
    public string DataHome => Path.Combine(Root, "data");
    public HttpClient Api { get; } = new() { BaseAddress = new Uri("http://localhost:5076") };
    private readonly List<Window> _windows = new();

    public DesktopHarness()
    {
        Directory.CreateDirectory(MediaDir);
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // The public IP echo service is not reachable here: point it at a closed local port.
        Environment.SetEnvironmentVariable("MEDIASERVER_PUBLIC_IP_URL", "http://127.0.0.1:9/");
    }

    /// <summary>
    /// Shows a new main window and waits until it shows the API's pairing code and its opening
    /// refreshes are over, so that they overwrite no later status line.
    /// </summary>
    public async Task<MainWindow> OpenWindowAsync()
    {
        var window = new MainWindow();
        _windows.Add(window);
        window.Show();
        await Until(() => window.PairingText.Length == 6, 60);
        await Task.Delay(1500);
        await Until(() => window.StatusMessage.StartsWith("Refreshed at"));
        return window;
    }

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    public static async Task<bool> IsApiUpAsync()
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try { return (await client.GetAsync("http://localhost:5076/health")).IsSuccessStatusCode; }
        catch (Exception) { return false; }
    }

    public async Task<JsonElement> GetJsonAsync(string url) => await Api.GetFromJsonAsync<JsonElement>(url);

    public void MakeVideo(string fileName, string videoCodec = "libx264", string audioCodec = "aac")
        => TestMedia.MakeVideo(MediaDir, fileName, videoCodec, audioCodec);

    /// <summary>Creates a library through the Add Library card and selects it in the list.</summary>
    public static async Task<LibraryItemViewModel> CreateAndSelectLibraryAsync(MainWindow window, string name, string path)
    {
        window.FindControl<TextBox>("LibraryNameTextBox")!.Text = name;
        // What Browse's folder picker fills in.
        window.FindControl<TextBox>("LibraryPathTextBox")!.Text = path;
        Click(window, "Create Library");
        await Until(() => window.StatusMessage == $"Library '{name}' created.");
        var library = window.Libraries.Single(x => x.Name == name);
        window.FindControl<ListBox>("LibrariesListBox")!.SelectedItem = library;
        await Until(() => window.StatusMessage == $"Loaded items for '{name}'");
        return library;
    }

    public static Button Button(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is string text && text.Contains(content));

    public static void Click(Control root, string content) =>
        Button(root, content).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>Every text the window shows through a TextBlock.</summary>
    public static List<string> Texts(Control root)
    {
        Dispatcher.UIThread.RunJobs();
        return root.GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text ?? string.Empty).ToList();
    }

    public void Dispose()
    {
        foreach (var window in _windows) window.Close();
        Dispatcher.UIThread.RunJobs();
        // The next test's window must find port 5076 free.
        for (var i = 0; i < 150 && Task.Run(IsApiUpAsync).Result; i++) Thread.Sleep(100);
        Api.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
