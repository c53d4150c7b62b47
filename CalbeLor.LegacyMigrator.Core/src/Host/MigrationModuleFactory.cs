/*
 * Gives callers untyped access to the migrator that ValviViaToCalbelorProfile.Instance creates for
 * a module, and throws NotSupportedException when that migrator lacks IDocumentBatchHooks.
 * Documents leave through SerializeDocuments and return through ProcessJsonBatchAsync with the
 * same options, so header dictionaries come back with case-insensitive keys. ProcessJsonBatchAsync
 * only transforms, and it returns an already completed task.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalbeLor.LegacyMigrator.Core.Abstractions;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Profiles;

namespace CalbeLor.LegacyMigrator.Core.Host;

/// <summary>Untyped access to the profile's document migrators, for document sources and the dry-run estimate.</summary>
public static class MigrationModuleFactory
{
    /// <summary>
    /// Shared by serialize and deserialize so the header converter applies to both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new IgnoreCaseHeaderConverter() } };

    public static IModuleMigrator CreateMigrator(MigrationModule module) => ValviViaToCalbelorProfile.Instance.CreateMigrator(module);

    public static IAsyncEnumerable<object> ExtractAsObjectsAsync(MigrationModule module, MigrationRunContext context, CancellationToken cancellationToken) =>
        Hooks(module).ExtractObjectsAsync(context, cancellationToken);

    public static bool IsExcludedByOrganisation(MigrationModule module, MigrationRunContext context, object document) =>
        Hooks(module).IsExcluded(context, document);

    public static string SerializeDocuments(IReadOnlyList<object> documents) => JsonSerializer.Serialize(documents, Json);

    /// <summary>Transforms a serialized batch of the module's documents; nothing is written to the target.</summary>
    public static Task<HostBatchResult> ProcessJsonBatchAsync(MigrationModule module, MigrationRunContext context, string json, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var hooks = Hooks(module);
        // The list type is built at runtime from hooks.DocumentType because the module's document
        // type is known only through the hooks; a JSON null gives an empty batch.
        var documents = (IEnumerable<object>?)JsonSerializer.Deserialize(json, typeof(List<>).MakeGenericType(hooks.DocumentType), Json) ?? [];
        // Buffers are requested from the hooks on each call and passed with the documents to
        // TransformBatch.
        return Task.FromResult(hooks.TransformBatch(context, documents, hooks.CreateBuffersFor(context)));
    }

    private static IDocumentBatchHooks Hooks(MigrationModule module) =>
        CreateMigrator(module) as IDocumentBatchHooks ?? throw new NotSupportedException($"{module} has no document migrator.");

    /// <summary>Header rows are looked up by column name ignoring case, as the SQL loaders build them.</summary>
    private sealed class IgnoreCaseHeaderConverter : JsonConverter<Dictionary<string, object>>
    {
        /// <summary>
        /// The inner call passes no options, so this converter is not re-entered; object values
        /// stay JsonElement, and the copy gets the OrdinalIgnoreCase comparer.
        /// </summary>
        public override Dictionary<string, object> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            new(JsonSerializer.Deserialize<Dictionary<string, object>>(ref reader) ?? [], StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// JSON does not store the key comparer, so Read has to restore it.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Dictionary<string, object> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value);
    }
}
