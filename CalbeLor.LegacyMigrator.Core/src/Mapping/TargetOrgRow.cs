namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>A company, branch or point of sale as it stands in the target database.</summary>
public sealed record TargetOrgRow(Guid Id, string Name, Guid? ParentId);
