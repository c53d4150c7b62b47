/*
 * Orders selected migration modules so every selected dependency runs before the modules that need
 * it. DefaultDependsOn gives the fixed dependency edges, and Order builds a graph restricted to
 * the selection. Order then applies a topological sort that breaks ties by the enum's numeric
 * value, so the same selection always yields the same order.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Pipeline;

public static class ModuleDependencyGraph
{
    /// <summary>
    /// Every module named here, and any other module, depends only on ItemCodes or on nothing.
    /// </summary>
    public static IReadOnlyList<MigrationModule> DefaultDependsOn(MigrationModule module)
    {
        return module switch
        {
            MigrationModule.ItemCodes => [],
            MigrationModule.SentInvoices => [MigrationModule.ItemCodes],
            MigrationModule.ReceivedInvoices => [MigrationModule.ItemCodes],
            MigrationModule.Receipts => [MigrationModule.ItemCodes],
            _ => []
        };
    }

    /// <summary>
    /// Kahn's algorithm: modules with no pending dependencies are taken one at a time, and taking
    /// one releases its dependents.
    /// </summary>
    public static IReadOnlyList<MigrationModule> Order(IEnumerable<MigrationModule> selected)
    {
        ArgumentNullException.ThrowIfNull(selected);

        // Duplicates in the input collapse here, so each module appears at most once in the
        // result.
        var selectedSet = selected.Distinct().ToHashSet();
        if (selectedSet.Count == 0)
        {
            return [];
        }

        var adjacency = new Dictionary<MigrationModule, List<MigrationModule>>();
        var indegree = new Dictionary<MigrationModule, int>();

        foreach (var module in selectedSet)
        {
            indegree.TryAdd(module, 0);
            adjacency.TryAdd(module, []);
        }

        foreach (var module in selectedSet)
        {
            foreach (var dependency in DefaultDependsOn(module))
            {
                // Dependencies outside the selection are skipped. Selecting only SentInvoices
                // yields just [SentInvoices], without ItemCodes.
                if (!selectedSet.Contains(dependency))
                {
                    continue;
                }

                adjacency[dependency].Add(module);
                indegree[module] = indegree.GetValueOrDefault(module) + 1;
            }
        }

        // The priority is the module's numeric value, so among ready modules the lowest value is
        // taken first. Example: selecting Receipts, SentInvoices and ItemCodes yields ItemCodes
        // first, then the other two in ascending numeric order.
        var queue = new PriorityQueue<MigrationModule, int>();
        foreach (var (module, degree) in indegree)
        {
            if (degree == 0)
            {
                queue.Enqueue(module, (int)module);
            }
        }

        var ordered = new List<MigrationModule>(selectedSet.Count);
        while (queue.Count > 0)
        {
            var module = queue.Dequeue();
            ordered.Add(module);
            foreach (var dependent in adjacency[module].OrderBy(m => (int)m))
            {
                indegree[dependent]--;
                if (indegree[dependent] == 0)
                {
                    queue.Enqueue(dependent, (int)dependent);
                }
            }
        }

        // Modules left out of the ordering still had unmet dependencies, which only happens when
        // they form a cycle.
        if (ordered.Count != selectedSet.Count)
        {
            var remaining = selectedSet.Except(ordered).OrderBy(m => (int)m);
            throw new InvalidOperationException(
                $"Circular module dependency detected among: {string.Join(", ", remaining)}.");
        }

        return ordered;
    }
}
