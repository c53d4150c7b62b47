using CalbeLor.LegacyMigrator.Core.Mapping;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Codes persisted in the current transaction but not yet in <see cref="CodeLookup"/>.
/// </summary>
/// <remarks>
/// <para>
/// Only a batch that COMMITS may write these into the shared lookup. A batch that rolls back
/// must not: its codes do not exist, and the identical codes reappear if the page is retried.
/// </para>
/// <para>
/// <see cref="Mark"/>/<see cref="RollbackTo"/> let the same registry serve partial rollback:
/// rolling back to a savepoint removes only the codes staged after it, while everything
/// staged before it is preserved.
/// </para>
/// </remarks>
public sealed class PendingCodeRegistry
{
    /// <summary>
    /// Keys are trimmed and compared case-insensitively, so "ab " and "AB" are the same code.
    /// </summary>
    private readonly Dictionary<string, Guid> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _order = [];

    public int Count => _pending.Count;

    /// <summary>A point this registry can be rolled back to.</summary>
    public Savepoint Mark() => new(_order.Count);

    /// <summary>Discards every code staged after <paramref name="savepoint"/>.</summary>
    public void RollbackTo(Savepoint savepoint)
    {
        // Removes from the end back to the savepoint. With 5 staged codes and a savepoint of 3,
        // entries 4 and 3 go. A savepoint at or past the current count removes nothing.
        for (var i = _order.Count - 1; i >= savepoint.Count; i--)
        {
            _pending.Remove(_order[i]);
            _order.RemoveAt(i);
        }
    }

    public void Add(string code, Guid id)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        var key = code.Trim();
        // The first id for a code wins. A repeat Add is ignored and is not re-added to _order, so
        // rolling back never drops a code staged before the savepoint.
        if (_pending.TryAdd(key, id))
        {
            _order.Add(key);
        }
    }

    public bool TryGet(string code, out Guid id)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            id = Guid.Empty;
            return false;
        }

        return _pending.TryGetValue(code.Trim(), out id);
    }

    /// <summary>Publishes the staged codes into <paramref name="lookup"/> and empties the registry.</summary>
    public void PromoteInto(CodeLookup lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        foreach (var (code, id) in _pending)
        {
            lookup.Register(code, id);
        }

        // Emptying after promotion gives the next batch a blank registry.
        Clear();
    }

    public void Clear()
    {
        _pending.Clear();
        _order.Clear();
    }

    /// <summary>An opaque position within <see cref="PendingCodeRegistry"/>.</summary>
    public readonly record struct Savepoint(int Count);
}
