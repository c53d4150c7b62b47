/*
 * Tests of migration readiness. Preflight reports feed the readiness score and the assistant's
 * recommendations, and data-profile findings lower quality and raise recommendations. Other tests
 * cover case-insensitive mapping documents, bottleneck detection in throughput telemetry, ledger
 * overlap in dry-run estimates, lineage sampling, report files, and the export and import of
 * migration packages. Inputs are built in memory, and the tests that touch disk use a per-instance
 * temporary directory that Dispose deletes.
 */
using CalbeLor.LegacyMigrator.Core.Assistant;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.DryRun;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Migrators;
using CalbeLor.LegacyMigrator.Core.Models;
using CalbeLor.LegacyMigrator.Core.Observability;
using CalbeLor.LegacyMigrator.Core.Packages;
using CalbeLor.LegacyMigrator.Core.Planning;
using CalbeLor.LegacyMigrator.Core.Profiling;
using CalbeLor.LegacyMigrator.Core.Reporting;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Tests;

public sealed class ReadinessTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Target tables are created without columns, the legacy schema holds only dbo.SysRcp, and the
    /// lookups know only existingBranch, with no company links.
    /// </summary>
    private static MigrationEnvironment Environment(Guid existingBranch, params string[] targetTables) => new()
    {
        SourceConnectionString = "", TargetConnectionString = "", TenantId = "t",
        TargetSchema = new SchemaCatalog(targetTables.ToDictionary(t => t, t => new TableSchema(t.Split('.')[0], t.Split('.')[1], []))),
        LegacySchema = new SchemaCatalog(new() { ["dbo.SysRcp"] = new TableSchema("dbo", "SysRcp", []) }),
        Lookups = LookupCache.CreateForTests(new HashSet<Guid> { existingBranch }, new Dictionary<Guid, Guid>()),
    };

    [Fact]
    public void A_blocked_preflight_blocks_the_score_and_drives_the_assistant()
    {
        // UseTableLock is checked against the target row counts, and Receipts is selected without
        // ItemCodes.
        var profile = new MigrationProfile { Options = { SelectedModules = [MigrationModule.Receipts], UseTableLock = true } };
        // The mapped TargetId is a new Guid that the environment's existing branch does not match.
        profile.Mappings.Branches.Add(new OrgMappingEntry { LegacyId = 1, LegacyName = "Old", TargetId = Guid.NewGuid() });
        // Receipts holds 5 source documents, and the target's EReceipts.Receipts already has 3
        // rows.
        var report = PreflightValidator.Build(profile, Environment(Guid.NewGuid(), "EReceipts.Receipts"),
            new() { [MigrationModule.Receipts] = 5 }, new Dictionary<string, long> { ["EReceipts.Receipts"] = 3 });

        Assert.Equal((false, 1, 4, 5L), (report.CanProceed, report.BlockedCount, report.WarningCount, report.TotalDocuments));
        // The target schema has only one of the tables the module needs, so this check blocks.
        Assert.Equal(PreflightStatus.Blocked, report.Checks.Single(c => c.Name == "Target schema").Status);
        var score = MigrationReadinessScorer.Score(report, null, null);
        // A blocked preflight makes the run not executable.
        Assert.Equal((false, 75d, 80d, 30d), (score.CanExecute, score.MappingCoveragePercent, score.DependencyPercent, score.TargetCompatibilityPercent));
        var codes = MigrationAssistant.Build(report, null, null, settings: profile).Select(r => r.Code);
        // The expected order is the table lock on a populated target, the blocked preflight, the
        // branch remap, and then adding ItemCodes.
        Assert.Equal(["TableLockOnPopulatedTarget", "PreflightBlocked", "RemapBranches", "IncludeItemCodes"], codes);
    }

    [Fact]
    public void A_clean_preflight_and_profile_score_full_and_leave_the_assistant_healthy()
    {
        // A single passing check and 4 documents.
        var report = new PreflightReport([new PreflightCheck("Modules", PreflightStatus.Passed, "ok")], new() { [MigrationModule.Receipts] = 4 });
        // A profile with no findings and 100 percent quality.
        var score = MigrationReadinessScorer.Score(report, new DataProfileReport([], 100), null);

        Assert.Equal((100d, true), (score.OverallPercent, score.CanExecute));
        // With nothing to report, the assistant returns only Healthy.
        Assert.Equal("Healthy", Assert.Single(MigrationAssistant.Build(report, null, null)).Code);
    }

    [Fact]
    public void Profile_counts_become_findings_that_lower_quality_and_raise_recommendations()
    {
        // Company 1 is mapped and company 2 is excluded.
        var mappings = new OrgMappingSet { Companies = { new OrgMappingEntry { LegacyId = 1, TargetId = Guid.NewGuid() }, new OrgMappingEntry { LegacyId = 2, Exclude = true } } };
        // For Receipts, organisation 3 has no mapping, so its 10 documents become the unmapped
        // finding, and the excluded organisation 2 raises nothing. The 5 for Receipts gives the
        // duplicate-key finding, and the 5 for ReceivedInvoices gives the empty-item-code finding.
        var profile = DataProfiler.Build(mappings,
        [
            new ModuleProfile(MigrationModule.Receipts, 100, [(1, null, 60), (2, null, 30), (3, null, 10)], 5, 0),
            new ModuleProfile(MigrationModule.ReceivedInvoices, 100, [], 0, 5),
        ]);

        Assert.Equal(["UnmappedOrganisation", "DuplicateSourceKey", "EmptyItemCode"], profile.Findings.Select(f => f.Code));
        Assert.Equal((10, 90d), (profile.Findings[0].AffectedCount, profile.DataQualityPercent));
        var score = MigrationReadinessScorer.Score(null, profile, null);
        // These findings do not stop the run, and each of the 3 becomes a recommendation.
        Assert.Equal((90d, true, 3), (score.DuplicateRiskPercent, score.CanExecute, score.Recommendations.Count));
        // The first recommendation is Critical.
        Assert.Equal(RecommendationSeverity.Critical, MigrationAssistant.Build(null, profile, null).First().Severity);
    }

    [Fact]
    public void Duplicate_source_keys_and_a_dry_run_rehearsal_on_production_do_not_block_the_run()
    {
        var settings = new MigrationProfile { Options = { DryRun = true }, Target = { IsProductionTarget = true } };
        var profile = new DataProfileReport([new DataProfileFinding("DuplicateSourceKey", "2 keys repeat", ProfileFindingSeverity.Warning, 2)], 98);

        // The run is a rehearsal in the Ready phase on a production target.
        var recommendations = MigrationAssistant.Build(null, profile, null, Core.Pipeline.MigrationPipelinePhase.Ready, settings);

        // Both warnings leave RequiresApproval false, so neither holds the run back.
        Assert.Equal([("DryRunLeftOnBeforeMigrating", false), ("DuplicateSourceKey", false)],
            recommendations.Where(r => r.Severity == RecommendationSeverity.Warning).Select(r => (r.Code, r.RequiresApproval)));
    }

    [Fact]
    public async Task A_saved_mapping_document_finds_its_field_and_code_keys_in_any_case()
    {
        var store = new MappingDocumentStore(_root);
        await store.SaveAsync(new MappingDocument { FieldTransformOverrides = { ["Invoices.Total"] = "Decimal" }, CodeTranslations = { ["Status"] = new() { ["1"] = "Valid" } } }, "m");

        var loaded = await store.LoadAsync("m");

        // The keys are written in one case and read back in another, at both the outer and inner
        // dictionary levels.
        Assert.Equal(("Decimal", "Valid"), (loaded!.FieldTransformOverrides["invoices.total"], loaded.CodeTranslations["STATUS"]["1"]));
    }

    [Theory]
    [InlineData(100, 40, 102_400, MigrationBottleneck.TargetWrite)]
    [InlineData(10, 40, 102_400, MigrationBottleneck.Transform)]
    [InlineData(100, 100, 102_400, MigrationBottleneck.Unknown)]
    [InlineData(100, 0, 0, MigrationBottleneck.Unknown)]
    public void Telemetry_blames_the_stage_with_the_lowest_document_rate(long transform, long write, long readBytes, MigrationBottleneck expected)
    {
        var telemetry = new ThroughputTelemetry();
        telemetry.RecordTransform(transform, TimeSpan.FromSeconds(1));
        // Writing write * 2 documents over 2 s gives a rate of write per second, equal in scale to
        // the transform rate over 1 s. The first case's 40 write against 100 transform blames
        // TargetWrite. The equal 100 and 100 give Unknown, and so does recording only a transform.
        if (write > 0) telemetry.RecordTargetWrite(write * 2, TimeSpan.FromSeconds(2));
        if (readBytes > 0) telemetry.RecordSourceRead(readBytes, TimeSpan.FromSeconds(1));

        Assert.Equal(expected, telemetry.Snapshot().Bottleneck);
    }

    [Fact]
    public void Ledger_overlap_turns_already_migrated_documents_into_skips()
    {
        // A sent invoice carries its uuid on its header.
        var documents = new object[] { Receipt("R1"), Receipt("R2"), Receipt("R3"), new LegacySentInvoice { Header = new() { Uuid = "U1" } } };

        // Receipts match the ledger by number and the sent invoice matches by header Uuid, so R1,
        // R3 and U1 are three matches. Moving them from the first count to the second gives 4 - 3
        // = 1 and 1 + 3 = 4.
        Assert.Equal((1L, 4L), DryRunEstimator.ApplyLedgerOverlap(4, 1, documents, ["R1", "R3", "U1"]));
    }

    /// <summary>
    /// A receipt with an empty header and no lines, enough for ledger matching by number.
    /// </summary>
    private static LegacyReceipt Receipt(string number) => new() { Header = [], SysRcpId = 1, ReceiptNumber = number };

    [Fact]
    public void Lineage_pairs_buffered_values_with_the_source_fields_of_the_same_name()
    {
        var table = new System.Data.DataTable("Receipts") { Columns = { "ReceiptNumber", "TotalAmount", "TenantId" } };
        table.Rows.Add("R1", "12.50", "t");
        var receipt = new LegacyReceipt { Header = new(StringComparer.OrdinalIgnoreCase) { ["totalAmount"] = 12.500m }, SysRcpId = 1, ReceiptNumber = "R1" };
        var sampler = new TransformLineageSampler(1);

        // The TotalAmount column is paired with the header key "totalAmount" even though their
        // case differs.
        sampler.Record("Receipts", "R1", receipt, [table.Rows[0]]);

        // Each side keeps its own text form: the source decimal gives "12.500" and the buffered
        // cell "12.50".
        Assert.Equal(new TransformLineageEntry("Receipts", "R1", "Receipts.TotalAmount", "12.500", "12.50"), Assert.Single(sampler.Snapshot()));
    }

    [Fact]
    public void A_sent_invoice_lineage_reads_the_fields_of_its_header()
    {
        var table = new System.Data.DataTable("Invoices") { Columns = { "Uuid", "TotalAmount" } };
        table.Rows.Add("U1", "12.50");
        var sampler = new TransformLineageSampler(2);

        // A sent invoice's source fields are the typed properties of its header.
        sampler.Record("SentInvoices", "U1", new LegacySentInvoice { Header = new() { Uuid = "U1", TotalAmount = 12.500m } }, [table.Rows[0]]);

        // Entries follow the table's column order.
        Assert.Equal([new TransformLineageEntry("SentInvoices", "U1", "Invoices.Uuid", "U1", "U1"),
            new TransformLineageEntry("SentInvoices", "U1", "Invoices.TotalAmount", "12.500", "12.50")], sampler.Snapshot());
    }

    [Fact]
    public async Task Report_files_hold_the_issues_the_summary_and_the_reconciliation()
    {
        var issue = new MigrationIssue(MigrationModule.Receipts, "SysRcp", "R1", null, "NoLines", "has \"no\" lines, rejected", IssueSeverity.Error);
        var result = new MigrationRunResult(Guid.Empty, [new ModuleProgress { Module = MigrationModule.Receipts, State = ModuleState.Completed, Succeeded = 9, Failed = 1 }],
            [issue], false, null, TimeSpan.FromSeconds(5), 1);
        var reconciliation = new ReconciliationReport([new(MigrationModule.Receipts, "Documents", 10, 9), new(MigrationModule.Receipts, "Total", 5.5m, 5.5m)]);
        var (issues, summary, recon) = (Path.Combine(_root, "r", "i.csv"), Path.Combine(_root, "s.txt"), Path.Combine(_root, "c.csv"));

        // The "r" subdirectory does not exist beforehand, and the writer has to produce the file
        // in it.
        await FailureReportWriter.WriteIssuesAsync(issues, [issue]);
        await FailureReportWriter.WriteSummaryAsync(summary, result, reconciliation);
        await FailureReportWriter.WriteReconciliationCsvAsync(recon, reconciliation);

        // Line [1] is the first row after the header. The null field is left empty, and the
        // message is quoted because it contains a comma, with its inner quotes doubled.
        Assert.Equal("Receipts,SysRcp,R1,,NoLines,Error,\"has \"\"no\"\" lines, rejected\"", File.ReadAllLines(issues)[1]);
        // The summary prints numbers with two decimals and gives the difference as target minus
        // source.
        Assert.Contains("Receipts Documents: source 10.00, target 9.00, difference -1.00", File.ReadAllText(summary));
        // The CSV shows raw values: a count difference of -1, and 0.0 for 5.5 - 5.5, with Matches
        // true only where source equals target.
        Assert.Equal(["Module,Measure,Source,Target,Difference,Matches", "Receipts,Documents,10,9,-1,False", "Receipts,Total,5.5,5.5,0.0,True"], File.ReadAllLines(recon));
    }

    [Fact]
    public async Task A_package_exported_and_imported_carries_modules_and_mappings_but_no_secrets()
    {
        var profile = new MigrationProfile { Source = { Database = "Legacy", Password = "secret" }, Options = { SelectedModules = [MigrationModule.Receipts, MigrationModule.ItemCodes] } };
        profile.Mappings.Companies.Add(new OrgMappingEntry { LegacyId = 7, TargetId = Guid.NewGuid() });
        var path = await MigrationPackageExporter.ExportAsync(
            MigrationPackageExporter.FromProfile(profile, new MappingDocumentStore(_root).FromProfile(profile, new())), Path.Combine(_root, "p.json"));

        // The source password must not appear anywhere in the exported file.
        Assert.DoesNotContain("secret", File.ReadAllText(path));
        var target = new MigrationProfile();
        MigrationPackageImporter.ApplyToProfile(await MigrationPackageImporter.LoadAsync(path), target);
        // The modules are compared sorted, so only membership is checked, not import order.
        Assert.Equal([MigrationModule.ItemCodes, MigrationModule.Receipts], target.Options.SelectedModules.Order());
        // The company mapping carries its TargetId across.
        Assert.Equal(profile.Mappings.Companies[0].TargetId, Assert.Single(target.Mappings.Companies).TargetId);
    }
}
