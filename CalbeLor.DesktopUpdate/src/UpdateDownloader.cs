using System.Security.Cryptography;

namespace CalbeLor.DesktopUpdate;

/// <summary>Fetches an installer into &lt;dataRoot&gt;/&lt;productId&gt;/ and verifies its size and SHA-256.</summary>
public sealed class UpdateDownloader(HttpClient http, string dataRoot)
{
  /// <summary>
  /// Returns the verified installer's path. Progress runs 0-100 and reaches 100 before
  /// verification. Failures throw <see cref="UpdateException"/>; only cancellation throws otherwise.
  /// </summary>
  public async Task<string> DownloadAsync(string productId, UpdateDownload download, IProgress<double> progress, CancellationToken ct)
  {
    var path = Path.Combine(dataRoot, productId, download.FileName);
    long received = 0;
    byte[] hash;
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      using var response = await http.GetAsync(download.Uri, HttpCompletionOption.ResponseHeadersRead, ct);
      response.EnsureSuccessStatusCode();
      var total = download.SizeBytes > 0 ? download.SizeBytes : response.Content.Headers.ContentLength ?? 0;
      using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
      await using (var source = await response.Content.ReadAsStreamAsync(ct))
      await using (var file = File.Create(path))
      {
        var buffer = new byte[81920];
        for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
        {
          await file.WriteAsync(buffer.AsMemory(0, read), ct);
          sha.AppendData(buffer, 0, read);
          received += read;
          if (total > 0)
          {
            progress.Report(Math.Min(100, received * 100.0 / total));
          }
        }
      }

      progress.Report(100);
      hash = sha.GetHashAndReset();
    }
    catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
    {
      throw new UpdateException("The installer could not be downloaded: " + exception.Message, exception);
    }

    if ((download.SizeBytes > 0 && received != download.SizeBytes)
      || !string.Equals(Convert.ToHexString(hash), download.Sha256, StringComparison.OrdinalIgnoreCase))
    {
      File.Delete(path);
      throw new UpdateException("The downloaded installer did not match the catalog, so it was deleted. Try again later.");
    }

    return path;
  }
}
