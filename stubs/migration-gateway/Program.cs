// Stand-in for the maker's Secure Migration API gateway, for trying the app's API channel and the
// third-party source locally. It answers the routes ApiMigrationClientAdapter and ThirdPartyApiSyncClient
// call: it only checks that an X-Api-Key header is present, keeps sessions in memory, counts the documents
// posted to them, answers status, estimate and verification from those counts, and serves third-party
// pages from documents.json beside it. Usage: dotnet run -- <port>   (binds 127.0.0.1 only)
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
var sessions = new ConcurrentDictionary<Guid, Session>();
var documents = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "documents.json")))!.AsObject();

app.Use(async (context, next) =>
{
    if (string.IsNullOrWhiteSpace(context.Request.Headers["X-Api-Key"])) context.Response.StatusCode = 401;
    else await next();
});

var api = app.MapGroup("/api/v1/migration");
api.MapPost("/handshake", (JsonObject body) =>
{
    var version = (int?)body["contractVersion"] ?? 0;
    var tenant = (string?)body["tenantId"];
    return new
    {
        compatible = version == 1,
        messages = version == 1 ? new[] { "Stand-in gateway: contract 1." } : [$"Contract version {version} is not supported; this gateway speaks 1."],
        tenantId = string.IsNullOrWhiteSpace(tenant) ? "stand-in-tenant" : tenant,
    };
});
api.MapPost("/sessions", () =>
{
    var session = new Session(Guid.NewGuid());
    sessions[session.Id] = session;
    return session.Dto();
});
api.MapGet("/sessions/{id:guid}", (Guid id) => sessions.TryGetValue(id, out var s) ? Results.Ok(s.Dto()) : Results.NotFound());
api.MapPost("/sessions/{id:guid}/preflight", (Guid id, JsonObject body) => Find(id, s =>
{
    var batchSize = Math.Max((long?)body["batchSize"] ?? 1, 1);
    var counts = body["sourceCounts"]?.AsObject().Select(p => (long?)p.Value ?? 0).ToList() ?? [];
    return new
    {
        checks = new[] { new { name = "Session", status = "Passed", message = $"Session {s.Id:D} is open.", details = (string[]?)null } },
        canProceed = true,
        estimatedRecordCount = counts.Sum(),
        estimatedBatchCount = counts.Sum(c => (c + batchSize - 1) / batchSize),
        blockingIssues = Array.Empty<string>(),
    };
}));
api.MapPost("/sessions/{id:guid}/batches", (Guid id, JsonObject body) => Find(id, s =>
{
    lock (s)
    {
        if (s.Status == "Cancelled") return Results.Conflict("The session was cancelled.");
        var count = body["documents"]?.AsArray().Count ?? 0;
        var module = (string?)body["module"] ?? "Unknown";
        s.Status = "Running";
        s.Posted[module] = s.Posted.GetValueOrDefault(module) + count;
        s.Bytes += body["documents"]?.ToJsonString().Length ?? 0;
        s.LastSequence = Math.Max(s.LastSequence, (int?)body["sequence"] ?? 0);
        return Results.Ok(new { succeeded = count, failed = 0, skipped = 0, duplicatesPrevented = 0, issues = Array.Empty<object>() });
    }
}));
api.MapPost("/sessions/{id:guid}/finalize", (Guid id) => Find(id, s =>
{
    lock (s) if (s.Status != "Cancelled") s.Status = "Completed";
    return s.Dto();
}));
api.MapPost("/sessions/{id:guid}/cancel", (Guid id) => Find(id, s =>
{
    lock (s) s.Status = "Cancelled";
    return s.Dto();
}));
api.MapGet("/sessions/{id:guid}/estimate", (Guid id) => Find(id, s => new
{
    migrationId = s.Id, expectedCreates = s.Posted.Values.Sum(), expectedSkips = 0, expectedErrors = 0, estimatedBytes = s.Bytes,
}));
api.MapPost("/sessions/{id:guid}/verify", (Guid id) => Find(id, s => new
{
    lines = s.Posted.Select(p => new { module = p.Key, metric = "Documents", sourceValue = p.Value, targetValue = p.Value }),
    outcome = $"Verified {s.Posted.Values.Sum()} document(s) on the stand-in gateway",
}));
api.MapGet("/third-party/{configurationId:guid}/{module}", (string module, int page, int pageSize, string? continuationToken, DateTimeOffset? from, DateTimeOffset? to) =>
{
    // The date window is on each payload's issue date (a receipt may carry it in its header); a record without one passes.
    var all = (documents[module]?.AsArray() ?? []).Where(d => (DateTimeOffset?)(d!["payload"]?["dateTimeIssued"] ?? d["payload"]?["header"]?["dateTimeIssued"]) is not { } issued
        || (from is null || issued >= from) && (to is null || issued <= to)).ToList();
    var offset = int.TryParse(continuationToken, out var o) ? o : (page - 1) * pageSize;
    var records = all.Skip(offset).Take(Math.Max(pageSize, 1)).Select(d => d!.DeepClone()).ToArray();
    var next = offset + records.Length;
    return new { records, hasMore = next < all.Count, continuationToken = next < all.Count ? next.ToString() : null };
});

app.Run();

IResult Find(Guid id, Func<Session, object> answer)
{
    if (!sessions.TryGetValue(id, out var session)) return Results.NotFound();
    var result = answer(session);
    return result as IResult ?? Results.Ok(result);
}

sealed class Session(Guid id)
{
    public Guid Id { get; } = id;
    public string Status { get; set; } = "Created";
    public Dictionary<string, long> Posted { get; } = [];
    public long Bytes { get; set; }
    public int LastSequence { get; set; }

    public object Dto() => new
    {
        migrationId = Id, status = Status, successfulRecords = Posted.Values.Sum(), failedRecords = 0,
        lastSuccessfulBatchSequence = LastSequence == 0 ? (int?)null : LastSequence, failedBatchIds = Array.Empty<Guid>(),
    };
}
