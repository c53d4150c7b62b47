/*
 * Two secret-protection scopes with explicit values; CurrentUser is the zero default.
 */
namespace CalbeLor.LegacyMigrator.Core.Security;

public enum SecretProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}
