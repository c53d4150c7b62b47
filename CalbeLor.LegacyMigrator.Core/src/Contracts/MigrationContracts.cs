using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Contracts;

// Shapes exchanged with the Secure Migration API and returned by the dry-run estimator.

public enum MigrationErrorCategory { Unknown, Validation, Mapping, Dependency, Duplicate, Transport }

public enum MigrationIssueSeverityDto { Info, Warning, Error }

public enum MigrationSessionStatus { Created, Running, Completed, CompletedWithMismatch, FailedResumable, Cancelled }

public sealed class MigrationIssueDto
{
    public string ErrorCode { get; init; } = string.Empty;
    public MigrationErrorCategory Category { get; init; }
    public string Reason { get; init; } = string.Empty;
    public MigrationModule Module { get; init; }
    public string? LegacyIdentifier { get; init; }
    public string? Field { get; init; }
    public MigrationIssueSeverityDto Severity { get; init; }
    public string? SuggestedResolution { get; init; }
}

public sealed class MigrationDryRunEstimateDto
{
    public Guid MigrationId { get; init; }
    public long ExpectedCreates { get; init; }
    public long ExpectedUpdates { get; init; }
    public long ExpectedSkips { get; init; }
    public long ExpectedConflicts { get; init; }
    public long ExpectedErrors { get; init; }
    public long EstimatedBytes { get; init; }
    public IReadOnlyList<MigrationIssueDto> DependencyIssues { get; init; } = [];
}

public sealed record MigrationPreflightCheckDto(string Name, string Status, string Message, IReadOnlyList<string>? Details);

public sealed class MigrationPreflightReportDto
{
    public IReadOnlyList<MigrationPreflightCheckDto> Checks { get; init; } = [];
    public bool CanProceed { get; init; }
    public long EstimatedRecordCount { get; init; }
    public long EstimatedBatchCount { get; init; }
    public IReadOnlyList<string> BlockingIssues { get; init; } = [];
}

public sealed record MigrationHandshakeDto(bool Compatible, IReadOnlyList<string> Messages, string TenantId);

public sealed class MigrationSessionDto
{
    public Guid MigrationId { get; init; }
    public MigrationSessionStatus Status { get; init; }
    public long SuccessfulRecords { get; init; }
    public long FailedRecords { get; init; }
    public int? LastSuccessfulBatchSequence { get; init; }
    public IReadOnlyList<Guid>? FailedBatchIds { get; init; }
}

public sealed record MigrationVerificationLineDto(MigrationModule Module, string Metric, decimal SourceValue, decimal TargetValue);

public sealed record MigrationVerificationDto(IReadOnlyList<MigrationVerificationLineDto> Lines, string Outcome);
