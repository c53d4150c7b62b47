using System.Security.Cryptography;
using System.Text;

namespace CalbeLor.LegacyMigrator.Core.Security;

/// <summary>
/// Protects secrets (e.g. a saved connection's password) at rest. On Windows this uses DPAPI via
/// <c>System.Security.Cryptography.ProtectedData</c> with our own entropy.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Changing these bytes makes every value protected under the old entropy unreadable, and
    /// Unprotect then returns an empty string.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalbeLor.LegacyMigrator.v1");

    /// <summary>True when secrets can be saved on this platform (currently Windows only).</summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Protects <paramref name="plaintext"/> for later decryption at <paramref name="scope"/>. The default
    /// ties decryption to the Windows user (other accounts can't read it); <see
    /// cref="SecretProtectionScope.LocalMachine"/> lets any process on this logged-on machine decrypt it.
    /// </summary>
    public static string Protect(string plaintext, SecretProtectionScope scope = SecretProtectionScope.CurrentUser)
        => ProtectInternal(plaintext, scope);

    private static string ProtectInternal(string plaintext, SecretProtectionScope scope)
    {
        // Null is rejected before the platform check, so the argument error shows up on every OS.
        ArgumentNullException.ThrowIfNull(plaintext);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Saving passwords requires Windows DPAPI. Leave the password blank and enter it per run.");
        }

        // Any scope other than LocalMachine maps to CurrentUser.
        DataProtectionScope dataScope = scope == SecretProtectionScope.LocalMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, dataScope));
    }

    /// <summary>
    /// Decrypts a value produced by <see cref="Protect"/>; returns an empty string when the value is blank,
    /// malformed, unreadable at <paramref name="scope"/>, or the platform is not Windows.
    /// </summary>
    public static string Unprotect(string protectedBase64, SecretProtectionScope scope = SecretProtectionScope.CurrentUser)
    {
        // Blank values and non-Windows platforms give an empty string instead of throwing, so a
        // run falls back to asking for the password.
        if (string.IsNullOrWhiteSpace(protectedBase64) || !OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        // The scope must match the one used when protecting. A mismatch shows up as a
        // CryptographicException below, which also yields an empty string.
        DataProtectionScope dataScope = scope == SecretProtectionScope.LocalMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        try
        {
            byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, dataScope);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (FormatException)
        {
            return string.Empty;
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }
}
