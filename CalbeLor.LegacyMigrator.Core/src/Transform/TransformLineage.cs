using System.Collections;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace CalbeLor.LegacyMigrator.Core.Transform;

/// <summary>One field of one source document as read and as it would be written.</summary>
public sealed record TransformLineageEntry(string Module, string SourceKey, string Field, string? Before, string? After);

/// <summary>Thread-safe buffer of the most recent <c>maxSamples</c> lineage entries, oldest first.</summary>
public sealed class TransformLineageSampler(int maxSamples)
{
    private readonly Queue<TransformLineageEntry> _entries = new();

    /// <summary>
    /// Records the target values buffered for one document that have a source value of the same
    /// name (a header column, a property of a header object, or a property of the document), as
    /// "Table.Column" with both values.
    /// </summary>
    public void Record(string module, string sourceKey, object document, IEnumerable<DataRow> rows)
    {
        var value = document.GetType().GetProperty("Header")?.GetValue(document);
        var header = value as IDictionary;
        // A header object rather than a column dictionary (a sent invoice's) is read by its properties.
        if (value is not null && header is null) document = value;
        foreach (var row in rows)
        {
            foreach (DataColumn column in row.Table.Columns)
            {
                var source = header?.Contains(column.ColumnName) == true
                    ? header[column.ColumnName]
                    : document.GetType().GetProperty(column.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(document);
                if (source is null || row.IsNull(column))
                    continue;
                Record(new TransformLineageEntry(module, sourceKey, row.Table.TableName + "." + column.ColumnName,
                    Convert.ToString(source, CultureInfo.InvariantCulture), Convert.ToString(row[column], CultureInfo.InvariantCulture)));
            }
        }
    }

    public void Record(TransformLineageEntry entry)
    {
        lock (_entries)
        {
            _entries.Enqueue(entry);
            while (_entries.Count > Math.Max(maxSamples, 0))
                _entries.Dequeue();
        }
    }

    public IReadOnlyList<TransformLineageEntry> Snapshot()
    {
        lock (_entries)
            return [.. _entries];
    }
}
