/*
 * Drives UpdateCenter through an in-memory HTTP handler that serves byte bodies by request path,
 * and a shell stub that records the launched installer path. Serve writes a catalog whose single
 * installer matches the current OS architecture and, unless overridden, carries the real SHA-256
 * of the installer bytes. The tests cover version comparison, recovery from an unreadable catalog,
 * confirm-download-verify-launch, a hash mismatch, banner dismissal and persistence of update
 * settings under the temp root.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CalbeLor.DesktopUpdate;

namespace CalbeLor.LegacyMigrator.Tests;

public sealed class UpdateTests : IDisposable
{
  private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer");
  private readonly string _root = Directory.CreateTempSubdirectory().FullName;
  private readonly Server _server = new();
  private readonly Shell _shell = new();
  private bool _closed;
  private string? _question;

  public void Dispose() => Directory.Delete(_root, true);

  /// <summary>
  /// The installed version is 1.2.0, and the default host answers Confirm with true (the assigned
  /// question is non-null) after recording it, so an install proceeds and the prompt can be
  /// checked.
  /// </summary>
  private UpdateCenter Center(UpdateHost? host = null) => new(
    new UpdateProduct("app", "App", new Version(1, 2, 0), new Uri("http://127.0.0.1/catalog.json")),
    host ?? new UpdateHost { Confirm = q => (_question = q) != null, CloseForInstall = () => _closed = true },
    new HttpClient(_server), _root, _shell);

  /// <summary>
  /// The installer url "setup.exe" is relative; the test serves it at /setup.exe next to the
  /// catalog path.
  /// </summary>
  private void Serve(string version, string? sha = null) => _server.Files["/catalog.json"] = Encoding.UTF8.GetBytes(
    $$"""{"version":"{{version}}","installers":[{"architecture":"{{RuntimeInformation.OSArchitecture}}","url":"setup.exe","sha256":"{{sha ?? Convert.ToHexString(SHA256.HashData(Installer))}}","size":{{Installer.Length}}}]}""");

  [Theory]
  [InlineData("1.3", UpdateState.UpdateAvailable, "1.3.0")]
  [InlineData("1.2.0.0", UpdateState.UpToDate, null)]
  public async Task Check_compares_the_catalog_with_the_installed_version(string catalog, UpdateState state, string? latest)
  {
    Serve(catalog);
    var center = Center();
    await center.CheckAsync();
    Assert.Equal((state, latest, latest != null), (center.State, center.LatestVersion, center.IsBannerVisible));
  }

  [Fact]
  public async Task Unreadable_catalog_fails_without_staying_busy_and_a_later_good_check_clears_the_error()
  {
    // An HTML body cannot be read as the catalog, which drives the Failed state.
    _server.Files["/catalog.json"] = Encoding.UTF8.GetBytes("<html>");
    var center = Center();
    await center.CheckAsync();
    Assert.Equal(UpdateState.Failed, center.State);
    Assert.False(center.IsBusy);
    Assert.NotNull(center.LastError);

    Serve("1.2");
    await center.CheckInBackgroundAsync();
    Assert.Equal(UpdateState.UpToDate, center.State);
    Assert.Null(center.LastError);
  }

  [Fact]
  public async Task Install_confirms_downloads_verifies_launches_and_closes()
  {
    Serve("2.0");
    _server.Files["/setup.exe"] = Installer;
    var center = Center();
    await center.CheckAsync();
    await center.InstallAsync();

    Assert.StartsWith("Download and install App 2.0.0?", _question);
    // The launched path holds exactly the bytes served, so the download was written out whole
    // before launch.
    Assert.Equal(Installer, File.ReadAllBytes(_shell.Launched!));
    Assert.True(_closed);
    Assert.Equal(UpdateState.InstallerStarted, center.State);
  }

  [Fact]
  public async Task Install_with_a_bad_hash_reports_and_launches_nothing()
  {
    // Sixty-four zeros can never match the installer's hash, so verification fails and the state
    // falls back to UpdateAvailable.
    Serve("2.0", sha: new string('0', 64));
    _server.Files["/setup.exe"] = Installer;
    var center = Center();
    await center.CheckAsync();
    await center.InstallAsync();

    Assert.Null(_shell.Launched);
    Assert.False(_closed || center.IsBusy);
    Assert.Equal(UpdateState.UpdateAvailable, center.State);
    Assert.Contains("did not match", center.LastError);
  }

  [Fact]
  public async Task Dismissed_banner_returns_only_for_a_newer_version()
  {
    Serve("2.0");
    var center = Center();
    await center.CheckAsync();
    // A dismissal hides the banner for 2.0 only; a later catalog with 2.1 shows it again.
    center.DismissCommand.Execute(null);
    await center.CheckAsync();
    Assert.False(center.IsBannerVisible);

    Serve("2.1");
    await center.CheckAsync();
    Assert.True(center.IsBannerVisible);
  }

  [Fact]
  public void Corrupt_preferences_give_defaults_and_a_change_is_kept()
  {
    Directory.CreateDirectory(Path.Combine(_root, "app"));
    // Settings live at <root>/app/update-settings.json; unparsable JSON yields the default of
    // notifying, and a value set later is read back by a new instance.
    File.WriteAllText(Path.Combine(_root, "app", "update-settings.json"), "{not json");
    Assert.True(Center().NotifyWhenAvailable);

    Center().NotifyWhenAvailable = false;
    Assert.False(Center().NotifyWhenAvailable);
  }

  private sealed class Server : HttpMessageHandler
  {
    public readonly Dictionary<string, byte[]> Files = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
      Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
        : new HttpResponseMessage(HttpStatusCode.NotFound));
  }

  private sealed class Shell : IUpdateShell
  {
    public string? Launched;

    public void OpenInBrowser(Uri uri) { }

    public void LaunchInstaller(string path) => Launched = path;
  }
}
