using CalbeLor.LegacyMigrator.Core.Security;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>Connection settings for a single SQL Server database.</summary>
public sealed class SqlConnectionSettings
{
    /// <summary>SQL Server instance, e.g. <c>.\SQLEXPRESS</c> or <c>myserver.database.windows.net</c>.</summary>
    public string Server { get; set; } = string.Empty;

    /// <summary>Database (catalog) name.</summary>
    public string Database { get; set; } = string.Empty;

    /// <summary>
    /// When true, BuildConnectionString leaves out UserId and Password, and HasUsableConnection no
    /// longer requires a user id.
    /// </summary>
    public bool UseIntegratedSecurity { get; set; }

    public string UserId { get; set; } = string.Empty;

    /// <summary>In-memory password. Never persisted in plain text — see <see cref="ProtectedPassword"/>.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Password { get; set; } = string.Empty;

    /// <summary>Protected password as persisted in profile files.</summary>
    public string ProtectedPassword { get; set; } = string.Empty;

    /// <summary>Encrypt with TLS. Defaults to true: the SQL login and all migrated data must not travel in clear text.</summary>
    public bool Encrypt { get; set; } = true;

    /// <summary>Trust a server certificate that has no CA chain (common for on-prem SQL Server). Defaults to false: a valid chain and a matching hostname are required.</summary>
    public bool TrustServerCertificate { get; set; }

    /// <summary>Connection timeout in seconds.</summary>
    public int ConnectTimeoutSeconds { get; set; } = 30;

    /// <summary>Command timeout; 0 = unlimited (large migrations can take a long time).</summary>
    public int CommandTimeoutSeconds { get; set; } = 0;

    /// <summary>Builds the connection string from these settings.</summary>
    public string BuildConnectionString()
    {
        // Encrypt false maps to Optional, not Disabled. On the way back, FromConnectionString
        // reads any value other than Optional as true, so a Strict string is rebuilt as Mandatory.
        SqlConnectionStringBuilder builder = new()
        {
            // SQL Server addresses an instance purely by DataSource — a named instance is
            // written "SERVER\INSTANCE", not as a separate parameter.
            DataSource = Server,
            InitialCatalog = Database,
            IntegratedSecurity = UseIntegratedSecurity,
            Encrypt = Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = ConnectTimeoutSeconds,
            CommandTimeout = CommandTimeoutSeconds,
            ApplicationName = "CalbeLor.LegacyMigrator",
            Pooling = true,
            MultipleActiveResultSets = false,
        };

        // Credentials go into the string only for a SQL login, so a password kept in memory is
        // never sent when integrated security is on.
        if (!UseIntegratedSecurity)
        {
            builder.UserID = UserId;
            builder.Password = Password;
        }

        return builder.ConnectionString;
    }

    /// <summary>Prepares <see cref="ProtectedPassword"/> for serialization (called before saving a profile).</summary>
    public void ProtectPassword() =>
        ProtectedPassword = string.IsNullOrEmpty(Password) || !SecretProtector.IsSupported
            ? string.Empty
            : SecretProtector.Protect(Password, SecretProtectionScope.CurrentUser);

    /// <summary>Restores <see cref="Password"/> from <see cref="ProtectedPassword"/> (called after loading a profile).</summary>
    public void UnprotectPassword() =>
        Password = SecretProtector.Unprotect(ProtectedPassword, SecretProtectionScope.CurrentUser);

    /// <summary>Creates settings from an existing connection string.</summary>
    public static SqlConnectionSettings FromConnectionString(string connectionString)
    {
        // The builder throws ArgumentException on a malformed string or an unknown keyword;
        // nothing here catches it.
        SqlConnectionStringBuilder builder = new(connectionString);

        // The password is copied only into Password. ProtectedPassword stays empty until
        // ProtectPassword runs, so saving these settings without it would write no password.
        return new SqlConnectionSettings
        {
            Server = builder.DataSource,
            Database = builder.InitialCatalog,
            UseIntegratedSecurity = builder.IntegratedSecurity,
            UserId = builder.UserID,
            Password = builder.Password,
            Encrypt = builder.Encrypt != SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = builder.TrustServerCertificate,
            ConnectTimeoutSeconds = builder.ConnectTimeout,
            CommandTimeoutSeconds = builder.CommandTimeout,
        };
    }
}

/// <summary>Where migrated data lands.</summary>
public sealed class TargetSettings
{
    /// <summary>Tenant registry database the migrator reads its <c>Tenant.Tenants</c> registry from.</summary>
    public SqlConnectionSettings Registry { get; set; } = new();

    /// <summary>The tenant id every migrated row is stamped with.</summary>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>The tenant's own database when it has one; otherwise null.</summary>
    public SqlConnectionSettings? DirectTenantDatabase { get; set; }

    /// <summary>Connect to <see cref="DirectTenantDatabase"/> instead of the registry database.</summary>
    public bool UseDirectConnection { get; set; }

    /// <summary>Marks the target as a live production tenant.</summary>
    public bool IsProductionTarget { get; set; }

    /// <summary>The default account id used as the creator of migrated records.</summary>
    public static readonly Guid DefaultMigrationUserId = new("11111111-2222-3333-4444-555555555555");

    /// <summary>The account stored in histories as the creator of migrated records.</summary>
    public Guid MigrationUserId { get; set; } = DefaultMigrationUserId;

    /// <summary>
    /// True when the connection in use (the direct tenant database or the registry) has a
    /// server, a database and either integrated security or a user id.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasUsableConnection
    {
        get
        {
            // With UseDirectConnection set but DirectTenantDatabase null, this falls back to
            // Registry instead of reporting no connection.
            SqlConnectionSettings settings = UseDirectConnection && DirectTenantDatabase is not null
                ? DirectTenantDatabase
                : Registry;

            // The password is not checked, so a SQL login with an empty password still counts as
            // usable.
            return !string.IsNullOrWhiteSpace(settings.Server)
                && !string.IsNullOrWhiteSpace(settings.Database)
                && (settings.UseIntegratedSecurity || !string.IsNullOrWhiteSpace(settings.UserId));
        }
    }
}
