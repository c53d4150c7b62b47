using System.Windows.Input;

namespace CalbeLor.DesktopUpdate;

/// <summary>The step of the check-download-install flow; Idle until the first check.</summary>
public enum UpdateState
{
  Idle,
  Checking,
  UpToDate,
  UpdateAvailable,
  Downloading,
  InstallerStarted,
  Failed,
}

/// <summary>What the host application lends the update center: settings and callbacks.</summary>
public sealed class UpdateHost
{
  /// <summary>Overrides the catalog address read from the assembly.</summary>
  public Uri? CatalogUri { get; init; }

  /// <summary>Asks the user the given question; false stops the install.</summary>
  public Func<string, bool>? Confirm { get; init; }

  /// <summary>Closes the application once the installer is open.</summary>
  public Action? CloseForInstall { get; init; }

  /// <summary>Why installing is not possible right now, or null/empty when it is.</summary>
  public Func<string?>? InstallBlockedReason { get; init; }

  /// <summary>An extra line for the confirmation question.</summary>
  public string? InstallNote { get; init; }
}

/// <summary>A failure the user can read, from downloading, verifying or starting something.</summary>
public sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>A background check found a release worth announcing.</summary>
public sealed class UpdateAnnouncedEventArgs(string productName, string version, string message) : EventArgs
{
  public string ProductName { get; } = productName;
  public string Version { get; } = version;
  public string Message { get; } = message;
}

/// <summary>A command that runs an action, enabled while the optional condition holds.</summary>
public sealed class DelegateCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
  public event EventHandler? CanExecuteChanged;

  public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

  public void Execute(object? parameter) => execute();

  public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
