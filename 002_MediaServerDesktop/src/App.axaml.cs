/*
 * Starts the desktop application and chooses its first window once the framework is ready. If the
 * app's base directory is under /Volumes/, a fixed message window is shown and the method returns
 * early. Otherwise a splash window opens, and a one-shot dispatcher timer later replaces it with
 * the main window. If creating the splash throws, the main window opens at once, and failures are
 * written to standard error.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
namespace MediaServer.Desktop
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Disk image guard: if we're running from a mounted volume,
                // ask the user to move the app to Applications instead of
                // booting from there.
                string assembly = System.AppContext.BaseDirectory;
                // The match is a case-insensitive prefix test, so "/volumes/Disk/App/" matches
                // too.
                if (assembly.StartsWith("/Volumes/", StringComparison.OrdinalIgnoreCase))
                {
                    var quitWin = new Avalonia.Controls.Window
                    {
                        Title = "Move to Applications",
                        Width = 460,
                        Height = 180,
                        CanResize = false,
                        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen
                    };
                    quitWin.Content = new Avalonia.Controls.TextBlock
                    {
                        Text = "HomeStream Server is running from the disk image.\n\nPlease drag 'HomeStream Server' to your Applications folder, then launch it from there.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Margin = new Avalonia.Thickness(24),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    };
                    desktop.MainWindow = quitWin;
                    quitWin.Show();
                    // Returning here skips the splash, the main window, the startup log line and
                    // the base call.
                    return;
                }

                try
                {
                    var splash = new SplashWindow();
                    // The splash becomes MainWindow first, so the desktop lifetime holds a window
                    // while the timer waits.
                    desktop.MainWindow = splash;
                    splash.Show();

                    // Show splash for ~3 seconds, then launch main window in same desktop
                    Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                    {
                        try
                        {
                            var mw = new MainWindow();
                            // MainWindow is switched before the splash closes, so it never refers
                            // to a closed window.
                            desktop.MainWindow = mw;
                            mw.Show();
                            splash.Close();
                        }
                        catch (Exception ex)
                        {
                            // On failure the error is only logged, and the splash stays open.
                            System.Console.Error.WriteLine(
                                $"MainWindow launch failed: {ex}");
                        }
                    }, TimeSpan.FromSeconds(3));
                }
                catch (Exception ex)
                {
                    System.Console.Error.WriteLine(
                        $"Splash launch failed: {ex}");
                    // This fallback is not wrapped in a try, so an exception here leaves the
                    // method.
                    var mw = new MainWindow();
                    desktop.MainWindow = mw;
                    mw.Show();
                }
            }

            // This logs when the timer is scheduled, before the main window has appeared.
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [App] Avalonia desktop app started");

            base.OnFrameworkInitializationCompleted();
        }
    }
}
