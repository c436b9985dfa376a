/*
 * Builds the main window's entire layout in code rather than from markup. InitializeComponent
 * sizes the window, installs type-based styles, and fills a three-row, two-column root grid from
 * the Build* methods. Each builder places its own result with Grid attached properties, so the
 * order in which they are added does not decide where they appear. The four controls the class
 * keeps in fields are created inside those builders and only afterwards registered in a NameScope.
 * Text, visibility and list contents come from string-path Bindings resolved against the data
 * context, and buttons are wired to the class's Click handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace MediaServer.Desktop
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Opened through AssetLoader twice: once for the window's Icon and once for the Bitmap in
        /// the header. It is internal, so other types in the assembly can reach the same asset URI.
        /// </summary>
        internal const string AppIconUri = "avares://HomeStream.Server/Assets/appicon.png";

        /// <summary>
        /// The shared brushes are static and immutable, so one instance serves every control that
        /// uses it. A change here recolours every card, label and input at once. The values are
        /// ARGB, and the top byte is the alpha.
        /// </summary>
        private static readonly IBrush TextBrush = new ImmutableSolidColorBrush(0xFFE8E8F0);
        private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF8A8AA0);
        private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFF4A6CFF);
        private static readonly IBrush InputBackgroundBrush = new ImmutableSolidColorBrush(0xFF1E1E2A);
        private static readonly IBrush CardBorderBrush = new ImmutableSolidColorBrush(0xFF2D2D3A);
        private static readonly IBrush CardBackgroundBrush = new ImmutableSolidColorBrush(0xCC16161E);
        private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFF);

        /// <summary>
        /// Declared non-null with null! because they are only assigned while InitializeComponent
        /// runs the builders. BuildLibrariesCard sets LibrariesListBox, BuildAddLibraryCard sets
        /// both text boxes, and BuildVideoPanel sets ItemsListBox. Reading them before that point
        /// yields null despite their declared type.
        /// </summary>
        private ListBox LibrariesListBox = null!;
        private TextBox LibraryNameTextBox = null!;
        private TextBox LibraryPathTextBox = null!;
        private ListBox ItemsListBox = null!;

        /// <summary>
        /// Order matters here: the builders must run before the Register calls. Each Register uses
        /// the field value at that moment, so registering first would capture the null
        /// placeholders. The name scope is attached to the window and then completed once every
        /// name is in it.
        /// </summary>
        private void InitializeComponent()
        {
            Width = 1450;
            Height = 920;
            MinWidth = 1150;
            MinHeight = 720;
            Title = "HomeStream Server";
            Background = new ImmutableSolidColorBrush(0xFF0F0F14);
            Foreground = TextBrush;
            Icon = new WindowIcon(AssetLoader.Open(new Uri(AppIconUri)));

            AddStyles();

            var nameScope = new NameScope();

            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                ColumnDefinitions = new ColumnDefinitions("340,*"),
                Margin = new Thickness(12, 12, 12, 8)
            };
            Content = root;

            root.Children.Add(BuildHeader());
            root.Children.Add(BuildSidebar());
            root.Children.Add(BuildVideoPanel());
            root.Children.Add(BuildFooter());

            nameScope.Register("LibrariesListBox", LibrariesListBox);
            nameScope.Register("LibraryNameTextBox", LibraryNameTextBox);
            nameScope.Register("LibraryPathTextBox", LibraryPathTextBox);
            nameScope.Register("ItemsListBox", ItemsListBox);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Styles are appended to the window's own collection. A later style wins over an earlier
        /// one when both set the same property on a matching control. For that reason the primary
        /// and danger Button styles come after the base Button style, so their Background and
        /// Foreground take effect.
        /// </summary>
        private void AddStyles()
        {
            // Sets the default text colour for every TextBlock. CreateBoundText relies on this
            // when it is given no brush.
            Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, TextBrush)
                }
            });

            Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, TextBrush),
                    new Setter(TemplatedControl.BackgroundProperty, InputBackgroundBrush),
                    new Setter(TemplatedControl.BorderBrushProperty, CardBorderBrush),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TextBox.CaretBrushProperty, TextBrush),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6))
                }
            });

            // The list boxes get no background or border of their own, so the card Border around
            // them provides the visual frame.
            Styles.Add(new Style(x => x.OfType<ListBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, TransparentBrush),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
                }
            });

            Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, TransparentBrush),
                    new Setter(TemplatedControl.ForegroundProperty, TextBrush),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
                }
            });

            // Targets the ContentPresenter inside the template of a selected ListBoxItem, using
            // the :selected pseudo-class. Making it transparent removes the theme's selection
            // fill, so a selected row looks the same as the others.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, TransparentBrush)
                }
            });

            // Base look for every Button. The "primary" and "danger" class styles below override
            // only Background and Foreground, and keep the padding, corner radius and font size
            // set here.
            Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, TextBrush),
                    new Setter(TemplatedControl.BackgroundProperty, CardBorderBrush),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 7, 12, 7)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d)
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, AccentBrush),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("danger"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF6B2020)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFAAAA))
                }
            });

            // A 3-pixel default height. The FFmpeg download bar sets Height = 4 directly, and that
            // local value takes precedence over this setter.
            Styles.Add(new Style(x => x.OfType<ProgressBar>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CardBorderBrush),
                    new Setter(TemplatedControl.ForegroundProperty, AccentBrush),
                    new Setter(Layoutable.HeightProperty, 3d)
                }
            });
        }

        /// <summary>
        /// A header card spanning both root columns in row 0. It holds the title row, a server
        /// status line, the pairing code, and a Refresh button pinned to the right.
        /// </summary>
        private Border BuildHeader()
        {
            var versionBadge = new Border
            {
                Background = InputBackgroundBrush,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = CreateBoundText("AppVersionText", 11, MutedBrush)
            };

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new Image
                    {
                        // A fresh asset stream is opened for this Bitmap, separate from the one
                        // used for the window icon.
                        Source = new Bitmap(AssetLoader.Open(new Uri(AppIconUri))),
                        Width = 36,
                        Height = 36,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "HomeStream Server",
                        FontSize = 20,
                        FontWeight = FontWeight.Bold,
                        Foreground = AccentBrush,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    versionBadge
                }
            };

            // Colour, weight and centering are adjusted after creation, because CreateBoundText
            // only sets font size, brush and wrapping.
            var pairingCodeText = CreateBoundText("PairingText", 16, new ImmutableSolidColorBrush(0xFF38BDF8));
            pairingCodeText.FontWeight = FontWeight.Bold;
            pairingCodeText.VerticalAlignment = VerticalAlignment.Center;

            var pairingRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 4, 0, 0),
                Children =
                {
                    new Border
                    {
                        Background = InputBackgroundBrush,
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10, 6, 10, 6),
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "PAIRING",
                                    FontSize = 10,
                                    FontWeight = FontWeight.Bold,
                                    Foreground = MutedBrush,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                pairingCodeText
                            }
                        }
                    }
                }
            };

            // Placed in the Auto column of headerGrid. The text stack takes the * column, so long
            // status text narrows the text stack rather than pushing the button off.
            var refreshButton = new Button
            {
                Content = "↺  Refresh",
                MinWidth = 110,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12, 0, 0, 0)
            };
            refreshButton.Classes.Add("primary");
            refreshButton.Click += RefreshNow_Click;
            Grid.SetColumn(refreshButton, 1);

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            titleRow,
                            CreateBoundText("ServerStatusText", 12, MutedBrush),
                            pairingRow
                        }
                    },
                    refreshButton
                }
            };

            var header = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF16161E),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10),
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                Child = headerGrid
            };
            // Row 0 with a span of 2, so the header runs over both the sidebar and the video
            // column.
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            Grid.SetColumnSpan(header, 2);
            return header;
        }

        /// <summary>
        /// The cards are stacked in a fixed order with zero spacing, because each card brings its
        /// own bottom gap through CreateCard. That gap is 8 by default and 0 for the final Status
        /// card.
        /// </summary>
        private ScrollViewer BuildSidebar()
        {
            var panel = new StackPanel { Spacing = 0 };
            panel.Children.Add(BuildLibrariesCard());
            panel.Children.Add(BuildSelectedLibraryCard());
            panel.Children.Add(BuildAddLibraryCard());
            panel.Children.Add(BuildMaxTranscodesCard());
            panel.Children.Add(BuildFfmpegCard());
            panel.Children.Add(BuildRemoteAccessCard());
            panel.Children.Add(BuildStatusCard());

            // Horizontal scrolling is disabled so that wrapping text wraps to the column width
            // instead of growing sideways. With the 10 right margin, cards get 330 pixels. After
            // 12 of padding and 1 of border on each side, 304 remain for their content.
            var scrollViewer = new ScrollViewer
            {
                Margin = new Thickness(0, 0, 10, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = panel
            };
            Grid.SetRow(scrollViewer, 1);
            Grid.SetColumn(scrollViewer, 0);
            return scrollViewer;
        }

        /// <summary>
        /// A three-row grid: the title in row 0 by default, the list in row 1, and the action
        /// buttons in row 2.
        /// </summary>
        private Border BuildLibrariesCard()
        {
            // MaxHeight 180 caps the list, so a long library list scrolls inside the card instead
            // of stretching the sidebar.
            LibrariesListBox = new ListBox
            {
                Name = "LibrariesListBox",
                MaxHeight = 180
            };
            LibrariesListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Libraries"));
            // SelectedItem binds two-way by default, so a user's choice writes SelectedLibrary
            // back. SelectionChanged is also handled, giving the class a second path to react to
            // the same change.
            LibrariesListBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedLibrary"));
            LibrariesListBox.SelectionChanged += LibrariesListBox_SelectionChanged;
            LibrariesListBox.ItemTemplate = CreateLibraryItemTemplate();
            Grid.SetRow(LibrariesListBox, 1);

            var scanButton = new Button { Content = "Scan", MinWidth = 80, Margin = new Thickness(0, 0, 6, 6) };
            scanButton.Click += ScanLibrary_Click;

            var probeAllButton = new Button { Content = "Probe All", MinWidth = 88, Margin = new Thickness(0, 0, 6, 6) };
            probeAllButton.Click += ProbeAll_Click;

            var transcodeButton = new Button { Content = "Transcode Needed", MinWidth = 140, Margin = new Thickness(0, 0, 6, 6) };
            transcodeButton.Click += TranscodeUnsupported_Click;

            var deleteButton = new Button { Content = "Delete Library", MinWidth = 120, Margin = new Thickness(0, 0, 0, 6) };
            deleteButton.Classes.Add("danger");
            deleteButton.Click += DeleteLibrary_Click;

            // A WrapPanel lets the four buttons flow onto extra lines within the narrow sidebar.
            // Each button's right margin of 6 spaces them horizontally, and the bottom margin of 6
            // spaces the wrapped lines. The last button has no right margin.
            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0),
                Children = { scanButton, probeAllButton, transcodeButton, deleteButton }
            };
            Grid.SetRow(actions, 2);

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Libraries",
                        FontSize = 14,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = MutedBrush,
                        Margin = new Thickness(0, 0, 0, 8)
                    },
                    LibrariesListBox,
                    actions
                }
            };

            return CreateCard(grid);
        }

        /// <summary>
        /// Read-only summary of the current library: name, path and item count, all from bound
        /// string properties. A null brush leaves the name in the default TextBlock colour.
        /// </summary>
        private Border BuildSelectedLibraryCard()
        {
            var content = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    CreateSectionHeader("Selected Library"),
                    CreateBoundText("SelectedLibraryNameText", 13, null, TextWrapping.Wrap),
                    CreateBoundText("SelectedLibraryPathText", 11, MutedBrush, TextWrapping.Wrap),
                    CreateBoundText("SelectedLibraryCountText", 11, MutedBrush)
                }
            };

            return CreateCard(content);
        }

        /// <summary>
        /// Inputs for a new library, consisting of a name box, a path box and the Browse and Create
        /// buttons. CreateLibrary_Click is the step that acts on them.
        /// </summary>
        private Border BuildAddLibraryCard()
        {
            LibraryNameTextBox = new TextBox
            {
                Name = "LibraryNameTextBox",
                Watermark = "Library name"
            };

            // IsReadOnly stops the user typing a path, so this box's text can only change from
            // code.
            LibraryPathTextBox = new TextBox
            {
                Name = "LibraryPathTextBox",
                Watermark = "Folder path",
                IsReadOnly = true
            };

            var browseButton = new Button { Content = "Browse", MinWidth = 100 };
            browseButton.Click += BrowseFolder_Click;

            var createButton = new Button { Content = "Create Library", MinWidth = 120 };
            createButton.Classes.Add("primary");
            createButton.Click += CreateLibrary_Click;

            var content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreateSectionHeader("Add Library"),
                    LibraryNameTextBox,
                    LibraryPathTextBox,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { browseButton, createButton }
                    }
                }
            };

            return CreateCard(content);
        }

        /// <summary>
        /// A spinner that sets the transcode limit, with an Apply button and a performance warning.
        /// </summary>
        private Border BuildMaxTranscodesCard()
        {
            // Accepts whole numbers from 1 to 5, and FormatString "0" shows no decimals. The
            // two-way binding writes MaxConcurrentTranscodes as the value changes, while the Apply button
            // runs ApplyMaxTranscodes_Click as a separate step.
            var maxTranscodes = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 5,
                FormatString = "0",
                Width = 140,
                VerticalAlignment = VerticalAlignment.Center
            };
            maxTranscodes.Bind(NumericUpDown.ValueProperty, new Binding("MaxConcurrentTranscodes") { Mode = BindingMode.TwoWay });

            var applyButton = new Button
            {
                Content = "Apply",
                Padding = new Thickness(10, 5, 10, 5),
                MinWidth = 60,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Marked primary like the other confirm-style buttons, so it picks up the accent
            // background from AddStyles.
            applyButton.Classes.Add("primary");
            applyButton.Click += ApplyMaxTranscodes_Click;

            var warning = new TextBlock
            {
                Text = "⚠ May affect performance above 3",
                Foreground = new ImmutableSolidColorBrush(0xFFFBBF24),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            // Visibility comes from IsMaxTranscodesWarningVisible, not from the spinner value directly; the
            // text names 3 as the threshold.
            warning.Bind(Visual.IsVisibleProperty, new Binding("IsMaxTranscodesWarningVisible"));

            var content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreateSectionHeader("Max Transcodes"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { maxTranscodes, applyButton }
                    },
                    warning
                }
            };

            return CreateCard(content);
        }

        /// <summary>
        /// Shows FFmpeg state and download progress, along with download and remove actions. Every
        /// visible piece is driven by a separate bound flag rather than by one state value.
        /// </summary>
        private Border BuildFfmpegCard()
        {
            var ffmpegHeader = CreateSectionHeader("FFmpeg");
            ffmpegHeader.VerticalAlignment = VerticalAlignment.Center;

            var ffmpegStatus = CreateBoundText("FfmpegStatusText", 11);
            // CreateBoundText got no brush, so the style's TextBrush applies until this binding
            // supplies FfmpegStatusColor.
            ffmpegStatus.Bind(TextBlock.ForegroundProperty, new Binding("FfmpegStatusColor"));
            ffmpegStatus.VerticalAlignment = VerticalAlignment.Center;

            // The range 0–100 means FfmpegDownloadProgress is read as a percentage; a value of 50
            // fills half the bar. Values outside the range are clamped by the ProgressBar.
            var progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 4
            };
            progressBar.Bind(RangeBase.ValueProperty, new Binding("FfmpegDownloadProgress"));
            // The bar and the download status text below are shown only while IsFfmpegDownloading
            // is true.
            progressBar.Bind(Visual.IsVisibleProperty, new Binding("IsFfmpegDownloading"));

            var downloadStatus = CreateBoundText("FfmpegDownloadProgressText", 11, MutedBrush, TextWrapping.Wrap);
            downloadStatus.Bind(Visual.IsVisibleProperty, new Binding("IsFfmpegDownloading"));

            var downloadButton = new Button { Content = "↓ Download FFmpeg", FontSize = 12 };
            downloadButton.Click += DownloadFfmpeg_Click;
            // The leading ! negates the bound value, so the button is disabled for as long as
            // IsFfmpegDownloading is true. Its visibility is governed separately by
            // IsFfmpegDownloadVisible.
            downloadButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsFfmpegDownloading"));
            downloadButton.Classes.Add("primary");
            downloadButton.Bind(Visual.IsVisibleProperty, new Binding("IsFfmpegDownloadVisible"));

            // Visibility comes from its own flag, IsFfmpegUninstallVisible, separate from the
            // download button's, so both buttons can appear or hide independently.
            var removeButton = new Button { Content = "🗑 Remove FFmpeg", FontSize = 12 };
            removeButton.Click += UninstallFfmpeg_Click;
            removeButton.Classes.Add("danger");
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsFfmpegUninstallVisible"));

            var content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new StackPanel
                    {
                        // The header and the coloured status sit on one line, and both are centred
                        // vertically so texts of different sizes line up.
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { ffmpegHeader, ffmpegStatus }
                    },
                    progressBar,
                    downloadStatus,
                    downloadButton,
                    removeButton
                }
            };

            return CreateCard(content);
        }

        /// <summary>
        /// Apart from ServerNetworkInfoText, this card is static text. The port 8443 is written
        /// into the literal strings and is not bound, so it must be edited here by hand if the
        /// served port changes.
        /// </summary>
        private Border BuildRemoteAccessCard()
        {
            var setupBrush = new ImmutableSolidColorBrush(0xFF6A6A8A);

            var setupSteps = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF111118),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6, 8, 6),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Recommended setup:",
                            FontSize = 11,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = MutedBrush
                        },
                        new TextBlock
                        {
                            Text = "1. In your TV app, enter this server's local IP and port 8443 (HTTPS).",
                            FontSize = 11,
                            Foreground = setupBrush,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "2. For remote access from outside your home, forward port 8443 on your router to this machine, then enter your public IP or domain in the TV app.",
                            FontSize = 11,
                            Foreground = setupBrush,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "3. The server uses a self-signed certificate. Accept the certificate warning on first connect.",
                            FontSize = 11,
                            Foreground = setupBrush,
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };

            // The bound network line sits above the fixed setup steps and wraps within the sidebar
            // width.
            var content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    CreateSectionHeader("Remote Access"),
                    CreateBoundText("ServerNetworkInfoText", 11, MutedBrush, TextWrapping.Wrap),
                    setupSteps
                }
            };

            return CreateCard(content);
        }

        /// <summary>
        /// The last sidebar card. Its bottom margin is 0 so nothing trails below it inside the
        /// scroll area.
        /// </summary>
        private Border BuildStatusCard()
        {
            var content = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    CreateSectionHeader("Status"),
                    CreateBoundText("StatusMessage", 12, null, TextWrapping.Wrap)
                }
            };

            // Passing 0 overrides CreateCard's default bottom margin of 8.
            return CreateCard(content, 0);
        }

        /// <summary>
        /// The right column of row 1: a title bar with a count badge above the video list. The
        /// grid's "Auto,*" rows give the list all the height left over, so the ListBox scrolls
        /// within it.
        /// </summary>
        private Grid BuildVideoPanel()
        {
            var countBadge = new Border
            {
                Background = CardBorderBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = CreateBoundText("VideoListSummaryText", 12, MutedBrush)
            };

            var titleBar = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                Background = CardBackgroundBrush,
                CornerRadius = new CornerRadius(10),
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Library Videos",
                            FontSize = 15,
                            FontWeight = FontWeight.SemiBold
                        },
                        countBadge
                    }
                }
            };

            // Unlike the libraries list, no SelectedItem binding is set here. Selection reaches
            // the class only through the SelectionChanged handler.
            ItemsListBox = new ListBox { Name = "ItemsListBox" };
            ItemsListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("LibraryItems"));
            ItemsListBox.SelectionChanged += ItemsListBox_SelectionChanged;
            ItemsListBox.ItemTemplate = CreateLibraryVideoTemplate();

            var listBorder = new Border
            {
                Background = CardBackgroundBrush,
                CornerRadius = new CornerRadius(10),
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                Child = ItemsListBox
            };
            Grid.SetRow(listBorder, 1);

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { titleBar, listBorder }
            };
            Grid.SetRow(grid, 1);
            Grid.SetColumn(grid, 1);
            return grid;
        }

        private Border BuildFooter()
        {
            // The footer sits in row 2 and spans both columns. The root's Auto row sizes it to its
            // text.
            var footer = new Border
            {
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 8, 0, 0),
                Background = CardBackgroundBrush,
                CornerRadius = new CornerRadius(8),
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                Child = CreateBoundText("FooterText", 11, new ImmutableSolidColorBrush(0xFF5A5A70))
            };
            Grid.SetRow(footer, 2);
            Grid.SetColumn(footer, 0);
            Grid.SetColumnSpan(footer, 2);
            return footer;
        }

        /// <summary>
        /// A shared card frame used by the sidebar cards. Only the bottom margin varies, which lets
        /// stacked cards sit 8 pixels apart with no spacing on the parent panel.
        /// </summary>
        private static Border CreateCard(Control child, double bottomMargin = 8)
        {
            return new Border
            {
                Padding = new Thickness(12),
                Background = CardBackgroundBrush,
                CornerRadius = new CornerRadius(10),
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, bottomMargin),
                Child = child
            };
        }

        /// <summary>
        /// A row of the Libraries list: the library's name over its path.
        /// </summary>
        private static FuncDataTemplate<LibraryItemViewModel> CreateLibraryItemTemplate()
        {
            // Both lambda parameters, the item and the name scope, are ignored. The returned panel
            // gets the LibraryItemViewModel as its data context, so the relative paths "Name" and
            // "Path" resolve on that item. A new panel is built for each realized row.
            return new FuncDataTemplate<LibraryItemViewModel>((_, _) => new StackPanel
            {
                Margin = new Thickness(6, 4, 6, 4),
                Children =
                {
                    CreateBoundText("Name", 13),
                    CreateBoundText("Path", 10, MutedBrush)
                }
            });
        }

        /// <summary>
        /// A card of the video list, built by BuildMediaItem and bound to its LibraryVideoViewModel.
        /// </summary>
        private FuncDataTemplate<LibraryVideoViewModel> CreateLibraryVideoTemplate()
        {
            // This method is an instance method, not static, because it calls BuildMediaItem on
            // this window. Each generated card receives its LibraryVideoViewModel as data context.
            return new FuncDataTemplate<LibraryVideoViewModel>((_, _) => BuildMediaItem());
        }

        /// <summary>
        /// A muted, semi-bold caption shared by the card titles. The text is fixed, not bound.
        /// </summary>
        private static TextBlock CreateSectionHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = MutedBrush
            };
        }

        /// <summary>
        /// Binds Text to a path on the current data context and never assigns the text directly.
        /// When foreground is null, no local brush is set, so the TextBlock style's TextBrush
        /// applies, or a later Foreground binding does, as with the FFmpeg status. NoWrap is the
        /// default, so long values are cut off unless Wrap is passed.
        /// </summary>
        private static TextBlock CreateBoundText(string path, double fontSize, IBrush? foreground = null, TextWrapping wrapping = TextWrapping.NoWrap)
        {
            var textBlock = new TextBlock
            {
                FontSize = fontSize,
                TextWrapping = wrapping
            };
            if (foreground != null)
            {
                textBlock.Foreground = foreground;
            }
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            return textBlock;
        }
    }
}
