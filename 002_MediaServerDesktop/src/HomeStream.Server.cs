/*
 * Runs the main window of a desktop front end for a media server API reached over HTTP on
 * localhost port 5076. When the window opens, it starts the API shipped beside the program if
 * /health does not answer. It then loads server info, the library list and the selected library's
 * items into bindable properties and observable collections, and a 5-second timer repeats that
 * load silently. The _isRefreshing flag keeps full refreshes from overlapping, and
 * _selectedLibraryId links the library list, the item list and the item actions. Item actions POST
 * or DELETE through the API and then reload the selected library's items, and closing the window
 * kills the API process only if this window launched it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace MediaServer.Desktop
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Every API call passes a relative URL that resolves against the localhost base address
        /// set in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// A second client that follows redirects and allows each request up to ten minutes,
        /// separate from the API client and its default timeout.
        /// </summary>
        private readonly HttpClient _downloadClient;
        private Process? _apiProcess;
        /// <summary>
        /// True only when this window launched _apiProcess itself, so closing never kills an API
        /// that was already running.
        /// </summary>
        private bool _startedBundledApi;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// The id whose items LibraryItems should show. It outlives list rebuilds, because every
        /// refresh replaces the LibraryItemViewModel objects with new ones.
        /// </summary>
        private int? _selectedLibraryId;
        /// <summary>
        /// Set for the whole of RefreshAllAsync so that timer ticks and button clicks cannot start
        /// a second full refresh while one is running.
        /// </summary>
        private bool _isRefreshing;

        public ObservableCollection<LibraryItemViewModel> Libraries { get; }
        public ObservableCollection<LibraryVideoViewModel> LibraryItems { get; }

        private LibraryItemViewModel? _selectedLibrary;
        public LibraryItemViewModel? SelectedLibrary
        {
            get => _selectedLibrary;
            set
            {
                // The three derived texts have no backing fields and are computed from
                // SelectedLibrary, so they are re-announced only when SetField reports a change.
                if (SetField(ref _selectedLibrary, value))
                {
                    OnPropertyChanged(nameof(SelectedLibraryNameText));
                    OnPropertyChanged(nameof(SelectedLibraryPathText));
                    OnPropertyChanged(nameof(SelectedLibraryCountText));
                }
            }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        private string _serverStatusText;
        public string ServerStatusText
        {
            get => _serverStatusText;
            set => SetField(ref _serverStatusText, value);
        }

        private string _serverEncoderText;
        public string ServerEncoderText
        {
            get => _serverEncoderText;
            set => SetField(ref _serverEncoderText, value);
        }

        private string _pairingText;
        public string PairingText
        {
            get => _pairingText;
            set => SetField(ref _pairingText, value);
        }

        private string _ffmpegStatusText;
        public string FfmpegStatusText
        {
            get => _ffmpegStatusText;
            set => SetField(ref _ffmpegStatusText, value);
        }

        private string _ffmpegStatusColor;
        public string FfmpegStatusColor
        {
            get => _ffmpegStatusColor;
            set => SetField(ref _ffmpegStatusColor, value);
        }

        private bool _isFfmpegDownloading;
        public bool IsFfmpegDownloading
        {
            get => _isFfmpegDownloading;
            set => SetField(ref _isFfmpegDownloading, value);
        }

        private double _ffmpegDownloadProgress;
        public double FfmpegDownloadProgress
        {
            get => _ffmpegDownloadProgress;
            set => SetField(ref _ffmpegDownloadProgress, value);
        }

        private string _ffmpegDownloadProgressText;
        public string FfmpegDownloadProgressText
        {
            get => _ffmpegDownloadProgressText;
            set => SetField(ref _ffmpegDownloadProgressText, value);
        }

        private bool _isFfmpegDownloadVisible;
        public bool IsFfmpegDownloadVisible
        {
            get => _isFfmpegDownloadVisible;
            set => SetField(ref _isFfmpegDownloadVisible, value);
        }

        private bool _isFfmpegUninstallVisible;
        public bool IsFfmpegUninstallVisible
        {
            get => _isFfmpegUninstallVisible;
            set => SetField(ref _isFfmpegUninstallVisible, value);
        }

        private decimal _maxConcurrentTranscodes = 2;
        public decimal MaxConcurrentTranscodes
        {
            get => _maxConcurrentTranscodes;
            set
            {
                // Values from the UI and from the server settings are held to 1–5. For example, 7
                // becomes 5 and 0 becomes 1, and setting 7 while 5 is stored raises no change.
                decimal clamped = Math.Clamp(value, 1, 5);
                if (SetField(ref _maxConcurrentTranscodes, clamped))
                    OnPropertyChanged(nameof(IsMaxTranscodesWarningVisible));
            }
        }

        /// <summary>
        /// Computed from the backing field, so the warning shows for 4 and 5. Only the
        /// MaxConcurrentTranscodes setter raises its change notification.
        /// </summary>
        public bool IsMaxTranscodesWarningVisible => _maxConcurrentTranscodes > 3;

        private string _serverNetworkInfoText;
        public string ServerNetworkInfoText
        {
            get => _serverNetworkInfoText;
            set => SetField(ref _serverNetworkInfoText, value);
        }

        public string AppVersionText => $"v{typeof(MainWindow).Assembly.GetName().Version?.ToString(3)}";

        public string SelectedLibraryNameText => SelectedLibrary == null ? "No library selected" : $"Name: {SelectedLibrary.Name}";
        public string SelectedLibraryPathText => SelectedLibrary == null ? string.Empty : $"Path: {SelectedLibrary.Path}";
        /// <summary>
        /// These read LibraryItems.Count when the binding asks, so any code that changes
        /// LibraryItems must raise their change notifications itself, as
        /// SyncSelectedLibraryItemsAsync does.
        /// </summary>
        public string SelectedLibraryCountText => SelectedLibrary == null ? string.Empty : $"Items shown: {LibraryItems.Count}";
        public string VideoListSummaryText => SelectedLibrary == null ? "Select a library to view items" : $"{LibraryItems.Count} items loaded";
        /// <summary>
        /// The 5-second interval formatted with "0" gives "Auto refresh every 5 seconds".
        /// </summary>
        public string FooterText => $"Auto refresh every {_refreshTimer.Interval.TotalSeconds:0} seconds";

        public MainWindow()
        {
            InitializeComponent();

            // This base address uses the same port that GetLocalNetworkInfo shows by default for
            // the local HTTP address.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri("http://localhost:5076")
            };
            _downloadClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
            {
                Timeout = TimeSpan.FromMinutes(10)
            };

            // The timer starts in the constructor, before Opened. Ticks can therefore arrive while
            // the startup sequence is still waiting, and the _isRefreshing checks make such ticks
            // skip the full refresh.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

            Libraries      = new ObservableCollection<LibraryItemViewModel>();
            LibraryItems   = new ObservableCollection<LibraryVideoViewModel>();
            // Backing fields are assigned directly so that no change notifications fire before
            // DataContext is set.
            _statusMessage = "Ready.";
            _serverStatusText     = "Server: not checked";
            _serverEncoderText    = "Encoder: unknown";
            _pairingText          = "Loading...";
            _ffmpegStatusText     = "Checking...";
            _ffmpegStatusColor    = "#8A8AA0";
            _ffmpegDownloadProgressText = string.Empty;
            _isFfmpegDownloadVisible = true;
            _maxConcurrentTranscodes = 2;
            _serverNetworkInfoText   = "Loading server status...";
            // Set after all initial values so that the first binding pass reads them.
            DataContext            = this;

            _refreshTimer.Tick += RefreshTimer_Tick;
            _refreshTimer.Start();

            // The bundled API is started before the first refresh so that the refresh can reach
            // it. A second full refresh runs one second after the first one finishes.
            Opened += async (_, _) =>
            {
                await StartBundledApiIfNeededAsync();
                await RefreshAllAsync();
                await Task.Delay(1000);
                await RefreshAllAsync();
            };

            // Closing stops only a process this window started; see StopBundledApiIfRunning.
            Closing += (_, _) => StopBundledApiIfRunning();
        }

        /// <summary>
        /// Only a 200 status counts as responsive. Any other status, a refused connection or a
        /// timeout returns false instead of throwing.
        /// </summary>
        private async Task<bool> IsApiResponsiveAsync()
        {
            try
            {
                using var resp = await _httpClient.GetAsync("/health");
                return resp.StatusCode == System.Net.HttpStatusCode.OK;
            }
            catch { return false; }
        }

        /// <summary>
        /// Leaves an API that already answers /health alone. Otherwise starts the API shipped in
        /// the api/ folder beside this program and waits until its /health answers.
        /// </summary>
        private async Task StartBundledApiIfNeededAsync()
        {
            // An API that already answers on the base address is used as it is, and no process is
            // launched.
            if (await IsApiResponsiveAsync()) return;

            // The api folder is looked up next to the running program, not relative to the current
            // directory.
            var apiDir = Path.Combine(AppContext.BaseDirectory, "api");
            var apiDll = Path.Combine(apiDir, "MediaServer.API.dll");
            if (!File.Exists(apiDll))
            {
                StatusMessage = "Bundled API not found: " + apiDll;
                return;
            }

            try
            {
                // Uses the host named by DOTNET_HOST_PATH when that is set, and otherwise "dotnet"
                // found through PATH. ArgumentList quotes the DLL path, so paths with spaces work.
                var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    UseShellExecute = false,
                    WorkingDirectory = apiDir
                };
                psi.ArgumentList.Add(apiDll);
                // Process.Start can return null. Then _startedBundledApi stays false and the wait
                // loop below does not run, because the pattern check fails on null.
                _apiProcess = Process.Start(psi);
                _startedBundledApi = _apiProcess != null;
                StatusMessage = "Starting the bundled API...";

                // Waits up to 120 checks with 250 ms between them, about 30 seconds plus the time
                // each health call takes. The loop stops early if the process exits. On timeout
                // the process stays owned, so closing the window still kills it.
                for (var attempt = 0; attempt < 120 && _apiProcess is { HasExited: false }; attempt++)
                {
                    if (await IsApiResponsiveAsync()) return;
                    await Task.Delay(250);
                }
                StatusMessage = "The bundled API did not start.";
            }
            catch (Exception ex) { StatusMessage = "Starting the bundled API failed: " + ex.Message; }
        }

        /// <summary>
        /// Shows the first non-loopback IPv4 address of this host, or "YOUR-IP" if there is none.
        /// If the DNS lookup throws, the fixed fallback text uses 8443 and 5076 whatever ports were
        /// passed in.
        /// </summary>
        private static string GetLocalNetworkInfo(int httpsPort = 8443, int httpPort = 5076)
        {
            try
            {
                var addresses = Dns.GetHostAddresses(Dns.GetHostName());
                var lan = addresses
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                             && !IPAddress.IsLoopback(a))
                    .Select(a => a.ToString())
                    .ToList();
                string ip = lan.FirstOrDefault() ?? "YOUR-IP";
                return $"HTTPS: https://{ip}:{httpsPort}  |  HTTP (local only): http://localhost:{httpPort}";
            }
            catch { return "HTTPS: https://YOUR-IP:8443  |  HTTP (local): http://localhost:5076"; }
        }

        /// <summary>
        /// Kill can throw if the process exits between the check and the call, so errors are
        /// ignored. The finally block always disposes the process and resets the state, which makes
        /// a second call do nothing.
        /// </summary>
        private void StopBundledApiIfRunning()
        {
            if (!_startedBundledApi) return;
            try { if (_apiProcess is { HasExited: false }) _apiProcess.Kill(entireProcessTree: true); }
            catch { }
            finally { _apiProcess?.Dispose(); _apiProcess = null; _startedBundledApi = false; }
        }

        /// <summary>
        /// Runs the light status update on every tick, even while a full refresh is in progress.
        /// The full refresh is skipped while one is running, and it is silent so that it keeps the
        /// last action's message.
        /// </summary>
        private async void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            await UpdateServerStatusAsync();
            if (_isRefreshing) return;
            await RefreshAllAsync(silent: true);
        }

        /// <summary>
        /// On any error the previous status texts stay as they were. Only an unreachable /health
        /// resets them to "unavailable".
        /// </summary>
        private async Task UpdateServerStatusAsync()
        {
            try
            {
                bool responsive = await IsApiResponsiveAsync();
                if (!responsive)
                {
                    ServerStatusText  = "Server: unavailable";
                    ServerEncoderText = "Encoder: unknown";
                    return;
                }

                var root = await _httpClient.GetFromJsonAsync<ServerRootResponse>("/");
                if (root != null)
                {
                    ServerStatusText = $"Server running | Libraries: {root.LibraryCount} | Items: {root.ItemCount} | Active transcodes: {root.ActiveTranscodes}";
                    ServerEncoderText = $"Encoder: {(string.IsNullOrWhiteSpace(root.HardwareEncoder) ? "libx264 / none detected" : root.HardwareEncoder)}";
                }
            }
            catch { /* Ignore transient refresh errors */ }
        }

        /// <summary>
        /// The order matters. LoadLibrariesAsync can clear _selectedLibraryId when the selected
        /// library no longer exists, and it runs before the item sync, so items are never requested
        /// for a removed library.
        /// </summary>
        private async Task RefreshAllAsync(bool silent = false)
        {
            if (_isRefreshing) return;
            // The flag is set before the first await, so a second caller on the UI thread sees it
            // at once.
            _isRefreshing = true;
            try
            {
                bool responsive = await IsApiResponsiveAsync();
                if (!responsive)
                {
                    StatusMessage     = "API is not reachable.";
                    ServerStatusText  = "Server: unavailable";
                    ServerEncoderText = "Encoder: unknown";
                    PairingText       = "Unavailable";
                    return;
                }

                await LoadServerInfoAsync();
                await LoadLibrariesAsync();
                if (_selectedLibraryId.HasValue)
                    await SyncSelectedLibraryItemsAsync(_selectedLibraryId.Value);

                // A silent refresh leaves StatusMessage alone. A failure still overwrites it, even
                // in silent mode.
                if (!silent) StatusMessage = $"Refreshed at {DateTime.Now:T}";
                OnPropertyChanged(nameof(VideoListSummaryText));
                OnPropertyChanged(nameof(SelectedLibraryCountText));
                OnPropertyChanged(nameof(FooterText));
            }
            catch (Exception ex) { StatusMessage = "Refresh failed: " + ex.Message; }
            finally { _isRefreshing = false; }
        }

        /// <summary>
        /// Exceptions from the root request reach RefreshAllAsync, while failures of the settings
        /// and pairing requests are handled here. A null root body sets the "unavailable" texts and
        /// skips everything after it.
        /// </summary>
        private async Task LoadServerInfoAsync()
        {
            var root = await _httpClient.GetFromJsonAsync<ServerRootResponse>("/");
            if (root == null)
            {
                ServerStatusText = "Server: no response"; ServerEncoderText = "Encoder: unknown"; PairingText = "Unavailable";
                ServerNetworkInfoText = "API not responding"; return;
            }
            ServerStatusText  = $"Server running | Libraries: {root.LibraryCount} | Items: {root.ItemCount} | Active transcodes: {root.ActiveTranscodes}";
            ServerEncoderText = $"Encoder: {(string.IsNullOrWhiteSpace(root.HardwareEncoder) ? "libx264 / none detected" : root.HardwareEncoder)}";

            // Load current setting
            try
            {
                var settings = await _httpClient.GetFromJsonAsync<SettingsResponse>("/settings");
                // The assignment goes through the setter, so it is clamped: a server value of 8
                // shows as 5. An edit that has not been applied in the UI is replaced on the next
                // refresh.
                if (settings != null) MaxConcurrentTranscodes = settings.MaxConcurrentTranscodes;
            }
            catch { }

            // Local network info
            bool ffmpegLocal = FfmpegExistsLocally();
            string ffmpegInfo = ffmpegLocal ? "available" : "not installed";
            // Uses the ports the server reports and falls back to 8443 and 5076 when they are
            // absent.
            ServerNetworkInfoText = $"{GetLocalNetworkInfo(root?.HttpsPort ?? 8443, root?.HttpPort ?? 5076)}. FFmpeg: {ffmpegInfo}";
            CheckFfmpegStatus(ffmpegLocal);

            try
            {
                var pairing = await _httpClient.GetFromJsonAsync<PairingResponse>("/pairing");
                // A missing, empty or whitespace code shows "Unavailable".
                PairingText = string.IsNullOrWhiteSpace(pairing?.PairingCode) ? "Unavailable" : pairing!.PairingCode!;
            }
            catch { PairingText = "Unavailable"; }
        }

        private async Task LoadLibrariesAsync()
        {
            // A null body leaves the current list untouched. HTTP and JSON errors reach
            // RefreshAllAsync.
            var response = await _httpClient.GetFromJsonAsync<List<LibraryDto>>("/libraries");
            if (response == null) return;

            // The id is captured before Clear empties the bound list, because that can reset the
            // ListBox selection. The selection handler ignores a null selection, so
            // _selectedLibraryId survives the clear.
            int? previousSelectedId = _selectedLibraryId;
            Libraries.Clear();
            // Sorting by Id keeps the display order stable from one refresh to the next.
            foreach (var library in response.OrderBy(x => x.Id))
                Libraries.Add(new LibraryItemViewModel
                    {
                        Id            = library.Id,
                        Name          = library.Name ?? string.Empty,
                        Path          = library.Path ?? string.Empty,
                        CreatedAtUtc  = library.CreatedAtUtc
                    });

            // Restore selection if the previously selected library is still present.
            if (previousSelectedId.HasValue)
            {
                var match = Libraries.FirstOrDefault(x => x.Id == previousSelectedId.Value);
                if (match != null)
                {
                    SelectedLibrary         = match;
                    // Selecting the match in the ListBox raises SelectionChanged, which reloads
                    // that library's items. Because the id is unchanged, that reload keeps the
                    // current status message.
                    LibrariesListBox.SelectedItem = match;
                }
                else
                {
                    // The id is cleared before the items, so any item load still running for that
                    // library is dropped when it finishes.
                    _selectedLibraryId = null;
                    SelectedLibrary    = null;
                    LibraryItems.Clear();
                }
            }

            OnPropertyChanged(nameof(SelectedLibraryNameText));
            OnPropertyChanged(nameof(SelectedLibraryPathText));
        }

        private async Task SyncSelectedLibraryItemsAsync(int libraryId)
        {
            // The id is checked after the await because the user may pick another library while
            // this request is running.
            var response = await _httpClient.GetFromJsonAsync<LibraryItemsResponse>($"/libraries/{libraryId}/items");
            // A load for a library that is no longer the selected one is dropped.
            if (libraryId != _selectedLibraryId) return;
            // A missing item list clears the view instead of leaving the old library's items on
            // screen.
            if (response?.Items == null) { LibraryItems.Clear(); OnPropertyChanged(nameof(VideoListSummaryText)); OnPropertyChanged(nameof(SelectedLibraryCountText)); return; }

            // Items are sorted by file name. The status text prefers StatusText, then Status. With
            // "0.#", progress 42.56 shows as "42.6%" and 100 shows as "100%". A null transcode
            // status gives empty text and 0 percent.
            var items = response.Items
                .OrderBy(x => x.FileName)
                .Select(item => new LibraryVideoViewModel
                {
                    Id             = item.Id,
                    FileName       = item.FileName ?? string.Empty,
                    FilePath       = item.FilePath ?? string.Empty,
                    Extension      = item.Extension ?? string.Empty,
                    Container      = item.Probe?.Container ?? string.Empty,
                    VideoCodec     = item.Probe?.VideoCodec ?? string.Empty,
                    AudioCodec     = item.Probe?.AudioCodec ?? string.Empty,
                    PlaybackMode   = item.PlaybackMode ?? string.Empty,
                    HlsStatus      = item.HlsStatus ?? string.Empty,
                    TranscodeStatus= item.TranscodeStatus?.StatusText ?? item.TranscodeStatus?.Status ?? string.Empty,
                    RawStatus      = item.TranscodeStatus?.Status ?? string.Empty,
                    ProgressText   = item.TranscodeStatus == null ? string.Empty : $"{item.TranscodeStatus.ProgressPercent:0.#}%",
                    ProgressPercent= item.TranscodeStatus?.ProgressPercent ?? 0,
                    Probe          = item.Probe
                })
                .ToList();

            // The contents are replaced in place because the bound collection property is
            // get-only.
            LibraryItems.Clear();
            foreach (var item in items) LibraryItems.Add(item);
            OnPropertyChanged(nameof(VideoListSummaryText));
            OnPropertyChanged(nameof(SelectedLibraryCountText));
        }

        /// <summary>
        /// The body is read before the status check so that a failure can report the server's error
        /// text, or the reason phrase when the body is blank. The caller shows it through its
        /// catch.
        /// </summary>
        private async Task PostWithoutBodyAsync(string url)
        {
            using var response = await _httpClient.PostAsync(url, null);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new Exception(string.IsNullOrWhiteSpace(content) ? response.ReasonPhrase : content);
        }

        /// <summary>
        /// Has the same error behaviour as PostWithoutBodyAsync, but for DELETE requests.
        /// </summary>
        private async Task DeleteAsync(string url)
        {
            using var response = await _httpClient.DeleteAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new Exception(string.IsNullOrWhiteSpace(content) ? response.ReasonPhrase : content);
        }

        private async void LibrariesListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as while Libraries is being rebuilt, is ignored and keeps
            // _selectedLibraryId.
            if (LibrariesListBox.SelectedItem is not LibraryItemViewModel selected) return;
            // A refresh that selects the same library again keeps the last action's message.
            var isNewSelection = _selectedLibraryId != selected.Id;
            SelectedLibrary = selected;
            // The id is set before the await. If a later selection changes it during the load, the
            // earlier result is dropped by the check in SyncSelectedLibraryItemsAsync and by the
            // id test below.
            _selectedLibraryId = selected.Id;
            try
            {
                await SyncSelectedLibraryItemsAsync(selected.Id);
                // The message is shown only for a real change of library, and only if that library
                // is still selected when its items arrive.
                if (isNewSelection && _selectedLibraryId == selected.Id) StatusMessage = "Loaded items for '" + selected.Name + "'";
            }
            catch (Exception ex) { StatusMessage = "Load items failed: " + ex.Message; }
        }

        private void ItemsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection below raises this handler again with null, which returns
            // here. Clearing it also lets the same item open the dialog when clicked again.
            if (ItemsListBox.SelectedItem is not LibraryVideoViewModel selected) return;
            // Clear selection immediately, then show the action dialog
            ItemsListBox.SelectedItem = null;
            // Queued on the dispatcher so the dialog opens after this handler has returned.
            _ = Dispatcher.UIThread.InvokeAsync(() => ShowItemActionDialogAsync(selected));
        }

        /// <summary>
        /// Builds a small modal dialog in code, owned by this window. Each action button closes the
        /// dialog first and then runs its request, and each action method catches its own errors.
        /// </summary>
        private async Task ShowItemActionDialogAsync(LibraryVideoViewModel selected)
        {
            var dialog = new Window
            {
                Title                  = "Video Actions",
                Width                  = 460,
                Height                 = 250,
                WindowStartupLocation  = WindowStartupLocation.CenterOwner,
                Background             = Brush.Parse("#16161E"),
                SystemDecorations      = SystemDecorations.BorderOnly,
                CanResize              = false
            };

            var panel = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 14 };

            panel.Children.Add(new TextBlock
            {
                Text           = selected.FileName,
                FontSize       = 15,
                FontWeight     = FontWeight.Bold,
                Foreground     = Brush.Parse("#FFFFFF"),
                TextWrapping   = Avalonia.Media.TextWrapping.Wrap
            });

            panel.Children.Add(new TextBlock
            {
                Text       = "Choose an action:",
                FontSize   = 12,
                Foreground = Brush.Parse("#C0C0D0")
            });

            var buttonGrid = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 4, 0, 0) };

            var reprobeBtn = new Button { Content = "Re-probe", Margin = new Avalonia.Thickness(0, 0, 8, 8), Padding = new Avalonia.Thickness(14, 8) };
            var reTransBtn = new Button { Content = "Re-transcode", Margin = new Avalonia.Thickness(0, 0, 8, 8), Padding = new Avalonia.Thickness(14, 8) };
            var removeBtn  = new Button { Content = "Remove from list", Margin = new Avalonia.Thickness(0, 0, 8, 8), Padding = new Avalonia.Thickness(14, 8), Background = Brush.Parse("#6B2020"), Foreground = Brush.Parse("#FFAAAA") };
            var cancelBtn  = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(14, 8) };

            // Closing before the request keeps the modal from staying open during the HTTP call.
            reprobeBtn.Click += async (_, _) => { dialog.Close(); await ReprobeItemByIdAsync(selected.Id); };
            reTransBtn.Click += async (_, _) => { dialog.Close(); await RetranscodeItemByIdAsync(selected.Id); };
            removeBtn.Click  += async (_, _) => { dialog.Close(); await RemoveItemFromListByIdAsync(selected.Id); };
            cancelBtn.Click  += (_, _)        => { dialog.Close(); };

            buttonGrid.Children.Add(reprobeBtn);
            buttonGrid.Children.Add(reTransBtn);
            buttonGrid.Children.Add(removeBtn);
            buttonGrid.Children.Add(cancelBtn);

            panel.Children.Add(buttonGrid);
            dialog.Content = panel;
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// After success it reloads the currently selected library. The list shows the new probe
        /// data only if the item belongs to that library.
        /// </summary>
        private async Task ReprobeItemByIdAsync(int itemId)
        {
            try
            {
                await PostWithoutBodyAsync($"/items/{itemId}/probe");
                StatusMessage = $"Re-probed item {itemId}.";
                if (_selectedLibraryId.HasValue) await SyncSelectedLibraryItemsAsync(_selectedLibraryId.Value);
            }
            catch (Exception ex) { StatusMessage = "Re-probe failed: " + ex.Message; }
        }

        private async Task RetranscodeItemByIdAsync(int itemId)
        {
            try
            {
                // Any existing transcode is deleted first, and a failure there, such as when no
                // transcode exists, is ignored. Then a forced transcode is queued.
                try { await DeleteAsync($"/items/{itemId}/transcode"); } catch { }
                await PostWithoutBodyAsync($"/items/{itemId}/transcode?forceTranscode=true");
                StatusMessage = $"Queued re-transcode for item {itemId}.";
                if (_selectedLibraryId.HasValue) await SyncSelectedLibraryItemsAsync(_selectedLibraryId.Value);
            }
            catch (Exception ex) { StatusMessage = "Re-transcode failed: " + ex.Message; }
        }

        private async Task RemoveItemFromListByIdAsync(int itemId)
        {
            try
            {
                // This removes the item only from the server's list. The message tells the user
                // that a scan adds it back.
                await DeleteAsync($"/items/{itemId}");
                StatusMessage = $"Removed item {itemId} from list. Run Scan to add it again.";
                if (_selectedLibraryId.HasValue) await SyncSelectedLibraryItemsAsync(_selectedLibraryId.Value);
            }
            catch (Exception ex) { StatusMessage = "Remove from list failed: " + ex.Message; }
        }

        /// <summary>
        /// This refresh is not silent, so it stamps the time in the status. If a refresh is already
        /// running, the click has no effect.
        /// </summary>
        private async void RefreshNow_Click(object? sender, RoutedEventArgs e) => await RefreshAllAsync();

        private async void ApplyMaxTranscodes_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The decimal is truncated to an int, so 2.7 would be sent as 2. The setter has
                // already limited it to 1–5.
                int value = (int)MaxConcurrentTranscodes;
                using var response = await _httpClient.PutAsync($"/settings/max-transcodes?value={value}", null);
                string content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new Exception(string.IsNullOrWhiteSpace(content) ? response.ReasonPhrase : content);
                StatusMessage = $"Max concurrent transcodes set to {value}.";
            }
            catch (Exception ex) { StatusMessage = "Failed to update setting: " + ex.Message; }
        }

        private async void BrowseFolder_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Cancelling the picker returns an empty list, so folder is null and the method
                // returns without a message.
                var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select library folder", AllowMultiple = false });
                var folder  = folders.FirstOrDefault();
                if (folder == null) return;
                // This only fills the path text box. No library is created here.
                LibraryPathTextBox.Text = folder.Path.LocalPath;
                StatusMessage = "Folder selected.";
            }
            catch (Exception ex) { StatusMessage = "Folder browse failed: " + ex.Message; }
        }
    }
}
