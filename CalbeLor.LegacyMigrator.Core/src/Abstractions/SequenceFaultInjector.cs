/*
 * Reports a batch failure only when both module and sequence equal the pair fixed at construction,
 * and never asks for a document to be skipped.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Abstractions;

/// <summary>
/// Integration-test double: fails the Nth batch of a module.
/// </summary>
public sealed class SequenceFaultInjector : IMigrationFaultInjector
{
    private readonly MigrationModule _module;
    private readonly int _failSequence;

    public SequenceFaultInjector(MigrationModule module, int failSequence)
    {
        _module = module;
        _failSequence = failSequence;
    }

    /// <summary>
    /// Both must match, so the same sequence number in another module still runs normally.
    /// </summary>
    public bool ShouldFailBatch(MigrationModule module, int sequence) =>
        module == _module && sequence == _failSequence;

    public bool ShouldSkipDocument(MigrationModule module, string sourceKey) => false;
}
