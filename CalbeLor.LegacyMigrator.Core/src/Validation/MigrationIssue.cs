namespace CalbeLor.LegacyMigrator.Core.Validation;

using CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// One validation or resolution finding raised while building or writing a record. Issues are
/// the tool's own rejects and warnings — distinct from CIW insert errors,
/// which only exist in the Legacy database. Pure and immutable; no I/O.
/// </summary>
/// <param name="Module">The module the issue belongs to.</param>
/// <param name="SourceTable">The legacy table holding the offending row.</param>
/// <param name="SourceKey">The stable key of the offending row.</param>
/// <param name="Field">The field the issue concerns; null when it is record-level.</param>
/// <param name="Rule">A short stable constant naming the rule, from
/// <see cref="Rules"/> — used to group the report.</param>
/// <param name="Message">Human-readable detail including context (path, raw value).</param>
/// <param name="Severity">The issue's severity.</param>
public sealed record MigrationIssue(
    MigrationModule Module,
    string SourceTable,
    string SourceKey,
    string? Field,
    string Rule,
    string Message,
    IssueSeverity Severity)
{
    /// <summary>
    /// The stable rule constants. Each rule names a locked convention —
    /// what happened, not how it is then handled. These are the report's grouping axis, so
    /// they must not change between runs.
    /// </summary>
    public static class Rules
    {
        /// <summary>A legacy date that could not be parsed.</summary>
        public const string UnparseableDate = "UnparseableDate";

        /// <summary>A value longer than its CIW column.</summary>
        public const string Truncated = "Truncated";

        /// <summary>A foreign key that resolves to no CIW row.</summary>
        public const string UnresolvedLookup = "UnresolvedLookup";

        /// <summary>An item code in no Item master, after sanitisation.</summary>
        public const string UnresolvedItemCode = "UnresolvedItemCode";

        /// <summary>A line still carrying the legacy service placeholder after sanitisation.</summary>
        public const string PlaceholderItemCode = "PlaceholderItemCode";

        /// <summary>Line tax rows whose parent document was rejected — the FK pre-flight.</summary>
        public const string OrphanLineTax = "OrphanLineTax";

        /// <summary>Error rows whose parent document was rejected at a rejection point.
        /// A logical reference, not an enforced FK — distinct
        /// from <see cref="OrphanLineTax"/>.</summary>
        public const string OrphanErrorRow = "OrphanErrorRow";

        /// <summary>A child row that found no exact-key match and matched the parent's rows on
        /// a different field.</summary>
        public const string FallbackJoin = "FallbackJoin";

        /// <summary>A source organisation with no mapping entry.</summary>
        public const string UnmappedOrganisation = "UnmappedOrganisation";

        /// <summary>A source row belonging to an organisation mapped Exclude.</summary>
        public const string ExcludedOrganisation = "ExcludedOrganisation";

        /// <summary>An entity payload exceeding 4000 bytes — the CIW code that could never
        /// reach the legacy system.</summary>
        public const string PayloadTooLarge = "PayloadTooLarge";

        /// <summary>A mapping entry that is invalid, or whose org is both mapped and listed for
        /// the three-way check.</summary>
        public const string InvalidOrganisationMapping = "InvalidOrganisationMapping";

        /// <summary>A verify reconciliation mismatch, raised by the
        /// separate verify command — never by extract or load.</summary>
        public const string TotalsMismatch = "TotalsMismatch";

        /// <summary>A duplicate business/idempotency key — the second and
        /// later records with any one already-seen key.</summary>
        public const string DuplicateKey = "DuplicateKey";

        /// <summary>A document with no natural key to migrate under (for example, a blank receipt number or UUID).</summary>
        public const string MissingKey = "MissingKey";

        /// <summary>A document with no usable lines — rejected whole, never
        /// coerced, so the gate's line-count check cannot catch it within a valid pair.</summary>
        public const string NoLines = "NoLines";

        /// <summary>A record that failed to write after all retries — an
        /// exception, not a reject, so the span is rolled back and the batch continues.</summary>
        public const string WriteFailed = "WriteFailed";

        /// <summary>A record whose stable key already exists in the destination table
        /// — the load step's idempotency check, not an extract-side reject.</summary>
        public const string AlreadyInDestination = "AlreadyInDestination";
    }
}
