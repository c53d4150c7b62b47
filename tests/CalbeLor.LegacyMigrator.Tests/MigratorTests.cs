/*
 * Tests of the item-code and invoice migrators' batch transforms, built on EngineTests' Context
 * and Rows. Item codes are transformed first on the same context, and the context's lookup cache
 * then carries them to later invoice transforms, whose lines resolve against them by item code or
 * system id. Other tests cover sent-invoice rows across header, lines, taxes and errors, unique
 * line ids when invoices share an internal id, and the default module order.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Migrators;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Core.Profiles;
using CalbeLor.LegacyMigrator.Core.Validation;
using static CalbeLor.LegacyMigrator.Core.Configuration.MigrationModule;
using static CalbeLor.LegacyMigrator.Tests.EngineTests;

namespace CalbeLor.LegacyMigrator.Tests;

public sealed class MigratorTests
{
    /// <summary>
    /// One item code, EG-1, with two system items, 7 and 8. The first carries a padded " R-9 " and
    /// the second leaves that field blank.
    /// </summary>
    private static LegacyItemCode Item() => new(1, "EGS", "S1", "", "EG-1", "Name", "", new DateTime(2024, 1, 1), null, "", "", "", "", "", true, "EA",
        [new LegacySystemItem(7, "EG-1", " R-9 ", "G", "", "", "", ""), new LegacySystemItem(8, "EG-1", "", "G", "", "", "", "")]);

    [Fact]
    public void An_item_code_buffers_its_system_codes_once_and_a_later_invoice_line_resolves_to_it()
    {
        // Quarantine: a line whose code did not resolve would reject the invoice instead of making a placeholder.
        var context = Context(o => o.MissingItemCode = MissingItemCodePolicy.QuarantineDocument);
        var items = (IDocumentBatchHooks)new ItemCodeMigrator();
        var codes = items.CreateBuffersFor(context);
        // A second set of buffers, for transforming the same item again.
        var repeat = items.CreateBuffersFor(context);

        Assert.Equal(1, items.TransformBatch(context, [Item()], codes).Succeeded);
        // The repeat succeeds, yet it adds no rows, because EG-1 is already registered in the
        // context's lookups.
        Assert.Equal(1, items.TransformBatch(context, [Item()], repeat).Succeeded);

        var egCodeId = (string)Assert.Single(Rows(codes, "egCodes"))["Id"];
        // " R-9 " is trimmed and becomes the SysId. The second system item has a blank value, so
        // it falls back to its number, 8. Both point to the single EG code row.
        Assert.Equal([("R-9", egCodeId), ("8", egCodeId)], Rows(codes, "systemCodes").Select(r => ((string)r["SysId"], (string)r["EGCodeId"])));
        Assert.Empty(Rows(repeat, "egCodes").Concat(Rows(repeat, "systemCodes")));

        var invoices = (IDocumentBatchHooks)new SentInvoiceMigrator();
        var buffers = invoices.CreateBuffersFor(context);
        // The line's " eg-1" differs from EG-1 in case and by a leading space, and still resolves
        // to it.
        var invoice = new LegacySentInvoice
        {
            Header = new() { Uuid = "U1", InternalId = "I1", ComId = 1, DateTimeIssued = 20240115103000m },
            Lines = [new SysDocLine { InternalCode = "1", ItemCode = " eg-1" }],
        };
        Assert.Equal(1, invoices.TransformBatch(context, [invoice], buffers).Succeeded);
        Assert.Equal(egCodeId, Assert.Single(Rows(buffers, "lines"))["EGCodeId"]);
        // A resolved code makes no placeholder row.
        Assert.Empty(Rows(buffers, "egCodes"));
    }

    [Fact]
    public void A_system_code_promoted_in_one_batch_resolves_by_its_sys_id_in_the_next()
    {
        var context = Context(o => o.MissingItemCode = MissingItemCodePolicy.QuarantineDocument);
        var items = (IDocumentBatchHooks)new ItemCodeMigrator();
        // These buffers are thrown away, so the invoice below can resolve only through the
        // context's lookups.
        Assert.Equal(1, items.TransformBatch(context, [Item()], items.CreateBuffersFor(context)).Succeeded);

        var invoices = (IDocumentBatchHooks)new SentInvoiceMigrator();
        var buffers = invoices.CreateBuffersFor(context);
        var invoice = new LegacySentInvoice
        {
            Header = new() { Uuid = "U1", InternalId = "I1", ComId = 1, DateTimeIssued = 20240115103000m },
            Lines = [new SysDocLine { InternalCode = "1", ItemCode = "r-9" }],
        };
        // "r-9" matches the trimmed system id R-9, ignoring case.
        Assert.Equal(1, invoices.TransformBatch(context, [invoice], buffers).Succeeded);
        // The line points to the EG code id derived by IdFor from the table name and EG-1.
        Assert.Equal(context.IdFor("SKitsConfigs.EGCodes", "EG-1").ToString(), Assert.Single(Rows(buffers, "lines"))["EGCodeId"]);
    }

    [Fact]
    public void A_sent_invoice_buffers_header_lines_taxes_and_errors_and_a_blank_uuid_is_a_missing_key()
    {
        var context = Context();
        var hooks = (IDocumentBatchHooks)new SentInvoiceMigrator();
        var buffers = hooks.CreateBuffersFor(context);
        var invoice = new LegacySentInvoice
        {
            Header = new() { Uuid = "U1", InternalId = "I1", ComId = 1, BrnId = 2, DateTimeIssued = 20240115103000m, IsValid = "1" },
            Lines = [new SysDocLine { InternalCode = "1", ItemCode = "X1" }, new SysDocLine { InternalCode = "2", ItemCode = "X1" }],
            Taxes = [new LegacyHeaderTax("I1", "T1", 28m, "", "")],
            LineTaxes = [new LegacyLineTax("I1", "2", "T1", "V009", 14m, 14m, "", "")],
            Errors = [new LegacyDocumentError("I1", "U1", "k", "v")],
        };

        // The second invoice has no Uuid, so it fails with MissingKey.
        var result = hooks.TransformBatch(context, [invoice, new LegacySentInvoice { Header = new() { InternalId = "I2", ComId = 1 } }], buffers);

        Assert.Equal((1, 1), (result.Succeeded, result.Failed));
        var header = Assert.Single(Rows(buffers, "invoices"));
        Assert.Equal((context.IdFor("EInvoices.Invoices", "U1").ToString(), "Valid"), ((string)header["Id"], (string)header["Status"]));
        // The line tax names line "2", so it is attached to the second line row's Id.
        Assert.Equal(Rows(buffers, "lines")[1]["Id"], Assert.Single(Rows(buffers, "lineTaxes"))["InvoiceTransactionId"]);
        // Both lines share one placeholder for the unknown code.
        Assert.Equal("[AUTO]X1", Assert.Single(Rows(buffers, "egCodes"))["ItemCode"]);
        Assert.Single(Rows(buffers, "headerTaxes"));
        Assert.Equal("k", Assert.Single(Rows(buffers, "errors"))["K"]);
        // With default options the unknown X1 gets a placeholder and the invoice still succeeds.
        // The two lines that share X1 raise a single UnresolvedItemCode issue, followed by the
        // second invoice's MissingKey.
        Assert.Equal([MigrationIssue.Rules.UnresolvedItemCode, MigrationIssue.Rules.MissingKey], result.Issues.Select(i => i.Rule));
    }

    [Fact]
    public void Invoices_sharing_an_internal_id_give_every_attached_line_its_own_id()
    {
        var context = Context();
        var hooks = (IDocumentBatchHooks)new ReceivedInvoiceMigrator();
        var buffers = hooks.CreateBuffersFor(context);
        // Both headers share I1, so each carries the lines of both: codes 1, 2, 1, 2.
        var invoices = new[] { "U1", "U2" }.Select(uuid => new LegacyReceivedInvoice
        {
            Header = new(StringComparer.OrdinalIgnoreCase) { ["ComID"] = 1, ["dateTimeIssued"] = "2024-01-15T10:30:00Z" },
            Uuid = uuid, InternalId = "I1",
            Lines = new[] { "1", "2", "1", "2" }.Select(code => new SysDocLine { InternalCode = code }).ToList(),
        });

        // Two invoices with four lines each give 8 lines, with repeated codes and a shared
        // InternalId.
        Assert.Equal(2, hooks.TransformBatch(context, invoices, buffers).Succeeded);
        // All 8 line ids are distinct, so neither a repeated code nor a shared InternalId makes
        // ids collide.
        Assert.Equal(8, Rows(buffers, "lines").Select(r => r["Id"]).Distinct().Count());

        var sent = (IDocumentBatchHooks)new SentInvoiceMigrator();
        var sentBuffers = sent.CreateBuffersFor(context);
        var sentInvoices = new[] { "U1", "U2" }.Select(uuid => new LegacySentInvoice
        {
            Header = new() { Uuid = uuid, InternalId = "I1", ComId = 1, DateTimeIssued = 20240115103000m },
            Lines = new[] { "1", "2", "1", "2" }.Select(code => new SysDocLine { InternalCode = code, ItemCode = "X1" }).ToList(),
        });
        Assert.Equal(2, sent.TransformBatch(context, sentInvoices, sentBuffers).Succeeded);
        Assert.Equal(8, Rows(sentBuffers, "lines").Select(r => r["Id"]).Distinct().Count());
    }

    [Fact]
    public void A_default_run_takes_all_four_modules_item_codes_first()
    {
        // The default selection holds all four modules.
        var order = ModuleDependencyGraph.Order(new MigrationOptions().SelectedModules);

        Assert.Equal([ItemCodes, SentInvoices, ReceivedInvoices, Receipts], order);
        // For each module, the profile creates a migrator whose Module is that same module.
        Assert.Equal(order, order.Select(m => ValviViaToCalbelorProfile.Instance.CreateMigrator(m).Module));
    }
}
