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
