using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Logging;

namespace CalbeLor.LegacyMigrator.ViewModels;

/// <summary>The log page: what the UI sink has written this session, newest first, and the log folder.</summary>
public sealed partial class LogsViewModel : PageViewModel
{
    private const int MaxEntries = 1000;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    public LogsViewModel(UiLogSink sink)
        : base("Logs", "M5 4 H15 L19 8 V20 H5 Z M8 11 H16 M8 14 H16 M8 17 H13")
    {
        sink.Written += OnWritten;
    }

    public ObservableCollection<LogEntry> Entries { get; } = [];

    public string LogDirectory { get; } = new ProfileStore().LogsDirectory;

    [RelayCommand]
    private void OpenLogFolder()
    {
        Directory.CreateDirectory(LogDirectory);
        Process.Start(new ProcessStartInfo(LogDirectory) { UseShellExecute = true });
    }

    [RelayCommand]
    private void Clear() => Entries.Clear();

    /// <summary>Events may be logged from any thread; the list is only touched on the UI thread.</summary>
    private void OnWritten(object? sender, LogEntry entry)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => OnWritten(sender, entry));
            return;
        }

        Entries.Insert(0, entry);
        if (Entries.Count > MaxEntries)
            Entries.RemoveAt(Entries.Count - 1);
    }
}
