using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Pipeline;

namespace CalbeLor.LegacyMigrator.Core.Profiles;

// SKELETON (issue 4)
public sealed class ValviViaToCalbelorProfile : IMigrationSourceProfile
{
    public static ValviViaToCalbelorProfile Instance { get; } = new();

    public string ProfileId => throw new NotImplementedException();

    public string DisplayName => throw new NotImplementedException();

    public IModuleMigrator CreateMigrator(MigrationModule module) => throw new NotImplementedException();

    public IReadOnlyList<MigrationModule> DependsOn(MigrationModule module) => throw new NotImplementedException();
}
