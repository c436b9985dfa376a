/*
 * Builds a fixed-size, borderless, centred window that shows the application icon above the window
 * title on a dark background. Its whole layout is built in the constructor, so nothing needs
 * setting after construction.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;

namespace MediaServer.Desktop
{
    /// <summary>
    /// The undecorated start-up window: the app icon and the window's title, shown by App for about
    /// three seconds before the main window opens.
    /// </summary>
    public class SplashWindow : Window
    {
        public SplashWindow()
        {
            Title = "HomeStream Server";
            Width = 420;
            Height = 260;
            CanResize = false;
            SystemDecorations = SystemDecorations.None;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.Parse("#0F0F14"));
            // The icon resource is opened twice, once for the WindowIcon and once for the Bitmap
            // below, since each constructor reads its own stream.
            Icon = new WindowIcon(AssetLoader.Open(new Uri(MainWindow.AppIconUri)));
            // The TextBlock reuses Title, which is why Title is assigned before Content.
            Content = new StackPanel
            {
                Spacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Image { Source = new Bitmap(AssetLoader.Open(new Uri(MainWindow.AppIconUri))), Width = 96, Height = 96 },
                    new TextBlock { Text = Title, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#4A6CFF")) }
                }
            };
        }
    }
}
