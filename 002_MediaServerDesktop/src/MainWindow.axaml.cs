/*
 * Main-window logic for a desktop client that drives a local media API and manages FFmpeg tools.
 * Library buttons send JSON or bodiless requests through _httpClient, then resync items or reload
 * everything, and report the outcome in StatusMessage instead of throwing. FFmpeg and FFprobe live
 * in a per-OS, per-architecture tools folder. A confirmation dialog gates both install and
 * removal; installs download on a background thread and feed progress properties that the view
 * binds to through PropertyChanged. Startup launches the bundled API before the first refresh, and
 * closing the window stops it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MediaServer.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Reads both boxes trimmed, with null treated as empty, and posts them as JSON to /libraries.
    /// Only on success are the inputs cleared and the lists reloaded. Every failure, including an
    /// error status, ends up as a status message, so nothing escapes this async void handler.
    /// </summary>
    private async void CreateLibrary_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var name = LibraryNameTextBox.Text?.Trim() ?? string.Empty;
            var path = LibraryPathTextBox.Text?.Trim() ?? string.Empty;
            // Whitespace-only input counts as missing, so a path of "  " stops here and no request
            // is sent.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path))
            {
                StatusMessage = "Library name and path are required.";
                return;
            }

            var request = new CreateLibraryRequest { Name = name, Path = path };
            using var response = await _httpClient.PostAsJsonAsync("/libraries", request);
            // The body is read before the status check so a server error text can be shown; when
            // that body is blank, the reason phrase is used instead.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body);
            }

            // The boxes are cleared only after a successful response, so a failed create keeps the
            // typed values for another try.
            LibraryNameTextBox.Text = string.Empty;
            LibraryPathTextBox.Text = string.Empty;
            await RefreshAllAsync();
            StatusMessage = $"Library '{name}' created.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Create library failed: {ex.Message}";
        }
    }

    private async void ScanLibrary_Click(object? sender, RoutedEventArgs e)
    {
        // Needs a selected library. It posts the scan action with no body, then resyncs only that
        // library's items before reporting success; any throw from either step becomes the failure
        // message.
        if (_selectedLibraryId == null) { StatusMessage = "Select a library first."; return; }
        try { await PostWithoutBodyAsync($"/libraries/{_selectedLibraryId.Value}/scan"); await SyncSelectedLibraryItemsAsync(_selectedLibraryId.Value); StatusMessage = "Scan completed."; }
        catch (Exception ex) { StatusMessage = $"Scan failed: {ex.Message}"; }
    }

    private async void ProbeAll_Click(object? sender, RoutedEventArgs e)
    {
        // Same flow as scan, but against the probe-all action of the selected library.
        if (_selectedLibraryId == null) { StatusMessage = "Select a library first."; return; }
        try { await PostWithoutBodyAsync($"/libraries/{_selectedLibraryId.Value}/probe-all"); await SyncSelectedLibraryItemsAsync(_selectedLibraryId.Value); StatusMessage = "Probe all completed."; }
        catch (Exception ex) { StatusMessage = $"Probe all failed: {ex.Message}"; }
    }

    private async void TranscodeUnsupported_Click(object? sender, RoutedEventArgs e)
    {
        // Same flow again; the message says items were queued, since this request starts
        // transcoding rather than finishing it.
        if (_selectedLibraryId == null) { StatusMessage = "Select a library first."; return; }
        try { await PostWithoutBodyAsync($"/libraries/{_selectedLibraryId.Value}/transcode-unsupported"); await SyncSelectedLibraryItemsAsync(_selectedLibraryId.Value); StatusMessage = "Queued unsupported items for transcoding."; }
        catch (Exception ex) { StatusMessage = $"Queue transcode failed: {ex.Message}"; }
    }

    private async void ReprobeItem_Click(object? sender, RoutedEventArgs e)
    {
        // Context-menu items carry the media item id in Tag as an int; any other sender or tag
        // type is ignored without a message.
        if (sender is not MenuItem { Tag: int itemId }) return;
        await ReprobeItemByIdAsync(itemId);
    }

    private async void RetranscodeItem_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: int itemId }) return;
        await RetranscodeItemByIdAsync(itemId);
    }

    private async void RemoveItemFromList_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: int itemId }) return;
        await RemoveItemFromListByIdAsync(itemId);
    }

    private async void DeleteLibrary_Click(object? sender, RoutedEventArgs e)
    {
        // Both the id and the SelectedLibrary object are required, because the name is captured
        // here for the final message before the selection is cleared.
        if (_selectedLibraryId == null || SelectedLibrary == null) { StatusMessage = "Select a library first."; return; }
        var id = _selectedLibraryId.Value;
        var libraryName = SelectedLibrary.Name;
        try
        {
            await DeleteAsync($"/libraries/{id}");
            // Selection and items are cleared before RefreshAllAsync, so nothing in the window
            // still points at the deleted library once the lists are rebuilt.
            _selectedLibraryId = null;
            SelectedLibrary = null;
            LibraryItems.Clear();
            await RefreshAllAsync();
            StatusMessage = $"Library '{libraryName}' deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete library failed: {ex.Message}";
        }
    }

    private async void UninstallFfmpeg_Click(object? sender, RoutedEventArgs e)
    {
        // Builds a modal confirmation dialog in code. Only the Remove button sets confirmed, so
        // closing by any other means leaves it false and nothing is removed.
        var dialog = new Window
        {
            Title = "Remove FFmpeg",
            Width = 400,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brush.Parse("#16161E"),
            SystemDecorations = SystemDecorations.BorderOnly,
            CanResize = false
        };

        var confirmed = false;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = "Remove FFmpeg & FFprobe?",
            FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = Avalonia.Media.Brush.Parse("#FFFFFF")
        });
        panel.Children.Add(new TextBlock
        {
            Text = "This will delete the ffmpeg and ffprobe binaries from the HomeStream Server tools folder. Transcoding will stop working until they are reinstalled.",
            FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse("#C0C0D0"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        var btnPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };

        var cancelBtn = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(16, 8) };
        var removeBtn = new Button
        {
            Content = "Remove",
            Padding = new Avalonia.Thickness(16, 8),
            Background = Avalonia.Media.Brush.Parse("#EF4444"),
            Foreground = Avalonia.Media.Brush.Parse("#FFFFFF")
        };

        cancelBtn.Click += (_, _) => dialog.Close();
        removeBtn.Click += (_, _) => { confirmed = true; dialog.Close(); };

        btnPanel.Children.Add(cancelBtn);
        btnPanel.Children.Add(removeBtn);
        panel.Children.Add(btnPanel);
        dialog.Content = panel;

        // ShowDialog completes once the dialog closes; by then confirmed tells which button was
        // pressed.
        await dialog.ShowDialog(this);

        if (!confirmed) return;

        try
        {
            // Stop any running ffmpeg processes via API first
            try { await _httpClient.PostAsync("/transcodes/stop-all", null); } catch { }

            // Wait briefly for processes to terminate
            await Task.Delay(1500);

            // Force kill any remaining ffmpeg/ffprobe processes run from the tools folder; other programs' copies run on
            var ffmpegProcesses = OperatingSystem.IsWindows() ? new[] { "ffmpeg", "ffprobe" } : new[] { "ffmpeg", "ffprobe" };
            // For each tool name, only processes whose main module path starts with the tools
            // folder are killed, together with their child trees. Errors reading a module or
            // killing a process are swallowed one process at a time, so one failure does not stop
            // the rest.
            foreach (var proc in ffmpegProcesses)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(proc))
                    {
                        try { if (p.MainModule?.FileName?.StartsWith(GetFfmpegToolsDir()) == true) p.Kill(entireProcessTree: true); } catch { }
                    }
                }
                catch { }
            }

            // Small delay to ensure handles are released
            await Task.Delay(500);

            // Now delete the files
            var toolsDir = GetFfmpegToolsDir();
            // Both the bare and the .exe names are tried on every OS, so one list covers the
            // Windows and Unix layouts; names that are absent are skipped.
            var filesToDelete = new[] { "ffmpeg", "ffprobe", "ffmpeg.exe", "ffprobe.exe" };
            foreach (var file in filesToDelete)
            {
                var path = Path.Combine(toolsDir, file);
                if (File.Exists(path)) File.Delete(path);
            }

            // The window is set to "not installed" directly instead of checking the disk again.
            CheckFfmpegStatus(false);
            StatusMessage = "FFmpeg removed. Transcoding is unavailable until reinstalled.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Remove failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Maps OS and process architecture to a runtime id. Any OS other than Windows or macOS is
    /// treated as Linux, and any architecture other than Arm64 as x64; for example, 64-bit Intel
    /// Linux gives linux-x64.
    /// </summary>
    private static string GetRuntimeId()
    {
        if (OperatingSystem.IsWindows())
            return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64
                ? "win-arm64" : "win-x64";
        if (OperatingSystem.IsMacOS())
            return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64
                ? "osx-arm64" : "osx-x64";
        return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64
            ? "linux-arm64" : "linux-x64";
    }

    /// <summary>
    /// Returns the runtime-id subfolder of a per-OS tools folder. Download, removal, the existence
    /// check and the process-kill filter all rely on this same path, so they stay consistent only
    /// while every one of them goes through this method.
    /// </summary>
    private string GetFfmpegToolsDir()
    {
        if (OperatingSystem.IsWindows())
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "HomeStream Server", "tools", GetRuntimeId());
        }
        if (OperatingSystem.IsLinux())
        {
            // When XDG_DATA_HOME is not set, the folder falls back to .local/share under the
            // user's home.
            var baseDir = Environment.GetEnvironmentVariable("XDG_DATA_HOME")
                          ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(baseDir, "homestream-server", "tools", GetRuntimeId());
        }
        // macOS bundle: under the app's base directory
        return Path.Combine(AppContext.BaseDirectory, "api", "tools", GetRuntimeId());
    }

    /// <summary>
    /// Both binaries must exist, with .exe appended only on Windows; a lone ffmpeg without ffprobe
    /// counts as not installed.
    /// </summary>
    private bool FfmpegExistsLocally()
    {
        var dir = GetFfmpegToolsDir();
        var ext = OperatingSystem.IsWindows() ? ".exe" : "";
        return File.Exists(Path.Combine(dir, "ffmpeg" + ext))
            && File.Exists(Path.Combine(dir, "ffprobe" + ext));
    }

    /// <summary>
    /// Does no checking itself. It sets the text, the colour and the two button flags from the
    /// argument, and the download and uninstall flags are always opposite to each other.
    /// </summary>
    private void CheckFfmpegStatus(bool available)
    {
        if (available)
        {
            FfmpegStatusText = "✓ Installed";
            FfmpegStatusColor = "#22C55E";
            IsFfmpegDownloadVisible = false;
            IsFfmpegUninstallVisible = true;
        }
        else
        {
            FfmpegStatusText = "✗ Not found — transcoding unavailable";
            FfmpegStatusColor = "#EF4444";
            IsFfmpegDownloadVisible = true;
            IsFfmpegUninstallVisible = false;
        }
    }

    /// <summary>
    /// Shows a licence-confirmation dialog. On confirm it enters the downloading state, runs the
    /// OS-specific installer on a background thread, then marks FFmpeg installed. A failure changes
    /// only the status text and colour, and the finally block always resets the progress fields.
    /// </summary>
    private async void DownloadFfmpeg_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new Window
        {
            Title = "About FFmpeg",
            Width = 480,
            Height = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brush.Parse("#16161E"),
            SystemDecorations = SystemDecorations.BorderOnly,
            CanResize = false
        };

        var confirmed = false;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = "FFmpeg & FFprobe",
            FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = Avalonia.Media.Brush.Parse("#FFFFFF")
        });
        panel.Children.Add(new TextBlock
        {
            Text = "FFmpeg and FFprobe are free, open-source tools that enable HomeStream Server to transcode video files for streaming to your devices — including format conversion, hardware acceleration, and multi-language audio support.",
            FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse("#C0C0D0"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Important: FFmpeg and FFprobe are not part of HomeStream Server and are not developed or distributed by us. Due to licensing requirements, you must choose to download and install them yourself. By clicking Download you confirm you accept the FFmpeg licence (LGPL/GPL) and are downloading it directly from the FFmpeg project.",
            FontSize = 12,
            Foreground = Avalonia.Media.Brush.Parse("#F59E0B"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        var btnPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };

        var cancelBtn = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(16, 8) };
        var downloadBtn = new Button
        {
            Content = "Download & Install",
            Padding = new Avalonia.Thickness(16, 8),
            Background = Avalonia.Media.Brush.Parse("#4A6CFF"),
            Foreground = Avalonia.Media.Brush.Parse("#FFFFFF")
        };

        cancelBtn.Click += (_, _) => dialog.Close();
        downloadBtn.Click += (_, _) => { confirmed = true; dialog.Close(); };

        btnPanel.Children.Add(cancelBtn);
        btnPanel.Children.Add(downloadBtn);
        panel.Children.Add(btnPanel);
        dialog.Content = panel;

        await dialog.ShowDialog(this);

        if (!confirmed) return;

        IsFfmpegDownloading = true;
        FfmpegDownloadProgress = 0;
        FfmpegDownloadProgressText = "Preparing...";

        // The Progress instance is created here, on the UI thread, so reports made from inside
        // Task.Run are posted back to that context before the bound properties change.
        var progress = new Progress<(double Percent, string Message)>(p =>
        {
            FfmpegDownloadProgress = p.Percent;
            FfmpegDownloadProgressText = p.Message;
        });

        try
        {
            var toolsDir = GetFfmpegToolsDir();
            // The folder is created before any installer runs, because extraction and copying
            // write straight into it.
            Directory.CreateDirectory(toolsDir);

            // Run download + extract on a background thread
            await Task.Run(async () =>
            {
                // The OS is chosen as in GetRuntimeId: anything that is neither Windows nor macOS
                // takes the Linux path.
                if (OperatingSystem.IsWindows())
                    await DownloadFfmpegWindowsAsync(toolsDir, progress);
                else if (OperatingSystem.IsMacOS())
                    await DownloadFfmpegMacOsAsync(toolsDir, progress);
                else
                    await DownloadFfmpegLinuxAsync(toolsDir, progress);
            });

            // This point is reached only if the background task finished without throwing; the
            // files are not checked on disk.
            CheckFfmpegStatus(true);
            StatusMessage = "FFmpeg downloaded and installed.";
        }
        catch (Exception ex)
        {
            // Only the text and colour change here; the visibility flags keep the values they had
            // before the attempt.
            FfmpegStatusText = "✗ Download failed";
            FfmpegStatusColor = "#EF4444";
            StatusMessage = $"FFmpeg download failed: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, hiding the progress UI and zeroing it for the next
            // attempt.
            IsFfmpegDownloading = false;
            FfmpegDownloadProgress = 0;
            FfmpegDownloadProgressText = string.Empty;
        }
    }

    /// <summary>
    /// The download fills 0–85% of the progress bar, and extraction is reported at 90%. Every
    /// archive entry whose file name is ffmpeg.exe or ffprobe.exe is written flat into the tools
    /// folder, with folder structure dropped and existing files overwritten, and the temporary zip
    /// is then deleted.
    /// </summary>
    private async Task DownloadFfmpegWindowsAsync(string toolsDir, IProgress<(double Percent, string Message)> progress)
    {
        // Windows: download a static build zip from GitHub (BtbN/FFmpeg-Builds)
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "winarm64-gpl" : "win64-gpl";
        var url = $"https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-{arch}.zip";
        // The temp name is fixed, so a file left by an earlier run is simply overwritten when
        // FileMode.Create opens it.
        var tempZip = Path.Combine(Path.GetTempPath(), "ffmpeg-hs-download.zip");

        await DownloadWithProgressAsync(url, tempZip, progress, 0, 85);

        progress.Report((90, "Extracting..."));
        using (var zip = System.IO.Compression.ZipFile.OpenRead(tempZip))
        {
            foreach (var entry in zip.Entries)
            {
                var fileName = Path.GetFileName(entry.FullName);
                if (fileName is "ffmpeg.exe" or "ffprobe.exe")
                {
                    entry.ExtractToFile(Path.Combine(toolsDir, fileName), overwrite: true);
                }
            }
        }
        File.Delete(tempZip);
        progress.Report((100, "Done."));
    }

    /// <summary>
    /// Downloads two separate archives, each owning a 45% slice of the progress bar: ffmpeg covers
    /// 0–45 and ffprobe 45–90, before the final 100. For example, i = 1 gives startPct 45 and
    /// endPct 90.
    /// </summary>
    private async Task DownloadFfmpegMacOsAsync(string toolsDir, IProgress<(double Percent, string Message)> progress)
    {
        // macOS: evermeet.cx serves single-binary zips per tool
        var tools = new[] { "ffmpeg", "ffprobe" };
        for (var i = 0; i < tools.Length; i++)
        {
            var tool = tools[i];
            var url = $"https://evermeet.cx/ffmpeg/getrelease/{tool}/zip";
            var tempZip = Path.Combine(Path.GetTempPath(), $"ffmpeg-hs-{tool}.zip");

            await DownloadWithProgressAsync(url, tempZip, progress, startPct: i * 45, endPct: (i + 1) * 45);

            progress.Report(((i + 1) * 45, $"Extracting {tool}..."));
            using (var zip = System.IO.Compression.ZipFile.OpenRead(tempZip))
            {
                // evermeet zip contains a single binary named ffmpeg or ffprobe
                var entry = zip.Entries.FirstOrDefault(e =>
                    e.Length > 0 && string.Equals(e.Name, tool, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                    entry.ExtractToFile(Path.Combine(toolsDir, tool), overwrite: true);
            }

            // The extracted file is given Unix execute permission before its temporary zip is
            // deleted.
            SetUnixExecutable(Path.Combine(toolsDir, tool));
            File.Delete(tempZip);
        }
        progress.Report((100, "Done."));
    }

    /// <summary>
    /// Downloads a tar.xz into 0–85% of the progress bar, then unpacks it with the external tar
    /// tool into a fresh temp folder. It copies both binaries into the tools folder, marks them
    /// executable, and deletes the temp folder and archive.
    /// </summary>
    private async Task DownloadFfmpegLinuxAsync(string toolsDir, IProgress<(double Percent, string Message)> progress)
    {
        // Linux: tar.xz from BtbN with static builds
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "linuxarm64-gpl" : "linux64-gpl";
        var url = $"https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-{arch}.tar.xz";
        var tempFile = Path.Combine(Path.GetTempPath(), "ffmpeg-hs-download.tar.xz");

        await DownloadWithProgressAsync(url, tempFile, progress, 0, 85);

        progress.Report((90, "Extracting..."));

        // Use tar to extract (available on all Linux distros)
        var extractDir = Path.Combine(Path.GetTempPath(), "ffmpeg-hs-extract");
        // Any leftover folder from an earlier run is removed, so the search below sees only this
        // archive's files.
        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
        Directory.CreateDirectory(extractDir);

        using var tarProcess = Process.Start(new ProcessStartInfo
        {
            FileName = "tar",
            ArgumentList = { "-xJf", tempFile, "-C", extractDir },
            UseShellExecute = false,
            RedirectStandardError = true
        });

        // A non-zero exit becomes an exception carrying tar's trimmed stderr, which
        // DownloadFfmpeg_Click then shows in the status line.
        if (tarProcess != null)
        {
            // stderr is read to its end, so that tar never waits on a full pipe.
            var tarError = await tarProcess.StandardError.ReadToEndAsync();
            // The wait comes after stderr has been drained, matching the order described in the
            // comment above.
            await tarProcess.WaitForExitAsync();
            if (tarProcess.ExitCode != 0) throw new Exception($"tar could not unpack the download: {tarError.Trim()}");
        }

        // Copy from extracted bin/ to tools dir
        Directory.CreateDirectory(toolsDir);
        var toolsToCopy = new[] { "ffmpeg", "ffprobe" };
        foreach (var tool in toolsToCopy)
        {
            // Searches every subfolder for files named exactly after the tool, and takes the first
            // whose path has no dot or whose file name equals the tool. A tool that is not found
            // is skipped.
            var src = Directory.GetFiles(extractDir, tool, SearchOption.AllDirectories).FirstOrDefault(f => !f.Contains(".") || Path.GetFileName(f) == tool);
            if (src != null)
            {
                var dst = Path.Combine(toolsDir, tool);
                File.Copy(src, dst, overwrite: true);
                // The permissions are set on the copied file in the tools folder, not on the temp
                // source.
                SetUnixExecutable(dst);
            }
        }

        Directory.Delete(extractDir, true);
        File.Delete(tempFile);
        progress.Report((100, "Done."));
    }

    /// <summary>
    /// Streams the response to disk in 64 KiB chunks, using ResponseHeadersRead so the whole body
    /// is never held in memory. The byte fraction is mapped into [startPct, endPct]; for example,
    /// with 0–85 and 50 MB of 100 MB received, it reports 42.5. Without a positive Content-Length,
    /// no progress is reported while downloading.
    /// </summary>
    private async Task DownloadWithProgressAsync(string url, string destFile, IProgress<(double Percent, string Message)> progress, double startPct, double endPct)
    {
        using var response = await _downloadClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        // An error status throws here, before the destination file is opened, so no file is
        // written for a failed request.
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength ?? -1L;
        long downloaded = 0;

        using var stream = await response.Content.ReadAsStreamAsync();
        using var fileStream = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536);

        // Each chunk is written before the next read, and only the bytes actually read go to disk.
        var buffer = new byte[65536];
        int read;

        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read));
            downloaded += read;

            if (total > 0)
            {
                var tp = startPct + ((double)downloaded / total * (endPct - startPct));
                progress.Report((tp, $"Downloading... {FormatBytes(downloaded)} / {FormatBytes(total)}"));
            }
        }
    }

    /// <summary>
    /// Grants read and write to the owner, plus read and execute to everyone, which matches mode
    /// 755; on Windows it does nothing.
    /// </summary>
    private static void SetUnixExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
    }

    /// <summary>
    /// Uses decimal units with one decimal place: 1_500_000 gives "1.5 MB", 1_000 gives "1.0 KB",
    /// and 999 gives "999 B".
    /// </summary>
    internal static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_000_000 => $"{bytes / 1_000_000.0:F1} MB",
        >= 1_000 => $"{bytes / 1_000.0:F1} KB",
        _ => $"{bytes} B"
    };

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged. CallerMemberName fills in the
    /// calling property's name, so setters can call this without passing a name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Raises the event unconditionally, for cases where a value changes without going through
    /// SetField.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Startup & Lifecycle

    /// <summary>
    /// The bundled API is started before the first refresh so that the requests have a server. A
    /// second refresh one second later picks up data the server may not have had ready on the first
    /// call.
    /// </summary>
    private async void Window_Opened(object? sender, EventArgs e)
    {
        await StartBundledApiIfNeededAsync();
        await RefreshAllAsync();
        // Delayed refresh to catch startup-time retries on first page load
        await Task.Delay(1000);
        await RefreshAllAsync();
    }

    /// <summary>
    /// Stops the bundled API whenever the window closes; the close itself is never cancelled here.
    /// </summary>
    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        StopBundledApiIfRunning();
    }

    #endregion
}
