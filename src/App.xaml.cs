using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using TelteRix.ViewModels;

[assembly: BootstrapperApplication(typeof(TelteRix.BootstrapperApp))]

namespace TelteRix;

public partial class App : Application
{
}

/// <summary>
/// BootstrapperApp — main entry point of the bootstrapper UI.
/// </summary>
public class BootstrapperApp : BootstrapperApplication
{
    public static Dispatcher Dispatcher { get; private set; } = null!;
    public static IntPtr MainWindowHandle { get; private set; }

    protected override void Run()
    {
        App app = new App();
        app.InitializeComponent();
        app.DispatcherUnhandledException += (s, e) => { e.Handled = true; Engine.Log(LogLevel.Error, e.Exception.ToString()); };
        // Set before Engine.Detect, so detection callbacks can already reach the UI thread through
        // it.
        Dispatcher = app.Dispatcher;

        // Detect language from system
        string lang = DetectLanguage();

        var vm = new MainViewModel(this) { AppLanguage = lang };

        // Load localized strings
        Strings.Load(lang);

        var window = new MainWindow(vm);
        // The Win32 handle exists only after SourceInitialized; reading it earlier gives
        // IntPtr.Zero.
        window.SourceInitialized += (s, e) =>
        {
            MainWindowHandle = new WindowInteropHelper(window).Handle;
        };
        app.MainWindow = window;

        // Start the WiX engine
        Engine.Detect();

        window.Show();
        app.Run();

        // app.Run blocks until WPF shuts down; only then is Burn told to quit, with the run's result.
        Engine.Quit(vm.ExitCode);
    }

    internal static string DetectLanguage()
    {
        // Matching is by prefix, so "pt-PT" maps to "pt-BR" and "zh-TW" to "zh-CN"; any other
        // culture gets en-US.
        string culture = System.Globalization.CultureInfo.CurrentUICulture.Name;
        return culture switch
        {
            var c when c.StartsWith("pt") => "pt-BR",
            var c when c.StartsWith("es") => "es-ES",
            var c when c.StartsWith("fr") => "fr-FR",
            var c when c.StartsWith("de") => "de-DE",
            var c when c.StartsWith("ru") => "ru-RU",
            var c when c.StartsWith("zh") => "zh-CN",
            _ => "en-US"
        };
    }
}
