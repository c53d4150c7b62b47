/*
 * Tests of the document-batch engine. Most tests build a run context from an in-memory environment
 * and a profile with fixed organisation mappings, pass legacy documents straight to a migrator's
 * batch hooks, and then check the rows left in the named buffers, the success and failure counts,
 * and the issues. Other tests cover column truncation in buffers, the scope and resume-cursor SQL
 * fragments, the JSON batch round trip, module ordering, checkpoint storage, dry runs, pause-aware
 * timing and pipeline read-ahead. Environment supplies the target schema and lookups, Context adds
 * the profile and options on top of it, and Rows reads a buffer back; MigratorTests reuses Context
 * and Rows through a static import.
 */
using System.Data;
using System.Runtime.CompilerServices;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Host;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Migrators;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Core.Profiles;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Sessions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;
using static CalbeLor.LegacyMigrator.Core.Configuration.MigrationModule;

namespace CalbeLor.LegacyMigrator.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own temporary directory, and
/// Dispose deletes it with everything in it.
/// </summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// These are static, so every test in the process shares them: Context maps legacy company 1 to
    /// Company and branch 2 to Branch, and Environment's lookup cache registers Branch as an
    /// existing branch of Company.
    /// </summary>
    private static readonly Guid Company = Guid.NewGuid(), Branch = Guid.NewGuid();
    /// <summary>
    /// Only the checkpoint test writes here.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The name must be "Schema.Table", and only its first two dot-separated parts are used. Every
    /// column is a nullable nvarchar with length -1 and takes its position as its ordinal, so
    /// Table("EReceipts.Receipts", "Id") gives schema EReceipts, table Receipts and column Id at
    /// ordinal 0.
    /// </summary>
    private static TableSchema Table(string name, params string[] columns) => new(name.Split('.')[0], name.Split('.')[1],
        columns.Select((c, i) => new ColumnSchema(c, "nvarchar", -1, 0, 0, true, i)).ToList());

    private static MigrationEnvironment Environment()
    {
        // These are the target tables the migrators' buffers are built from. A table listed
        // without columns still exists in the schema but holds no values.
        TableSchema[] tables =
        [
            Table("SKitsConfigs.EGCodes", "Id", "ItemCode"), Table("SKitsConfigs.SystemCodes", "SysId", "EGCodeId"),
            Table("EInvoices.Invoices", "Id", "Status"), Table("EInvoices.InvoiceTransactions", "Id", "EGCodeId"), Table("EInvoices.InvoiceTaxs"),
            Table("EInvoices.InvoiceTransactionTaxs", "InvoiceTransactionId"), Table("EInvoices.InvoiceErrors", "K"), Table("EReceipts.Receipts", "Id", "ReceiptNumber", "StatusId"),
            Table("EReceipts.ReceiptTransactions", "ItemCode"), Table("EReceipts.ReceiptTaxs"), Table("EReceipts.ReceiptTransactionTaxs"),
            Table("EReceipts.ReceiptErrors"), Table("EReceivedInvoices.ReceivedInvoices", "Id", "Status"),
            Table("EReceivedInvoices.ReceivedInvoiceTransactions", "Id"), Table("EReceivedInvoices.ReceivedInvoiceTaxs"),
            Table("EReceivedInvoices.ReceivedInvoiceTransactionTaxs", "ReceivedInvoiceTransactionId"), Table("EReceivedInvoices.ReceivedInvoiceErrorss"),
        ];
        // Own item and system codes: the test cache's one shared lookup would resolve a SysId as an item code.
        var lookups = LookupCache.CreateForTests(new HashSet<Guid> { Branch }, new Dictionary<Guid, Guid> { [Company] = Branch }).WithOwnCodes();
        // The Receipt helper sets activity, country, currency, delivery mode and payment method to
        // "A", so registering "A" in each of these lookups lets those header fields resolve.
        foreach (var lookup in new[] { lookups.ActivityTypes, lookups.CountryCodes, lookups.CurrencyCodes, lookups.OrderDeliveryModes, lookups.PaymentMethods })
            lookup.Register("A", Guid.NewGuid());
        // The connection strings are empty, so only paths that reach no database can use this
        // environment. The legacy schema is empty.
        return new()
        {
            SourceConnectionString = "", TargetConnectionString = "", TenantId = "t", Lookups = lookups, LegacySchema = new(new()),
            TargetSchema = new(tables.ToDictionary(t => t.Schema + "." + t.Table)),
        };
    }

    /// <summary>
    /// Each call gives a fresh run id, issue collector and status rules. Legacy ids 1, 2 and 3 map
    /// to Company, Branch and a new point of sale, which match the comid, brnid and posid set by
    /// Receipt.
    /// </summary>
    internal static MigrationRunContext Context(Action<MigrationOptions>? options = null, SyncScope? scope = null)
    {
        var profile = new MigrationProfile();
        profile.Mappings.Companies.Add(new OrgMappingEntry { LegacyId = 1, TargetId = Company });
        profile.Mappings.Branches.Add(new OrgMappingEntry { LegacyId = 2, TargetId = Branch });
        profile.Mappings.PointsOfSale.Add(new OrgMappingEntry { LegacyId = 3, TargetId = Guid.NewGuid() });
        // The option callback runs before CreateContext, so the context is built with the policy a
        // test chooses.
        options?.Invoke(profile.Options);
        return Environment().CreateContext(profile, Guid.NewGuid(), new IssueCollector(), new StatusMappingRules(), scope);
    }

    // Lower-case header keys: the SQL loader's dictionaries ignore case, and so must the JSON round trip.
    private static LegacyReceipt Receipt(string number, params string[] itemCodes) => new()
    {
        Header = new(StringComparer.OrdinalIgnoreCase)
        {
            ["comid"] = 1, ["brnid"] = 2, ["posid"] = 3, ["datetimeissued"] = 20240115103000m, ["isvalid"] = "1", ["activitycode"] = "A",
            ["country"] = "A", ["currency"] = "A", ["orderdeliverymode"] = "A", ["paymentmethod"] = "A",
        },
        SysRcpId = 1,
        ReceiptNumber = number,
        Lines = itemCodes.Select((code, i) => new SysRcpLine { SysRcpTrnId = i + 1, ItemCode = code }).ToList(),
    };

    /// <summary>
    /// buffers[key].Rows is the buffer's DataTable, and its Rows are copied into a list. The key is
    /// a buffer name such as "receipts" or "lines".
    /// </summary>
    internal static List<DataRow> Rows(BatchBuffers buffers, string key) => buffers[key].Rows.Rows.Cast<DataRow>().ToList();

    /// <summary>
    /// With CreatePlaceholder, R1 succeeds with a placeholder for X1 and R2 fails. With
    /// QuarantineDocument, the unknown X1 rejects R1 as well, so neither receipt is migrated.
    /// </summary>
    [Theory]
    [InlineData(MissingItemCodePolicy.CreatePlaceholder, 1)]
    [InlineData(MissingItemCodePolicy.QuarantineDocument, 0)]
    public void Receipts_buffer_fixed_ids_and_a_receipt_rejected_part_way_leaves_nothing(MissingItemCodePolicy policy, int migrated)
    {
        var context = Context(o => o.MissingItemCode = policy);
        // The test calls the batch hooks through the interface directly, without extraction or a
        // target write.
        var hooks = (IDocumentBatchHooks)new ReceiptMigrator();
        var buffers = hooks.CreateBuffersFor(context);

        // R2's first line makes a placeholder before its blank second line rejects it.
        var result = hooks.TransformBatch(context, [Receipt("R1", "X1"), Receipt("R2", "X2", "")], buffers);

        // Whatever the policy, the two receipts always split into succeeded plus failed.
        Assert.Equal((migrated, 2 - migrated), (result.Succeeded, result.Failed));
        // Every Context has a new run id, yet the same literal receipt id is expected, so that id
        // depends on the document and not on the run.
        Assert.Equal(Enumerable.Repeat(("cdcc3c69-9bed-5e16-ab27-1b2c28b0d1a7", "Valid"), migrated),
            Rows(buffers, "receipts").Select(r => ((string)r["Id"], (string)r["StatusId"])));
        Assert.Equal(Enumerable.Repeat("[AUTO]X1", migrated), Rows(buffers, "lines").Select(r => (string)r["ItemCode"]));
        Assert.Equal(Enumerable.Repeat("[AUTO]X1", migrated), Rows(buffers, "egCodes").Select(r => (string)r["ItemCode"]));
        // Rejecting R2 also takes back its registered placeholder: [AUTO]X2 is missing from both
        // the buffers and the ItemCodes lookup, while [AUTO]X1 stays only when R1 was kept.
        Assert.Equal((migrated == 1, false), (context.Lookups.ItemCodes.TryResolve("[AUTO]X1", out _), context.Lookups.ItemCodes.TryResolve("[AUTO]X2", out _)));
        // Under both policies, the unresolved code is reported as an Error-severity issue.
        Assert.Contains(result.Issues, i => i.Rule == MigrationIssue.Rules.UnresolvedItemCode && i.Severity == IssueSeverity.Error);
    }

    /// <summary>
    /// The line tax names line "9", but the only line is "1", so the tax is an orphan.
    /// AttachWhenSingleLine puts it on that single line, while Quarantine drops the tax row and
    /// still lets the invoice succeed.
    /// </summary>
    [Theory]
    [InlineData(OrphanLineTaxPolicy.AttachWhenSingleLine, 1)]
    [InlineData(OrphanLineTaxPolicy.Quarantine, 0)]
    public void Received_invoice_line_taxes_follow_the_orphan_policy_and_a_blank_uuid_is_a_missing_key(OrphanLineTaxPolicy policy, int attached)
    {
        var context = Context(o => o.OrphanLineTax = policy);
        var hooks = (IDocumentBatchHooks)new ReceivedInvoiceMigrator();
        var buffers = hooks.CreateBuffersFor(context);
        var invoice = new LegacyReceivedInvoice
        {
            Header = new(StringComparer.OrdinalIgnoreCase) { ["ComID"] = 1, ["dateTimeIssued"] = "2024-01-15T10:30:00Z", ["status"] = "Valid" },
            Uuid = "U1", InternalId = "I1",
            Lines = [new SysDocLine { InternalCode = "1" }],
            LineTaxes = [new LegacyLineTax("I1", "9", "T1", "V001", 1m, 14m, "", "")],
        };

        // The second invoice's Uuid is whitespace only, so it counts as blank and fails with
        // MissingKey.
        var result = hooks.TransformBatch(context, [invoice, new LegacyReceivedInvoice { Header = [], Uuid = " ", InternalId = "I2" }], buffers);

        Assert.Equal((1, 1), (result.Succeeded, result.Failed));
        // Only the first invoice's header reaches the buffer.
        var header = Assert.Single(Rows(buffers, "invoices"));
        Assert.Equal(("1df9092a-1cac-56b1-b857-dcafa436f0d2", "Valid"), ((string)header["Id"], (string)header["Status"]));
        Assert.Equal(attached, Rows(buffers, "lineTaxes").Count);
        // The issues come out in document order, and the orphan-tax issue is raised under both
        // policies.
        Assert.Equal(["OrphanLineTax", "MissingKey"], result.Issues.Select(i => i.Rule));
    }

    /// <summary>
    /// With length 10, the eight-character "abcdefgh" keeps five characters, so the length is read
    /// as bytes at two per nvarchar character.
    /// </summary>
    [Fact]
    public void Buffered_strings_longer_than_their_column_are_cut_and_reported()
    {
        var issues = new IssueCollector();
        var buffers = new BatchBuffers();
        // Truncation issues go to the collector passed in here and are tagged with the Receipts
        // module.
        buffers.Register("t", new TableSchema("S", "T", [new ColumnSchema("Name", "nvarchar", 10, 0, 0, true, 1)]), issues, Receipts);
        var table = buffers["t"];

        // The key given to BeginRow becomes the SourceKey of any issue raised for the row.
        table.BeginRow("SysRcp", "K1");
        table.SetString("Name", "abcdefgh");
        // A column that is not in the table schema is dropped without an issue, which is why only
        // one issue is expected.
        table.SetString("NotInTarget", "ignored");
        table.FinishRow();

        Assert.Equal("abcde", table.Rows.Rows[0]["Name"]);
        var issue = Assert.Single(issues.Snapshot());
        Assert.Equal((MigrationIssue.Rules.Truncated, "K1", "Name"), (issue.Rule, issue.SourceKey, issue.Field));
    }

    [Fact]
    public void Scope_and_cursor_fragments_inline_the_date_window_and_the_resume_point()
    {
        var probe = new Probe();
        var full = Context();
        // With no scope and no resume cursor, both fragments are empty strings.
        Assert.Equal("", Probe.Scope(full) + probe.Cursor(full, header: true));

        var scoped = Context(scope: new SyncScope
        {
            DateStrategy = DateStrategy.DateRange, DateFrom = new(2024, 1, 15, 0, 0, 0, TimeSpan.Zero), DateTo = new(2024, 1, 16, 0, 0, 0, TimeSpan.Zero),
        });
        var where = Probe.Scope(scoped);
        // Numbers are local time in the fallback zone (UTC+2 in January); text compares as datetimeoffset.
        Assert.StartsWith(" AND (", where);
        // Both ends of the window are inclusive, as the >= and <= show.
        Assert.Contains(">= 20240115020000", where);
        Assert.Contains("<= 20240116020000", where);
        // Text date columns are compared with the UTC instant itself, not with the shifted local
        // number.
        Assert.Contains(">= CAST('2024-01-15T00:00:00.0000000+00:00' AS datetimeoffset)", where);

        // Probe reports Module as Receipts, so the cursor set for Receipts is the one Cursor
        // reads. A numeric-looking cursor such as "42" is inlined bare.
        scoped.SetResumeCursor(Receipts, "42");
        Assert.Equal(" AND Col > 42", probe.Cursor(scoped, header: true));
        // Any other text becomes an N'' literal with its single quote doubled, so "a'b" becomes
        // N'a''b'.
        scoped.SetResumeCursor(Receipts, "a'b");
        Assert.Equal(" AND Col > N'a''b'", probe.Cursor(scoped, header: false));
    }

    [Fact]
    public async Task Factory_round_trips_a_batch_through_json_and_samples_its_first_document()
    {
        var context = Context();
        // The sampler must be attached before processing, or nothing is recorded.
        context.Lineage = new TransformLineageSampler(20);
        var json = MigrationModuleFactory.SerializeDocuments([Receipt("R1", "X1"), Receipt("R1", "X1")]);

        var result = await MigrationModuleFactory.ProcessJsonBatchAsync(Receipts, context, json, default);

        // The two identical R1 receipts give one success and one skip. The duplicate is counted as
        // Skipped, not Failed, and raises a DuplicateKey issue.
        Assert.Equal((1, 0, 1), (result.Succeeded, result.Failed, result.Skipped));
        Assert.Contains(result.Issues, i => i.Rule == MigrationIssue.Rules.DuplicateKey);
        // The lineage entry pairs the source ReceiptNumber with its buffered value after the JSON
        // round trip.
        Assert.Contains(new TransformLineageEntry("Receipts", "R1", "Receipts.ReceiptNumber", "R1", "R1"), context.Lineage.Snapshot());
    }

    [Fact]
    public void Profile_modules_run_after_their_dependencies()
    {
        Assert.Equal([ItemCodes], ValviViaToCalbelorProfile.Instance.CreateMigrator(Receipts).DependsOn);
        // Dependencies come first: ItemCodes leads because Receipts depends on it, whatever order
        // the input has.
        Assert.Equal([ItemCodes, ReceivedInvoices, Receipts], ModuleDependencyGraph.Order([Receipts, ReceivedInvoices, ItemCodes]));
    }

    [Fact]
    public async Task Checkpoint_store_lists_local_runs_newest_first_and_prunes_the_rest()
    {
        // The first argument is null, so only the local directory is used.
        var store = new MigrationCheckpointStore(null, _root);
        var start = DateTimeOffset.UtcNow.AddHours(-2);
        Guid[] runs = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
        for (var i = 0; i < runs.Length; i++)
            await store.SaveAsync(new MigrationCheckpoint { RunId = runs[i], UpdatedAtUtc = start.AddMinutes(i) });
        // Saving run 0 again, one hour later, makes it the newest run and gives it a
        // CurrentModule.
        await store.SaveAsync(new MigrationCheckpoint { RunId = runs[0], UpdatedAtUtc = start.AddHours(1), CurrentModule = Receipts });
        // This file holds invalid JSON, and listing must still succeed around it.
        await File.WriteAllTextAsync(Path.Combine(_root, "broken.json"), "{");

        // Runs are ordered by UpdatedAtUtc and cut to two: run 0 at +1 h, then run 2 at +2 min.
        Assert.Equal([runs[0], runs[2]], (await store.ListRecentAsync(2)).Select(c => c.RunId));
        // Pruning down to one reports 3 removed, and only run 0 remains, as it was last saved.
        Assert.Equal(3, await store.PruneLocalAsync(1));
        var kept = Assert.Single(await store.ListRecentAsync(15));
        Assert.Equal((runs[0], (MigrationModule?)Receipts), (kept.RunId, kept.CurrentModule));
    }

    [Fact]
    public async Task A_dry_run_touches_no_database_and_starts_with_fresh_issues()
    {
        using var runner = new MigrationRunner();
        // This stale issue must be cleared by the run.
        runner.Issues.Add(new MigrationIssue(Receipts, "SysRcp", "R1", null, "Stale", "From an earlier run.", IssueSeverity.Error));

        // DryRun with no selected modules against the empty-connection environment has to finish
        // without error.
        var result = await runner.RunAsync(new MigrationProfile { Options = { DryRun = true, SelectedModules = [] } }, Environment());

        Assert.Null(result.Error);
        Assert.Equal(0, runner.Issues.TotalCount);
    }

    [Fact]
    public void A_paused_module_adds_no_elapsed_time_until_it_resumes()
    {
        var tracker = new ModuleProgressTracker(Receipts);
        tracker.SetState(ModuleState.Running);
        tracker.SetState(ModuleState.Paused);
        // Paused straight after Running, so the elapsed time is frozen at that point.
        var paused = tracker.Snapshot().Elapsed;

        Thread.Sleep(50);

        // The 50 ms sleep while paused must not change the elapsed time.
        Assert.Equal(paused, tracker.Snapshot().Elapsed);
    }

    [Fact]
    public async Task A_run_reads_up_to_the_pipeline_depth_ahead_and_transforms_every_document_once_in_order()
    {
        var migrator = new ReadAhead(9);

        // This is a dry run with two documents per batch and a pipeline depth of two.
        await migrator.RunAsync(Context(o => (o.DryRun, o.BatchSize, o.PipelineDepth) = (true, ReadAhead.Size, ReadAhead.Depth)),
            new ModuleProgressTracker(migrator.Module), PauseToken.None, default);

        // Each of the nine documents is transformed exactly once, in extraction order.
        Assert.Equal(Enumerable.Range(0, 9), migrator.Transformed);
        // The source reaches exactly Depth batches ahead of the batch being transformed, and never
        // more.
        Assert.Equal(ReadAhead.Depth, migrator.MostBatchesAhead);
    }

    /// <summary>Numbered documents; each transform gives the source time to get as far ahead as it may, then counts how far it got.</summary>
    private sealed class ReadAhead(int count) : Probe
    {
        /// <summary>
        /// Nine documents at two per batch make batches 0 to 4, and the last batch holds only
        /// document 8.
        /// </summary>
        public const int Size = 2, Depth = 2;
        /// <summary>
        /// The extraction side increments this and the transform side reads it, possibly on
        /// different threads, so all access goes through Interlocked or Volatile.
        /// </summary>
        private int _extracted;
        /// <summary>
        /// Appended only from Transform.
        /// </summary>
        public List<int> Transformed { get; } = [];
        public int MostBatchesAhead { get; private set; }
        // No target key table and (from Probe) no keys, so a dry run of it needs no database.
        public override MigrationModule Module => (MigrationModule)(-1);

        /// <summary>
        /// Task.Yield before each item lets the consumer run between items. EnumeratorCancellation
        /// binds the token that is passed through WithCancellation.
        /// </summary>
        protected override async IAsyncEnumerable<object> ExtractAsync(MigrationRunContext context, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            for (var i = 0; i < count; i++)
            {
                await Task.Yield();
                Interlocked.Increment(ref _extracted);
                yield return i;
            }
        }

        protected override Guid? Transform(MigrationRunContext context, object document, BatchBuffers buffers)
        {
            // The batch index is the document number divided by Size, so document 3 falls in batch
            // 1.
            var batch = (int)document / Size;
            // Waits up to 1 s for extraction to reach the end of batch + Depth, capped at count.
            // Document 0 waits for min(9, 6) = 6 documents, and document 8 waits for min(9, 14) =
            // 9. If the pipeline holds the source back, the wait times out and the transform goes
            // on.
            SpinWait.SpinUntil(() => Volatile.Read(ref _extracted) >= Math.Min(count, (batch + 1 + Depth) * Size), TimeSpan.FromSeconds(1));
            // The batch holding the last extracted document, minus the current batch: with 6
            // extracted during batch 0, (6 - 1) / 2 - 0 = 2.
            MostBatchesAhead = Math.Max(MostBatchesAhead, (Volatile.Read(ref _extracted) - 1) / Size - batch);
            Transformed.Add((int)document);
            return Guid.NewGuid();
        }
    }

    /// <summary>
    /// A minimal migrator over plain objects that exposes the protected ScopeDateWhereClause and
    /// ResumeCursorWhereClause. Its other members throw or return empty values, so it serves either
    /// for building fragments or as a base for ReadAhead, which replaces extraction and transform.
    /// </summary>
    private class Probe : DocumentBatchMigrator<object>
    {
        public override MigrationModule Module => Receipts;
        public static string Scope(MigrationRunContext context) => ScopeDateWhereClause(context);
        public string Cursor(MigrationRunContext context, bool header) => ResumeCursorWhereClause(context, "Col", header);
        public override Task<long> CountSourceAsync(MigrationRunContext context, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override string SourceKeyOf(object document) => "";
        protected override string? SourceCursorOf(object document) => null;
        protected override bool IsInExcludedOrganisation(MigrationRunContext context, object document) => false;
        protected override string SourceTableOf(object document) => "";
        protected override BatchBuffers CreateBuffers(MigrationRunContext context) => new();
        protected override IAsyncEnumerable<object> ExtractAsync(MigrationRunContext context, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override Guid? Transform(MigrationRunContext context, object document, BatchBuffers buffers) => null;
    }
}
