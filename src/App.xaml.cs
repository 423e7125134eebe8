/*
 * Hosts the WinUI application object. It takes the startup options that Program sets, logs any
 * unhandled exception as fatal, and on launch builds and activates the main window with those
 * options.
 */
using Haruspis.Services;
using Microsoft.UI.Xaml;
using Serilog;

namespace Haruspis;

public partial class App : Application
{
    private Window? _window;
    private readonly RuntimeOptions _runtimeOptions;

    internal static RuntimeOptions StartupOptions { get; set; } = RuntimeOptions.Default;

    public App()
    {
        // Options are read once here, so StartupOptions must be assigned before App is
        // constructed.
        _runtimeOptions = StartupOptions;
        UnhandledException += OnUnhandledException;
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow(_runtimeOptions);
        _window.Activate();
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Unhandled exception");
    }
}
