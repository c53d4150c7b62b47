using System.Windows;
using System.Windows.Threading;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Logging;
using CalbeLor.LegacyMigrator.Theme;
using CalbeLor.LegacyMigrator.ViewModels;
using CalbeLor.LegacyMigrator.Views;
using Serilog;

namespace CalbeLor.LegacyMigrator;

public partial class App : Application
{
    private ShellViewModel? _shell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // The file log sits in the folder the Logs page opens; the UI sink feeds the Logs page and
        // the activity feed.
        var sink = new UiLogSink();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Sink(sink)
            .WriteTo.File(Path.Combine(new ProfileStore().LogsDirectory, "migrator-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        // The theme is applied before the shell exists, since the shell reads the preference.
        ThemeManager.ApplyPreference(UserUiSettings.Load().ThemePreference, persist: false);

        _shell = new ShellViewModel(sink);
        MainWindow = new MainWindow { DataContext = _shell };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _shell?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// A failing command is logged (and so reaches the activity feed) instead of closing the app.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unexpected error: {Message}", e.Exception.Message);
        e.Handled = true;
    }
}
