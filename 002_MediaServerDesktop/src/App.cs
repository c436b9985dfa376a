using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;

namespace MediaServer.Desktop
{
    public sealed class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            ClassicDesktopStyleApplicationLifetime? desktop =
                ApplicationLifetime as ClassicDesktopStyleApplicationLifetime;

            // Only the classic desktop lifetime has a main window. Under any other lifetime the
            // cast yields null and no window is created.
            if (desktop != null)
            {
                desktop.MainWindow = new MainWindow();
            }

            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [App] Avalonia desktop app started");

            base.OnFrameworkInitializationCompleted();
        }
    }
}
