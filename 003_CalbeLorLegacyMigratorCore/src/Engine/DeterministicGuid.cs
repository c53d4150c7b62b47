namespace CalbeLor.LegacyMigrator.Core.Engine;

// SKELETON (issue 4)
public static class DeterministicGuid
{
    public static Guid Create(string tenantId, string entity, string sourceKey) => throw new NotImplementedException();
}
