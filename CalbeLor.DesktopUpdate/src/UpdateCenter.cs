using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Windows.Input;

namespace CalbeLor.DesktopUpdate;

/// <summary>
/// The per-process coordinator for checking, downloading, and installing updates. It owns the
/// visible state, the persisted preferences, the reminder, and the confirmation and hand-off to
/// the installer.
/// </summary>
/// <remarks>
/// The status line, the Settings page, and the banner all bind to the state exposed here.
/// </remarks>
public sealed class UpdateCenter : INotifyPropertyChanged, IDisposable
{
  /// <summary>The first automatic check waits this long after the schedule starts.</summary>
  public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);

  /// <summary>How often a running application re-checks.</summary>
  public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

  /// <summary>At most one reminder per version per this interval.</summary>
  public static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(3);

  /// <summary>
  /// One client is shared across every coordinator built by ForApplication and is created on first
  /// use.
  /// </summary>
  private static readonly Lazy<HttpClient> SharedHttp = new(CreateHttpClient);

  private readonly UpdateProduct? _product;
  private readonly UpdateHost _host;
  private readonly UpdateChecker _checker;
  private readonly UpdateDownloader _downloader;
  private readonly UpdatePreferencesStore? _store;
  private readonly IUpdateShell _shell;
  private readonly TimeProvider _time;
  private readonly DelegateCommand _check;
  private readonly DelegateCommand _install;
  private readonly DelegateCommand _dismiss;
  private readonly DelegateCommand _releaseNotes;

  private UpdatePreferences _preferences;
  private UpdateCheckResult? _available;
  private CancellationTokenSource? _lifetime;
  private bool _bannerDismissed;
  private bool _busy;

  /// <summary>
  /// Where downloaded installers and update preferences are kept.
  /// </summary>
  public static string DefaultDataRoot { get; } =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeLor", "Updates");

  /// <summary>
  /// Creates a coordinator directly, for hosts that construct their own shell or supply a clock
  /// under test. Applications should normally resolve one with <see cref="ForApplication"/>.
  /// </summary>
  public UpdateCenter(UpdateProduct? product, UpdateHost host, HttpClient http, string dataRoot,
    IUpdateShell shell, TimeProvider? time = null)
  {
    ArgumentNullException.ThrowIfNull(host);
    ArgumentNullException.ThrowIfNull(http);
    ArgumentNullException.ThrowIfNull(shell);

    _product = product;
    _host = host;
    _shell = shell;
    _time = time ?? TimeProvider.System;
    _checker = new UpdateChecker(http);
    _downloader = new UpdateDownloader(http, dataRoot);
    // Preferences are kept per product under the data root. A build with no product has no store,
    // so its preferences live only in memory and start from defaults.
    _store = product is null ? null : new UpdatePreferencesStore(Path.Combine(dataRoot, product.ProductId, "update-settings.json"));
    _preferences = _store?.Load() ?? new UpdatePreferences();

    _check = new DelegateCommand(() => _ = CheckAsync(), () => IsConfigured && !IsBusy);
    _install = new DelegateCommand(() => _ = InstallAsync(), () => IsUpdateAvailable && !IsBusy);
    _dismiss = new DelegateCommand(DismissBanner);
    _releaseNotes = new DelegateCommand(OpenReleaseNotes, () => HasReleaseNotes);

    StatusText = product is null
      ? "Updates are not available in this build."
      : $"Version {product.InstalledVersionText} is installed.";
  }

  /// <summary>
  /// Raised whenever a visible value changes.
  /// </summary>
  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// Raised when a background check finds something new, so the host can show its own notice.
  /// </summary>
  public event EventHandler<UpdateAnnouncedEventArgs>? UpdateAnnounced;

  /// <summary>
  /// True when this build knows its own version, without which an update cannot be recognised.
  /// </summary>
  public bool IsConfigured => _product is not null;

  /// <summary>The product's display name, for the Settings page.</summary>
  public string ProductName => _product?.DisplayName ?? "This application";

  /// <summary>The installed version as shown in the status line and the release-notes heading.</summary>
  public string InstalledVersion => _product?.InstalledVersionText ?? "unknown";

  /// <summary>The version awaiting installation, or null once nothing newer is known.</summary>
  public string? LatestVersion => _available?.LatestVersion is { } version ? ReleaseVersion.Format(version) : null;

  /// <summary>The current step of the check-download-install flow.</summary>
  public UpdateState State { get; private set; }

  /// <summary>The status sentence the Settings page shows.</summary>
  public string StatusText { get; private set; }

  /// <summary>A short sentence for the navigation-bar check button's tooltip.</summary>
  public string ShortStatusText => State switch
  {
    UpdateState.Checking => "Checking for updates…",
    UpdateState.Downloading => $"Downloading {DownloadPercent:0}%",
    UpdateState.InstallerStarted => "Installer is open",
    UpdateState.Failed => "Update check failed",
    _ => _available?.LatestVersion is { } latest && IsUpdateAvailable
      ? "Version " + ReleaseVersion.Format(latest) + " available"
      : State == UpdateState.UpToDate ? "Up to date" : string.Empty,
  };

  /// <summary>The most recent problem, or null once a check or download has succeeded.</summary>
  public string? LastError { get; private set; }

  /// <summary>True while a check or a download is running, which keeps the actions disabled.</summary>
  public bool IsBusy => _busy;

  /// <summary>True once a newer compatible release is known and its installer has not been started.</summary>
  public bool IsUpdateAvailable => _available is not null && State is not UpdateState.InstallerStarted;

  /// <summary>True when the banner above the workspace should be shown.</summary>
  public bool IsBannerVisible => IsUpdateAvailable && !_bannerDismissed;

  /// <summary>True while the installer is downloading and verifying.</summary>
  public bool IsDownloading => State is UpdateState.Downloading;

  /// <summary>Installer download progress, 0 to 100.</summary>
  public double DownloadPercent { get; private set; }

  /// <summary>True when the available release carries a directly downloadable installer.</summary>
  public bool CanDownloadDirectly => _available?.Download is not null;

  /// <summary>The banner and Settings action name: a direct install, or one handed to a browser.</summary>
  public string InstallActionText => _available is not null && !CanDownloadDirectly
    ? "Open download page"
    : "Download and install";

  /// <summary>True when the available release points at a changelog.</summary>
  public bool HasReleaseNotes => _available?.ReleaseNotesUri is not null;

  /// <summary>When the catalog was last read successfully, in local time and the current culture.</summary>
  public string LastCheckedText => _preferences.LastCheckedUtc is { } lastChecked
    ? "Last checked " + lastChecked.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
    : "Not checked yet";

  /// <summary>
  /// Whether a newer release should be announced by a background check. The manual
  /// check-for-updates command always reports regardless.
  /// </summary>
  public bool NotifyWhenAvailable
  {
    get => _preferences.NotifyWhenAvailable;
    set
    {
      if (_preferences.NotifyWhenAvailable == value)
      {
        return;
      }

      // Reload the stored preferences before changing one field, so the save does not overwrite
      // reminder or last-checked values written since this instance last loaded them. With no
      // store, the in-memory copy is updated instead.
      var updated = _store?.Load() ?? _preferences;
      updated.NotifyWhenAvailable = value;
      _preferences = updated;
      _store?.Save(updated);
      Publish();

      // Turning notifications back on checks at once, but only after Start has created the
      // lifetime; before that, the schedule's first check covers it.
      if (value && _lifetime is { } lifetime)
      {
        _ = CheckInBackgroundAsync(lifetime.Token);
      }
    }
  }

  /// <summary>Re-checks the catalog on demand.</summary>
  public ICommand CheckCommand => _check;

  /// <summary>Downloads, verifies, and installs the available release.</summary>
  public ICommand InstallCommand => _install;

  /// <summary>Hides the banner until a newer version is announced.</summary>
  public ICommand DismissCommand => _dismiss;

  /// <summary>Opens the available release's changelog in the default browser.</summary>
  public ICommand ReleaseNotesCommand => _releaseNotes;

  /// <summary>
  /// Resolves the coordinator for the running application, carrying the catalog address from the
  /// host's configuration.
  /// </summary>
  public static UpdateCenter ForApplication(Assembly assembly, UpdateHost host)
  {
    ArgumentNullException.ThrowIfNull(host);

    var product = UpdateProduct.TryFromAssembly(assembly);
    if (product is not null && host.CatalogUri is { } catalogUri)
    {
      // A catalog address from the host's configuration takes precedence over the one read from
      // the assembly.
      product = product with { CatalogUri = catalogUri };
    }

    return new UpdateCenter(product, host, SharedHttp.Value, DefaultDataRoot, new WindowsUpdateShell());
  }

  /// <summary>
  /// Starts the schedule: a first check shortly after launch only when notifications are enabled,
  /// and then a re-check on a fixed interval. Safe to call more than once.
  /// </summary>
  public void Start()
  {
    // Without a product there is nothing to check. An existing lifetime means the schedule is
    // already running, which makes repeated calls harmless.
    if (_product is null || _lifetime is not null)
    {
      return;
    }

    _lifetime = new CancellationTokenSource();
    _ = RunScheduleAsync(_lifetime.Token);
  }

  /// <summary>Checks the catalog once, on demand: always runs (when idle), and always reports.</summary>
  public Task CheckAsync(CancellationToken ct = default) => RunCheckAsync(userInitiated: true, ct);

  internal Task CheckInBackgroundAsync(CancellationToken ct = default)
  {
    // Re-read the stored preferences so a disabled notification takes effect on the next
    // scheduled check.
    if (_store is not null && !_busy)
    {
      _preferences = _store.Load();
    }

    return _preferences.NotifyWhenAvailable ? RunCheckAsync(userInitiated: false, ct) : Task.CompletedTask;
  }

  /// <summary>
  /// Confirms with the user, downloads and verifies the installer, and hands it to Windows.
  /// </summary>
  public async Task InstallAsync(CancellationToken ct = default)
  {
    // A null latest version is treated like no update: without one there is nothing to name in the
    // confirmation or the status.
    if (_product is null || _available is not { LatestVersion: { } latestVersion } available || _busy)
    {
      return;
    }

    var version = ReleaseVersion.Format(latestVersion);
    LastError = null;

    try
    {
      if (available.Download is not { } download)
      {
        // A catalog that points at a download page hands off to the browser; there is no
        // installer to verify here.
        if (available.DownloadPageUri is { } pageUri)
        {
          _shell.OpenInBrowser(pageUri);
          Report(UpdateState.UpdateAvailable, "The download page for version " + version + " is open in your browser.");
          return;
        }

        Report(UpdateState.UpdateAvailable, $"Version {version} is available, but the catalog lists no installer for this computer ({_product.Architecture}).");
        return;
      }

      // The host's own "is this product idle right now" answer runs before the confirmation, so
      // the user is not first asked whether to install something that cannot be installed yet.
      // An empty or absent answer lets the install proceed.
      if (_host.InstallBlockedReason?.Invoke() is { Length: > 0 } blocked)
      {
        LastError = blocked;
        Report(UpdateState.UpdateAvailable, blocked);
        return;
      }

      // Only an explicit "no" stops the install; a host without a confirmation callback installs
      // without asking.
      if (_host.Confirm?.Invoke(ConfirmationText(version, download)) == false)
      {
        return;
      }

      _busy = true;
      DownloadPercent = 0;
      Report(UpdateState.Downloading, "Downloading version " + version + "…");

      // Progress is posted back to the context that started the install.
      var progress = new PostedProgress(percent =>
      {
        // Progress is posted, so a report can arrive after a failure or cancellation has already
        // moved the state on; such late reports are dropped so they cannot bring back a
        // downloading status.
        if (State is not UpdateState.Downloading)
        {
          return;
        }

        DownloadPercent = percent;
        // The downloader reports 100 before verification finishes, so the status switches to
        // verifying at that point rather than showing a finished download.
        StatusText = percent >= 100
          ? "Verifying the installer for version " + version + "…"
          : $"Downloading version {version}… {percent:0}%";
        Publish();
      });

      var installerPath = await _downloader.DownloadAsync(_product.ProductId, download, progress, ct);

      // The busy flag is cleared only after the installer has launched, so a second install cannot
      // start between download and launch. If launching throws an UpdateException, the handler
      // below clears the flag instead.
      _shell.LaunchInstaller(installerPath);
      _busy = false;
      // The banner stays hidden after hand-off; IsUpdateAvailable is also false in
      // InstallerStarted, so no action is offered for a version already being installed.
      _bannerDismissed = true;
      Report(UpdateState.InstallerStarted, "The installer for version " + version + " is open. Follow its steps to finish the update.");

      // With the installer open, the host may close the application so it can be replaced.
      // Hosts that do not supply this keep running.
      _host.CloseForInstall?.Invoke();
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      _busy = false;
      LastError = exception.Message;
      Report(UpdateState.UpdateAvailable, exception.Message);
    }
    catch (OperationCanceledException)
    {
      _busy = false;
      // Cancellation is not an error: LastError stays cleared and the status returns to the
      // catalog's message for the available release.
      Report(UpdateState.UpdateAvailable, available.Message);
    }
  }

  /// <summary>Stops scheduling future checks.</summary>
  public void Dispose()
  {
    _lifetime?.Cancel();
    _lifetime?.Dispose();
    _lifetime = null;
  }

  private async Task RunScheduleAsync(CancellationToken ct)
  {
    try
    {
      // Passing the clock into the delays lets a test TimeProvider drive the schedule. Cancelling
      // the token from Dispose ends the loop.
      await Task.Delay(FirstCheckDelay, _time, ct);
      while (true)
      {
        await CheckInBackgroundAsync(ct);
        await Task.Delay(CheckInterval, _time, ct);
      }
    }
    catch (OperationCanceledException)
    {
      // Application shutdown.
    }
    catch (ObjectDisposedException)
    {
      // The schedule was disposed while waiting.
    }
  }

  private async Task RunCheckAsync(bool userInitiated, CancellationToken ct)
  {
    if (_product is null || _busy)
    {
      return;
    }

    // Captured so a cancelled check, or a failed scheduled one, can restore exactly what was shown
    // before the checking status.
    var (priorState, priorStatus) = (State, StatusText);
    if (userInitiated)
    {
      LastError = null;
    }

    _busy = true;
    Report(UpdateState.Checking, "Checking for updates…");

    UpdateCheckResult result;
    try
    {
      result = await _checker.CheckAsync(_product, ct);
    }
    catch (OperationCanceledException)
    {
      _busy = false;
      Report(priorState, priorStatus);
      return;
    }
    catch (Exception exception)
    {
      result = new UpdateCheckResult(UpdateCheckOutcome.Failed, exception.Message);
    }

    _busy = false;

    switch (result.Outcome)
    {
      case UpdateCheckOutcome.UpdateAvailable:
        // A different version re-shows a dismissed banner; finding the same version again keeps
        // the user's dismissal.
        if (_available?.LatestVersion != result.LatestVersion)
        {
          _bannerDismissed = false;
        }

        _available = result;
        RememberCheck();
        Report(UpdateState.UpdateAvailable, result.Message);

        // Manual checks show their result on the page directly, so only background checks raise
        // the announcement.
        if (!userInitiated)
        {
          Announce(result);
        }

        break;

      case UpdateCheckOutcome.UpToDate:
        _available = null;
        RememberCheck();
        Report(UpdateState.UpToDate, result.Message);
        break;

      default:
        if (userInitiated)
        {
          LastError = result.Message;
          Report(UpdateState.Failed, result.Message);
        }
        else
        {
          // Scheduled checks fail silently; the next interval is the retry.
          Report(priorState, priorStatus);
        }

        break;
    }
  }

  private void Announce(UpdateCheckResult result)
  {
    // The preference is checked again here because a manual check can call in while notifications
    // are off.
    if (_product is null || result.LatestVersion is null || !_preferences.NotifyWhenAvailable)
    {
      return;
    }

    var latest = ReleaseVersion.Format(result.LatestVersion);
    var now = _time.GetUtcNow();
    // The same version is announced at most once per ReminderInterval. For example, with a 3-day
    // interval, a version announced at noon on day 0 is not announced again before noon on day 3.
    // A different version is announced at once.
    if (_preferences.LastAnnouncedVersion == latest
      && _preferences.LastAnnouncedUtc is { } announced
      && now - announced < ReminderInterval)
    {
      return;
    }

    // The announcement time is saved before raising the event, so a handler that throws cannot
    // cause a repeat announcement on the next check.
    _preferences.LastAnnouncedVersion = latest;
    _preferences.LastAnnouncedUtc = now;
    _store?.Save(_preferences);

    UpdateAnnounced?.Invoke(this, new UpdateAnnouncedEventArgs(
      _product.DisplayName,
      latest,
      $"{_product.DisplayName} {latest} is available. You have {_product.InstalledVersionText}."));
  }

  private void RememberCheck()
  {
    // Written only after a check reads the catalog successfully, which also clears the last
    // problem; failed checks leave the previous time in LastCheckedText.
    LastError = null;
    _preferences.LastCheckedUtc = _time.GetUtcNow();
    _store?.Save(_preferences);
  }

  private string ConfirmationText(string version, UpdateDownload download)
  {
    var lines = new List<string>
    {
      $"Download and install {ProductName} {version}?",
      string.Empty,
      "Installed version: " + InstalledVersion,
    };

    // A size of zero or less is treated as unknown, and the line is left out.
    if (download.SizeBytes > 0)
    {
      // Shown in binary megabytes with at most one decimal. For example, 52,428,800 bytes gives
      // "50 MB", and 1,572,864 bytes gives "1.5 MB".
      lines.Add($"Download size: {download.SizeBytes / 1_048_576.0:0.#} MB");
    }

    lines.Add(string.Empty);

    if (!string.IsNullOrWhiteSpace(_host.InstallNote))
    {
      lines.Add(_host.InstallNote);
      lines.Add(string.Empty);
    }

    // The wording must match whether the host will close the application after launching the
    // installer.
    lines.Add(_host.CloseForInstall is null
      ? "The installer opens once the download has been verified. Windows asks for administrator permission."
      : "The installer opens once the download has been verified, and " + ProductName + " closes so it can be replaced. Windows asks for administrator permission.");

    return string.Join(Environment.NewLine, lines);
  }

  private void DismissBanner()
  {
    _bannerDismissed = true;
    Publish();
  }

  private void OpenReleaseNotes()
  {
    if (_available?.ReleaseNotesUri is not { } uri)
    {
      return;
    }

    try
    {
      _shell.OpenInBrowser(uri);
    }
    catch (UpdateException exception)
    {
      // Keeps the current state and only replaces the status text, so a browser failure does not
      // disturb the update flow.
      Report(State, exception.Message);
    }
  }

  private void Report(UpdateState state, string status)
  {
    State = state;
    StatusText = status;
    Publish();
  }

  private void Publish()
  {
    // An empty property name tells bindings that every property may have changed, because most
    // visible values derive from State and _available.
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    // Command availability depends on the busy flag, the state and the available release, so it is
    // re-evaluated on every publish. The dismiss command is always enabled and needs no refresh.
    _check.RaiseCanExecuteChanged();
    _install.RaiseCanExecuteChanged();
    _releaseNotes.RaiseCanExecuteChanged();
  }

  private static HttpClient CreateHttpClient()
  {
    var http = new HttpClient();
    http.DefaultRequestHeaders.UserAgent.ParseAdd("CalbeLor-DesktopUpdate/1.0");
    return http;
  }

  private sealed class PostedProgress : IProgress<double>
  {
    private readonly Action<double> _report;
    private readonly SynchronizationContext? _context;

    public PostedProgress(Action<double> report)
    {
      _report = report;
      // The context is captured at construction, which happens on the thread that started the
      // install. Without a context, reports run on the calling thread.
      _context = SynchronizationContext.Current;
    }

    public void Report(double value)
    {
      if (_context is null)
      {
        _report(value);
        return;
      }

      _context.Post(_ => _report(value), null);
    }
  }
}
