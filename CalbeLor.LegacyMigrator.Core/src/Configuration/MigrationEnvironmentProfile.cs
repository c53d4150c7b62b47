namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// A named pair of URLs for one kind of environment the user can migrate into:
/// a testing environment, or a production/live one. The user picks the
/// environment; the migrator fills the URLs in for them rather than making
/// them know which address belongs to which environment.
/// </summary>
public sealed class MigrationEnvironmentProfile
{
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>The public web address a browser would visit.</summary>
    public string FrontendBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// The gateway URL the migration API is reached through.
    /// </summary>
    public string ApiBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Holds exactly one profile per environment; a value missing from this list makes For throw
    /// InvalidOperationException from First.
    /// </summary>
    public static IReadOnlyList<MigrationEnvironmentProfile> Defaults { get; } =
    [
        new()
        {
            // Testing uses one host for both the site and the gateway, while production splits
            // them.
            Environment = MigrationClientEnvironment.Testing,
            DisplayName = "Testing",
            FrontendBaseUrl = "https://apps.calbelor.com",
            ApiBaseUrl = "https://apps.calbelor.com",
        },
        new()
        {
            Environment = MigrationClientEnvironment.Production,
            DisplayName = "Production / Live",
            FrontendBaseUrl = "https://calbelor.com",
            ApiBaseUrl = "https://live.calbelor.com",
        },
    ];

    public MigrationClientEnvironment Environment { get; set; }

    /// <summary>
    /// Returns the shared instance from Defaults, so changing its properties changes it for every
    /// later caller.
    /// </summary>
    public static MigrationEnvironmentProfile For(MigrationClientEnvironment environment) =>
        Defaults.First(profile => profile.Environment == environment);
}
