namespace CalbeLor.LegacyMigrator.Core.Transform;

// SKELETON (issue 3)
public sealed record LegacyStatusInput(
    string? StatusId, string? Status, string? Uuid, string? LongId, string? CancelRequestDate, string? SubmissionId);

public sealed class StatusMappingRules
{
    public static StatusMappingRules LoadOrDefault() => throw new NotImplementedException();
}

public sealed class StatusMapper(StatusMappingRules rules)
{
    public string? Map(LegacyStatusInput input) => throw new NotImplementedException();
}
