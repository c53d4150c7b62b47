/*
 * Contract for three separate checks on an untyped document for a given module, covering
 * structure, required fields and business rules, each returning its own SyncValidationResult.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Validates one document's structure, required fields and business rules.</summary>
public interface IValidationPipeline
{
    SyncValidationResult ValidateStructure(object document, MigrationModule module);
    SyncValidationResult ValidateRequiredFields(object document, MigrationModule module);
    SyncValidationResult ValidateBusinessRules(object document, MigrationModule module);
}
