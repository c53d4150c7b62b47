using System.ComponentModel;
using System.Diagnostics;

namespace CalbeLor.DesktopUpdate;

/// <summary>The operating system's side of an update: the browser and the installer.</summary>
public interface IUpdateShell
{
  void OpenInBrowser(Uri uri);

  void LaunchInstaller(string path);
}

/// <summary>Opens through the Windows shell; the installer runs elevated, so Windows asks for permission.</summary>
public sealed class WindowsUpdateShell : IUpdateShell
{
  public void OpenInBrowser(Uri uri) =>
    Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }, "The browser could not be opened");

  public void LaunchInstaller(string path) =>
    Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" }, "The installer could not be started");

  private static void Start(ProcessStartInfo info, string failure)
  {
    try
    {
      Process.Start(info)?.Dispose();
    }
    catch (Win32Exception exception)
    {
      // Also raised when the user declines the administrator prompt.
      throw new UpdateException($"{failure}: {exception.Message}", exception);
    }
  }
}
