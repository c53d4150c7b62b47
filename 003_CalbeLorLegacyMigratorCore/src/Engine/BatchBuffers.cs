using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Engine;

// SKELETON (issue 4)
public sealed class BatchBuffers
{
    public void Register(string key, TableSchema table, IssueCollector issues, MigrationModule module) => throw new NotImplementedException();

    public TableBuffer this[string key] => throw new NotImplementedException();
}

public sealed class TableBuffer
{
    public void BeginRow(string sourceTable, string sourceKey) => throw new NotImplementedException();
    public void SetGuid(string column, Guid? value) => throw new NotImplementedException();
    public void SetString(string column, string? value) => throw new NotImplementedException();
    public void SetDate(string column, DateTimeOffset? value) => throw new NotImplementedException();
    public void SetDecimal(string column, decimal? value) => throw new NotImplementedException();
    public void SetBool(string column, bool? value) => throw new NotImplementedException();
    public void SetInt(string column, int? value) => throw new NotImplementedException();
    public void SetBytes(string column, byte[]? value) => throw new NotImplementedException();
    public void StampAudit(string tenantId, Guid userId, DateTimeOffset timestamp) => throw new NotImplementedException();
    public void FinishRow() => throw new NotImplementedException();
}
