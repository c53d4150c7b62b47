using System.Net.Http.Json;
using System.Text.Json;

namespace CalbeLor.DesktopUpdate;

/// <summary>
/// A published installer a product's catalog offers for this computer.
/// </summary>
public sealed record UpdateDownload(Uri Uri, string FileName, string Sha256, long SizeBytes);

/// <summary>
/// The outcome of reading a product's catalog, ready for an application to present.
/// </summary>
public sealed record UpdateCheckResult(
  UpdateCheckOutcome Outcome,
  string Message,
  Version? LatestVersion = null,
  UpdateDownload? Download = null,
  Uri? DownloadPageUri = null,
  Uri? ReleaseNotesUri = null);

/// <summary>The checker's verdict on a product's catalog.</summary>
public enum UpdateCheckOutcome
{
  UpToDate,
  UpdateAvailable,
  Failed,
}

/// <summary>
/// Reads a product's catalog and compares it with the installed version. The catalog is JSON:
/// <c>{"version": "1.5.0", "message"?, "releaseNotesUrl"?, "downloadPageUrl"?,
/// "installers"?: [{"architecture": "x64", "url", "sha256", "size"}]}</c>; URLs may be relative to
/// the catalog's own address.
/// </summary>
public sealed class UpdateChecker(HttpClient http)
{
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>Every failure comes back as a Failed outcome; only cancellation throws.</summary>
  public async Task<UpdateCheckResult> CheckAsync(UpdateProduct product, CancellationToken ct)
  {
    try
    {
      var catalog = await http.GetFromJsonAsync<Catalog>(product.CatalogUri, Json, ct)
        ?? throw new JsonException("The catalog is empty.");
      var latest = Normalize(Version.Parse(catalog.Version));
      if (latest <= Normalize(product.InstalledVersion))
      {
        return new(UpdateCheckOutcome.UpToDate, $"{product.DisplayName} {product.InstalledVersionText} is up to date.");
      }

      Uri? Resolve(string? url) => url is null ? null : new Uri(product.CatalogUri, url);
      var installer = catalog.Installers?.FirstOrDefault(i =>
        string.Equals(i.Architecture, product.Architecture.ToString(), StringComparison.OrdinalIgnoreCase));
      UpdateDownload? download = null;
      if (installer is not null)
      {
        var uri = new Uri(product.CatalogUri, installer.Url);
        download = new UpdateDownload(uri, Path.GetFileName(uri.LocalPath), installer.Sha256, installer.Size);
      }

      return new(UpdateCheckOutcome.UpdateAvailable, catalog.Message ?? $"Version {ReleaseVersion.Format(latest)} is available.",
        latest, download, Resolve(catalog.DownloadPageUrl), Resolve(catalog.ReleaseNotesUrl));
    }
    catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
    {
      // A timeout surfaces as a cancellation the caller did not ask for, so it is a failure too.
      return new(UpdateCheckOutcome.Failed, "The update catalog could not be read: " + exception.Message);
    }
  }

  // "1.5" and "1.5.0.0" are the same release.
  private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

  private sealed record Catalog(string Version, string? Message, string? ReleaseNotesUrl, string? DownloadPageUrl, Installer[]? Installers);

  private sealed record Installer(string Architecture, string Url, string Sha256, long Size);
}
