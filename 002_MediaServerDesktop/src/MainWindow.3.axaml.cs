/*
 * Builds one media item card entirely in code, with every shown value coming from bindings
 * resolved against whatever DataContext the returned control receives. BuildMediaItem assembles a
 * bordered card holding a status color strip, a title row with a status badge, a progress bar and
 * a row of detail chips, and attaches a context menu whose entries carry the item's Id in their
 * Tag. CreateChip supplies each small labelled chip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Linq;

namespace MediaServer.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Takes no item data, so one call per card is enough and bindings fill it in. The flyout is
    /// built first because the root Border takes it as ContextFlyout, and each call creates a
    /// separate menu.
    /// </summary>
    private Control BuildMediaItem()
    {
        var menu = new MenuFlyout();

        var reprobeItem = new MenuItem { Header = "Re-probe" };
        reprobeItem.Click += ReprobeItem_Click;
        // Tag is bound to the card's item Id, which each menu handler acts on.
        reprobeItem.Bind(Control.TagProperty, new Binding("Id"));
        menu.Items.Add(reprobeItem);

        var retranscodeItem = new MenuItem { Header = "Re-transcode" };
        retranscodeItem.Click += RetranscodeItem_Click;
        retranscodeItem.Bind(Control.TagProperty, new Binding("Id"));
        menu.Items.Add(retranscodeItem);

        menu.Items.Add(new Separator());

        var removeItem = new MenuItem { Header = "Remove from list" };
        removeItem.Click += RemoveItemFromList_Click;
        removeItem.Bind(Control.TagProperty, new Binding("Id"));
        // The red text and the separator above it set removal apart from the two processing
        // actions.
        removeItem.Foreground = new SolidColorBrush(Color.Parse("#FF6B6B"));
        menu.Items.Add(removeItem);

        var root = new Border
        {
            Margin = new Thickness(0, 0, 0, 5),
            Background = new SolidColorBrush(Color.Parse("#1E1E2A")),
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.Parse("#2D2D3A")),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            ContextFlyout = menu
        };
        // A right-click opens only the context menu: it must not select the card, since selecting
        // opens the modal action dialog, which would block the menu.
        root.AddHandler(PointerPressedEvent, (_, e) => e.Handled |= e.GetCurrentPoint(root).Properties.IsRightButtonPressed);

        // A fixed 4-unit first column holds the status strip, and the content takes the remaining
        // width.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
        root.Child = layout;

        // Only the left corners are rounded, with the same radius as the root, so the strip
        // follows the card's left edge.
        var statusStrip = new Border { CornerRadius = new CornerRadius(8, 0, 0, 8) };
        Grid.SetColumn(statusStrip, 0);
        statusStrip.Bind(Border.BackgroundProperty, new Binding("StatusColor"));
        layout.Children.Add(statusStrip);

        var content = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(10, 8, 10, 8)
        };
        Grid.SetColumn(content, 1);
        layout.Children.Add(content);

        // The badge keeps its natural width and the title gets the rest, trimming with an ellipsis
        // when a long file name does not fit.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(header);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#E8E8F0")),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("FileName"));
        header.Children.Add(title);

        var badge = new Border
        {
            Margin = new Thickness(12, 0, 0, 0),
            Background = new SolidColorBrush(Color.Parse("#111118")),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 1);
        header.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // The strip and the badge text bind the same StatusColor, so one status value colors both.
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("StatusColor"));
        badge.Child = badgeText;

        // The 0 to 100 range treats Progress as a percentage: a value of 42.5 fills 42.5% of the
        // bar.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100
        };
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsTranscoding"));
        content.Children.Add(progress);

        var chips = new WrapPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(chips);

        // Display order follows the order of these adds, and the WrapPanel moves chips to a new
        // line when the card is narrow.
        chips.Children.Add(CreateChip("Container", "#4A6CFF"));
        chips.Children.Add(CreateChip("Resolution", "#8A8AA0"));
        chips.Children.Add(CreateChip("VideoCodec", "#8A8AA0"));
        chips.Children.Add(CreateChip("AudioCodec", "#8A8AA0"));
        chips.Children.Add(CreateChip("Duration", "#8A8AA0"));
        chips.Children.Add(CreateChip("FileSize", "#8A8AA0"));
        chips.Children.Add(CreateChip("Bitrate", "#8A8AA0"));

        // This chip shows and hides with IsTranscoding, like the progress bar.
        var progressChip = CreateChip("ProgressText", "#FBBF24");
        progressChip.Bind(Visual.IsVisibleProperty, new Binding("IsTranscoding"));
        chips.Children.Add(progressChip);

        return root;
    }

    /// <summary>
    /// The path is a binding path on the DataContext, and color must be a string Color.Parse
    /// accepts, otherwise it throws. The Border is returned so callers can bind more properties on
    /// it, as with IsVisible for the progress chip.
    /// </summary>
    private static Border CreateChip(string path, string color)
    {
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#111118")),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(0, 0, 4, 2)
        };

        var text = new TextBlock
        {
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.Parse(color))
        };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        chip.Child = text;

        return chip;
    }
}
