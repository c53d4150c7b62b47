/*
 * Tests the API migration client and the third-party document source against a fake HTTP handler
 * in place of a network. Http wraps a per-test answer function in a handler that records each
 * request's path and query, X-Api-Key header and body in _requests, so tests can check both what
 * the client sent and how it read the replies. Documents supplies fixed string documents for any
 * module, and Sink keeps every progress snapshot in order. xUnit creates a new instance for each
 * test, so _requests and the _profile that tests change start fresh every time.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using CalbeLor.LegacyMigrator.Core.Adapters;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Migrators;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.ThirdPartyApi;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Tests;

public sealed class ApiTests
{
  private readonly List<(string Url, string? Key, string Body)> _requests = [];
  /// <summary>
  /// The handshake test shows that requests land under /api/v1/migration/ on this base address,
  /// carrying "key" as the X-Api-Key header.
  /// </summary>
  private readonly MigrationProfile _profile = new() { Api = { ApiKey = "key", ApiBaseUrlOverride = "http://gw.test/api/" } };

  /// <summary>
  /// Each call builds a new HttpClient around Handler. The answer gets the path with query and the
  /// body text, and returns a status and JSON. Every reply is labelled UTF-8 application/json, even
  /// an empty one such as the 404 case.
  /// </summary>
  private HttpClient Http(Func<string, string, (HttpStatusCode, string)> answer) => new(new Handler(async request =>
  {
    var url = request.RequestUri!.PathAndQuery;
    var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
    // Single() throws if the header was sent more than once, so a repeated key header fails the
    // test.
    _requests.Add((url, request.Headers.TryGetValues("X-Api-Key", out var key) ? key.Single() : null, body));
    var (status, json) = answer(url, body);
    return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
  }));

  /// <summary>
  /// Tenant t1, blank connection strings, empty schemas and an empty lookup cache: the least needed
  /// to build a run context.
  /// </summary>
  private static MigrationEnvironment Environment() => new()
  {
    SourceConnectionString = "", TargetConnectionString = "", TenantId = "t1", TargetSchema = new(new()), LegacySchema = new(new()), Lookups = LookupCache.Empty,
  };

  [Theory]
  [InlineData(true)]
  [InlineData(false)]
  public async Task Handshake_reports_the_gateways_verdict(bool compatible)
  {
    // With $$ only doubled braces interpolate, so the single braces stay JSON. The fake gives this
    // same reply to every request.
    using var client = new ApiMigrationClientAdapter(Http((_, _) => (HttpStatusCode.OK, $$"""{"compatible":{{(compatible ? "true" : "false")}},"messages":["m"],"tenantId":"t9"}""")));
    var handshake = await client.HandshakeAsync(_profile);
    Assert.Equal((compatible, "m", "t9"), (handshake.Compatible, handshake.Messages.Single(), handshake.TenantId));
    Assert.Equal(("/api/v1/migration/handshake", "key"), (_requests[0].Url, _requests[0].Key));
  }

  [Fact]
  public async Task Status_of_an_unknown_session_is_null()
  {
    // A 404 with an empty body must come back as null, not as an exception.
    using var client = new ApiMigrationClientAdapter(Http((_, _) => (HttpStatusCode.NotFound, "")));
    Assert.Null(await client.GetStatusAsync(_profile, Guid.NewGuid()));
  }

  [Fact]
  public async Task Run_posts_documents_in_batches_and_reports_progress_and_server_issues()
  {
    _profile.Options.SelectedModules = [MigrationModule.ItemCodes];
    _profile.Options.BatchSize = 2;
    // One post at a time, so a snapshot between the two batches is certain.
    _profile.Options.UploadConcurrency = 1;
    var progress = new Sink();
    using var client = new ApiMigrationClientAdapter(Http((url, body) =>
    {
      // Every request that is not a batch post, such as session creation, status or finalize, gets
      // the same Completed reply.
      if (!url.EndsWith("/batches")) return (HttpStatusCode.OK, """{"status":"Completed","successfulRecords":2,"failedRecords":1}""");
      var count = JsonDocument.Parse(body).RootElement.GetProperty("documents").GetArrayLength();
      // Three documents at BatchSize 2 are posted as batches of 2 and then 1. The two-document
      // batch answers one success, one failure and one issue; the last batch answers one success.
      return (HttpStatusCode.OK, count == 2
        ? """{"succeeded":1,"failed":1,"issues":[{"errorCode":"Bad","reason":"no","module":"ItemCodes","legacyIdentifier":"b","severity":"Error"}]}"""
        : """{"succeeded":1}""");
    }), new Documents(["a", "b", "c"]));

    var session = await client.RunAsync(_profile, Environment(), Guid.NewGuid(), progress);

    Assert.Equal([2, 1], _requests.Where(r => r.Url.EndsWith("/batches")).Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("documents").GetArrayLength()));
    Assert.EndsWith("/finalize", _requests[^1].Url);
    var last = progress.Items[^1];
    var items = last.Modules.Single(m => m.Module == MigrationModule.ItemCodes);
    // Traced: Total 3 comes from Documents.CountAsync. Processed 3 is the 2 plus 1 documents
    // posted. Failed 1 comes from the first batch's "failed", and Errors 1 from its single issue.
    Assert.Equal((ModuleState.Completed, 3L, 3L, 1L, 1), (items.State, items.Total, items.Processed, items.Failed, last.Errors));
    Assert.All(last.Modules.Where(m => m.Module != MigrationModule.ItemCodes), m => Assert.Equal(ModuleState.Skipped, m.State));
    // A Running snapshot with 2 processed exists only if progress was reported between the two
    // batches, which UploadConcurrency 1 makes certain.
    Assert.Contains(progress.Items, s => s.Modules.Any(m => m.Module == MigrationModule.ItemCodes && m is { State: ModuleState.Running, Processed: 2 }));
    // The server's errorCode surfaces as Rule and its legacyIdentifier as SourceKey.
    Assert.Equal(("Bad", "b"), (client.LastRunIssues.Single().Rule, client.LastRunIssues.Single().SourceKey));
    Assert.Equal(Contracts.MigrationSessionStatus.Completed, session.Status);
  }

  [Fact]
  public async Task A_refused_batch_ends_the_run_with_the_module_failed()
  {
    _profile.Options.SelectedModules = [MigrationModule.Receipts];
    var progress = new Sink();
    // Every request gets a 500 with no body. The run must throw HttpRequestException, yet its last
    // snapshot must already mark Receipts Failed.
    using var client = new ApiMigrationClientAdapter(Http((_, _) => (HttpStatusCode.InternalServerError, "")), new Documents(["a"]));
    await Assert.ThrowsAsync<HttpRequestException>(() => client.RunAsync(_profile, Environment(), Guid.NewGuid(), progress));
    Assert.Equal(ModuleState.Failed, progress.Items[^1].Modules.Single(m => m.Module == MigrationModule.Receipts).State);
  }

  [Fact]
  public async Task Run_keeps_up_to_the_upload_concurrency_of_one_modules_posts_in_flight()
  {
    // Seven documents at BatchSize 2 make four batches (2, 2, 2, 1) per module, more than the
    // concurrency of 3, so the limit can be reached.
    _profile.Options.SelectedModules = [MigrationModule.ItemCodes, MigrationModule.Receipts];
    (_profile.Options.BatchSize, _profile.Options.UploadConcurrency) = (2, 3);
    var progress = new Sink();
    List<string> inFlight = [], posted = [];
    var most = 0;
    using var client = new ApiMigrationClientAdapter(new HttpClient(new Handler(async request =>
    {
      // Requests without a body, such as session creation and finalize, just answer Completed.
      if (request.Content is null) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"status":"Completed"}""") };
      var body = JsonDocument.Parse(await request.Content.ReadAsStringAsync()).RootElement;
      var module = body.GetProperty("module").GetString()!;
      // Each document is prefixed with its module so that the collected list shows which module
      // posted it.
      var documents = body.GetProperty("documents").EnumerateArray().Select(d => module + d.GetString()).ToList();
      // Posts can arrive on several threads at once, so the shared lists and the peak count are
      // only touched under this lock.
      lock (inFlight)
      {
        // Every post already in flight must belong to this post's module, so two modules' uploads
        // never overlap.
        Assert.All(inFlight, m => Assert.Equal(module, m));
        inFlight.Add(module);
        posted.AddRange(documents);
        most = Math.Max(most, inFlight.Count);
      }
      // The 50 ms delay keeps posts open long enough to overlap, so the peak can reach the limit.
      await Task.Delay(50);
      lock (inFlight) inFlight.Remove(module);
      return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($$"""{"succeeded":{{documents.Count}}}""") };
    })), new Documents(["a", "b", "c", "d", "e", "f", "g"]));

    await client.RunAsync(_profile, Environment(), Guid.NewGuid(), progress);

    // Exactly 3: the limit was reached at some moment and never exceeded.
    Assert.Equal(3, most);
    // Compared after sorting, since parallel posts finish in any order. Each of the 14 module and
    // document pairs must be posted exactly once.
    Assert.Equal(from m in new[] { "ItemCodes", "Receipts" } from d in "abcdefg" select m + d, posted.Order());
    // Only the two selected modules have a Total above zero; both must end Completed with all 7
    // documents processed.
    Assert.Equal([(ModuleState.Completed, 7L), (ModuleState.Completed, 7L)], progress.Items[^1].Modules.Where(m => m.Total > 0).Select(m => (m.State, m.Processed)));
  }

  [Fact]
  public async Task Third_party_pages_follow_the_continuation_token_to_the_last_page()
  {
    // The first page's token contains a slash, and the fake only serves page 2 when it sees the
    // token escaped as t%2F2 in the query.
    const string page1 = """{"records":[{"sourceKey":"R1","payload":{"receiptNumber":"R1"}}],"hasMore":true,"continuationToken":"t/2"}""";
    const string page2 = """{"records":[{"sourceKey":"R2","payload":{"receiptNumber":"R2"}}],"hasMore":false}""";
    using var source = new ThirdPartyApiDocumentSource(new ThirdPartyApiSyncClient(Http((url, _) => (HttpStatusCode.OK, url.Contains("continuationToken=t%2F2") ? page2 : page1))));
    // DateStrategy.All, so no date window is added to the third-party query.
    var context = Environment().CreateContext(_profile, Guid.NewGuid(), new IssueCollector(), new StatusMappingRules(), new SyncScope { DateStrategy = DateStrategy.All });

    var numbers = await source.ExtractAsync(MigrationModule.Receipts, context, default).Select(d => ((LegacyReceipt)d).ReceiptNumber).ToListAsync();

    Assert.Equal(["R1", "R2"], numbers);
    Assert.Equal(2, _requests.Count);
    // The first request asks for page 1 at a page size of 500 and carries no token.
    Assert.StartsWith($"/api/v1/migration/third-party/{Guid.Empty:D}/Receipts?page=1&pageSize=500", _requests[0].Url);
    Assert.DoesNotContain("continuationToken", _requests[0].Url);
    // The follow-up request carries page=2 along with the token.
    Assert.Contains("page=2", _requests[1].Url);
  }

  [Fact]
  public async Task A_scoped_run_uploads_the_third_party_documents_of_its_window()
  {
    _profile.Options.SelectedModules = [MigrationModule.Receipts];
    // One HttpClient serves both the source and the upload client: third-party URLs get one
    // receipt page, and every other request gets success.
    var http = Http((url, _) => (HttpStatusCode.OK, url.Contains("/third-party/")
      ? """{"records":[{"sourceKey":"R1","payload":{"receiptNumber":"R1"}}],"hasMore":false}"""
      : """{"succeeded":1,"status":"Completed"}"""));
    using var source = new ThirdPartyApiDocumentSource(new ThirdPartyApiSyncClient(http));
    using var client = new ApiMigrationClientAdapter(http, source);

    await client.RunAsync(_profile, Environment(), Guid.NewGuid(), null, default, new SyncScope { DateStrategy = DateStrategy.CurrentDay });

    // The third-party fetch must be the first request and carry a from filter taken from the
    // current-day scope. The first upload follows as request 1 and carries the receipt under its
    // ReceiptNumber property.
    Assert.Contains("&from=", _requests[0].Url);
    Assert.Equal("R1", JsonDocument.Parse(_requests[1].Body).RootElement.GetProperty("documents")[0].GetProperty("ReceiptNumber").GetString());
  }

  [Fact]
  public void Translator_maps_a_receipt_and_an_invoice_and_recovers_netted_fees()
  {
    // DefaultComId 7 is expected as ComID because neither payload carries one.
    var settings = new ThirdPartyApiSourceSettings { DefaultComId = 7 };
    var receipt = (LegacyReceipt)ThirdPartyDocumentTranslator.Translate(MigrationModule.Receipts, Record("K1", """
      {"header":{"receiptNumber":"R9","dateTimeIssued":"2025-03-01T09:15:00Z"},"documentType":{"receiptType":"S"},"posId":9,
       "seller":{"branchAddress":{"regionCity":"Giza"}},"totalAmount":"119",
       "itemData":[{"internalCode":"1","itemCode":"EG-1","total":119,"componentTotalFees":5,"componentTotalAmountIncludingVAT":119,
                    "componentNetTotalAmountIncludingVAT":100,"taxableItems":[{"taxType":"T1","subType":"V009","amount":14,"rate":14}]}]}
      """), settings);
    // Expected mapping: posId 9 becomes PosID, receiptType and regionCity come from nested
    // objects, totalAmount "119" parses to 119, and the fees come out as 5.
    Assert.Equal(("R9", 7, 9, "S", "Giza", 119m, 5m), (receipt.ReceiptNumber, receipt.IntOrNull("ComID"), receipt.IntOrNull("PosID"),
      receipt.Str("receiptType"), receipt.Str("regionCity"), receipt.Dec("totalAmount"), receipt.Dec("feesAmount")));
    // The single tax entry is tied to the first line as SysRcpTrnId 1, and its amount of 14
    // appears as the line's TaxableItems.
    Assert.Equal((1, "T1", 14m), (receipt.LineTaxes.Single().SysRcpTrnId, receipt.LineTaxes.Single().TaxType, receipt.Lines.Single().TaxableItems));
    // Decoding the translated receipt's numeric date and JSON text must give back the header's
    // issue time in UTC.
    Assert.Equal(new DateTimeOffset(2025, 3, 1, 9, 15, 0, TimeSpan.Zero),
      new LegacyDateDecoder("UTC").DecodeIssueDate(receipt.DecOrNull("dateTimeIssued"), receipt.Str("jsonSerialize"), "dateTimeIssued").Value);

    var invoice = (LegacyReceivedInvoice)ThirdPartyDocumentTranslator.Translate(MigrationModule.ReceivedInvoices, Record("U1", """
      {"internalId":"INV-1","dateTimeIssued":"2025-02-27T12:00:00Z","issuer":{"name":"Supplier"},
       "invoiceLines":[{"internalCode":"1","totalTaxableFees":3},
                       {"internalCode":"2","componentTotalFees":5,"componentTotalAmountIncludingVAT":115,"componentNetTotalAmountIncludingVAT":95,
                        "taxableItems":[{"taxType":"T1","amount":15}]}]}
      """), settings);
    Assert.Equal(("U1", "INV-1", "Supplier", 7), (invoice.Uuid, invoice.InternalId, invoice.Str("issuerName"), invoice.IntOrNull("ComID")));
    // The first line states totalTaxableFees 3 directly. The second gives only componentTotalFees
    // 5 beside 115 gross, 95 net and 15 tax, and must still yield 5.
    Assert.Equal([3m, 5m], invoice.Lines.Select(l => l.TotalTaxableFees));
    // The tax belongs to line "2" and is keyed by the invoice's internal id, not by its record
    // key.
    Assert.Equal(("INV-1", "2"), (invoice.LineTaxes.Single().DocumentKey, invoice.LineTaxes.Single().LineCode));
  }

  /// <summary>
  /// The record key plays the role of the source key, and the parsed JSON root is the payload.
  /// </summary>
  private static ThirdPartyApiMigrationRecord Record(string key, string json) => new(key, JsonDocument.Parse(json).RootElement);

  private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
  {
    /// <summary>
    /// The cancellation token is ignored, so a fake answer runs to the end even after the client
    /// cancels.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
  }

  private sealed class Sink : IProgress<MigrationProgressSnapshot>
  {
    public List<MigrationProgressSnapshot> Items { get; } = [];
    public void Report(MigrationProgressSnapshot value) => Items.Add(value);
  }

  private sealed class Documents(string[] documents) : IModuleDocumentSource
  {
    /// <summary>
    /// Every module reports the same count and gets the same documents, so a test selecting two
    /// modules gets seven documents in each.
    /// </summary>
    public Task<long> CountAsync(MigrationModule module, MigrationRunContext context, CancellationToken cancellationToken) => Task.FromResult((long)documents.Length);

    public async IAsyncEnumerable<object> ExtractAsync(MigrationModule module, MigrationRunContext context, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
      foreach (var document in documents)
      {
        // Task.Yield makes each item arrive asynchronously, so the client cannot rely on the
        // enumeration completing synchronously.
        await Task.Yield();
        yield return document;
      }
    }
  }
}
