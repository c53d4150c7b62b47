using System.Reflection;
using System.Runtime.InteropServices;

namespace CalbeLor.DesktopUpdate;

/// <summary>This build of a product: who it is, which version is installed, and where its catalog is.</summary>
public sealed record UpdateProduct(string ProductId, string DisplayName, Version InstalledVersion, Uri CatalogUri)
{
  /// <summary>The installer flavour this computer needs, matched against the catalog's "architecture".</summary>
  public Architecture Architecture { get; } = RuntimeInformation.OSArchitecture;

  public string InstalledVersionText => ReleaseVersion.Format(InstalledVersion);

  /// <summary>
  /// Reads the product from the assembly's metadata (keys UpdateProductId, UpdateProductName and
  /// UpdateCatalogUri, set from MSBuild properties of the same names) and its informational or
  /// assembly version. Null when the id, the version or an absolute catalog address is missing.
  /// </summary>
  public static UpdateProduct? TryFromAssembly(Assembly assembly)
  {
    var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
      .Where(a => !string.IsNullOrWhiteSpace(a.Value))
      .ToDictionary(a => a.Key, a => a.Value!.Trim());
    // The SDK appends "+<commit>" to the informational version.
    var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
    var version = Version.TryParse(informational, out var parsed) ? parsed : assembly.GetName().Version;

    return metadata.TryGetValue("UpdateProductId", out var id)
      && metadata.TryGetValue("UpdateCatalogUri", out var catalog)
      && Uri.TryCreate(catalog, UriKind.Absolute, out var catalogUri)
      && version is not null
        ? new UpdateProduct(id, metadata.GetValueOrDefault("UpdateProductName", id), version, catalogUri)
        : null;
  }
}

public static class ReleaseVersion
{
  /// <summary>The display form, e.g. "1.4.2"; a revision is shown only when it is set.</summary>
  public static string Format(Version version) => version.Revision > 0
    ? version.ToString(4)
    : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
}
