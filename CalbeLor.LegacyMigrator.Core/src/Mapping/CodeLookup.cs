/*
 * Maps legacy codes of one named table to modern Guids case-insensitively, falling back to
 * DefaultId when a code is blank or unknown. Register can add or replace codes while other threads
 * read.
 */
using System.Collections.Concurrent;

namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>Thread-safe code → modern Guid lookup.</summary>
public sealed class CodeLookup
{
    private readonly ConcurrentDictionary<string, Guid> _byCode;

    public CodeLookup(string tableName, IDictionary<string, Guid> byCode, Guid? defaultId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        ArgumentNullException.ThrowIfNull(byCode);

        TableName = tableName;
        DefaultId = defaultId;
        _byCode = new ConcurrentDictionary<string, Guid>(byCode, StringComparer.OrdinalIgnoreCase);
    }

    public string TableName { get; }

    public Guid? DefaultId { get; }

    public int Count => _byCode.Count;

    public bool IsEmpty => _byCode.IsEmpty;

    public IReadOnlyCollection<string> Codes => (IReadOnlyCollection<string>)_byCode.Keys;

    public bool TryResolve(string? code, out Guid id)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            id = Guid.Empty;
            return false;
        }

        // Only the looked-up code is trimmed and keys are compared as stored, ignoring case, so "
        // ab " finds an entry held as "AB".
        return _byCode.TryGetValue(code.Trim(), out id);
    }

    public Guid? ResolveOrDefault(string? code)
        => TryResolve(code, out Guid id) ? id : DefaultId;

    /// <summary>A separate lookup holding the same codes; codes registered on either stay out of the other.</summary>
    internal CodeLookup Copy() => new(TableName, _byCode, DefaultId);

    public void Register(string code, Guid id)
    {
        if (string.IsNullOrWhiteSpace(code)) return;

        // Last write wins: registering an existing code, in any casing, replaces its Guid, and
        // blank codes are dropped silently.
        _byCode[code.Trim()] = id;
    }
}
