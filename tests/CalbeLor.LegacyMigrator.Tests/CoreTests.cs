/*
 * Tests Core's date decoding, status mapping, connection testing, UI log sink and profile saving,
 * using only real objects, temporary files and folders. The date decoder is built for the Egypt
 * Standard Time zone, so expected local offsets are +02:00 in January and +03:00 in July. The
 * connection tests aim at an unreachable port or a misspelled keyword and check only the failure
 * messages.
 */
using CalbeLor.LegacyMigrator.Core.Abstractions;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Logging;
using CalbeLor.LegacyMigrator.Core.Transform;
using Serilog;

namespace CalbeLor.LegacyMigrator.Tests;

public class CoreTests
{
    private readonly LegacyDateDecoder _dates = new("Egypt Standard Time");

    /// <summary>
    /// Worked cases: 20240115 is read as year, month and day; 20240115103000 adds 10:30:00; and
    /// 45306.5 is a day serial counted from 1899-12-30, so 45306 is 15 January 2024 and .5 is noon.
    /// All take the zone's +02:00.
    /// </summary>
    [Theory]
    [InlineData("20240115", "2024-01-15T00:00:00+02:00")]
    [InlineData("20240115103000", "2024-01-15T10:30:00+02:00")]
    [InlineData("45306.5", "2024-01-15T12:00:00+02:00")]
    public void Numeric_issue_dates_are_read_in_the_fallback_zone(string number, string expected)
    {
        DecodedDate date = _dates.DecodeIssueDate(decimal.Parse(number, System.Globalization.CultureInfo.InvariantCulture), null, "dateTimeIssued");

        Assert.Equal(DateSource.NumericDate, date.Source);
        Assert.Equal(DateTimeOffset.Parse(expected), date.Value);
    }

    [Fact]
    public void Issue_date_falls_back_to_the_nested_payload_and_otherwise_is_empty()
    {
        // The numeric date is null, so the date comes from the nested document object. The key
        // DateTimeIssued is found even though the requested field is spelled dateTimeIssued.
        DecodedDate date = _dates.DecodeIssueDate(null, """{"document":{"DateTimeIssued":"2024-01-15T08:00:00Z"}}""", "dateTimeIssued");

        Assert.Equal(DateSource.JsonPayload, date.Source);
        Assert.Equal(new DateTimeOffset(2024, 1, 15, 8, 0, 0, TimeSpan.Zero), date.Value);
        // A zero number with text that is not JSON gives no date at all, rather than an error.
        Assert.False(_dates.DecodeIssueDate(0m, "not json", "dateTimeIssued").HasValue);
    }

    /// <summary>
    /// Text with Z keeps +00:00, while text without an offset takes the zone's offset for that
    /// date. The offset is asserted separately because DateTimeOffset equality compares only the
    /// instant.
    /// </summary>
    [Theory]
    [InlineData("2024-01-15T10:30:00Z", "2024-01-15T10:30:00+00:00")]
    [InlineData("2024-01-15 10:30:00", "2024-01-15T10:30:00+02:00")]
    [InlineData("2024-07-15T10:30:00", "2024-07-15T10:30:00+03:00")]
    public void Text_dates_keep_their_offset_or_take_the_zone_one(string text, string expected)
    {
        DecodedDate date = _dates.DecodeTextDate(text);

        Assert.Equal(DateSource.TextColumn, date.Source);
        Assert.Equal(DateTimeOffset.Parse(expected), date.Value);
        Assert.Equal(DateTimeOffset.Parse(expected).Offset, date.Value.Offset);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("31/31/2024")]
    public void Blank_or_malformed_text_dates_give_no_date(string? text) => Assert.False(_dates.DecodeTextDate(text).HasValue);

    [Fact]
    public void Default_status_rules_map_ids_texts_cancellations_and_submissions()
    {
        var mapper = new StatusMapper(StatusMappingRules.LoadOrDefault());

        // Traced: the text "1" maps to Valid; " rejected " still matches after its spaces are
        // trimmed; an empty text with the third and fifth values set gives Cancelled; a value in
        // only the last slot gives Submitted; all null gives null.
        Assert.Equal("Valid", mapper.Map(new LegacyStatusInput(null, "1", null, null, null, null)));
        Assert.Equal("Rejected", mapper.Map(new LegacyStatusInput(null, " rejected ", "u", null, "2024-01-01", null)));
        Assert.Equal("Cancelled", mapper.Map(new LegacyStatusInput(null, "", "u", null, "2024-01-01", null)));
        Assert.Equal("Submitted", mapper.Map(new LegacyStatusInput(null, null, null, null, null, "S-1")));
        Assert.Null(mapper.Map(new LegacyStatusInput(null, null, null, null, null, null)));
    }

    [Fact]
    public void A_rule_file_overrides_the_defaults()
    {
        string path = Path.GetTempFileName();
        // The file maps status id 7 to Valid, has no text rules, and names Sent as the submitted
        // status.
        File.WriteAllText(path, """{"ByStatusId":{"7":"Valid"},"ByStatusText":{},"SubmittedStatus":"Sent"}""");

        var mapper = new StatusMapper(StatusMappingRules.LoadOrDefault(path));

        // The id rule wins even though the text says Invalid.
        Assert.Equal("Valid", mapper.Map(new LegacyStatusInput("7", "Invalid", null, null, null, null)));
        Assert.Equal("Sent", mapper.Map(new LegacyStatusInput(null, "Invalid", "u", null, null, null)));
        File.Delete(path);
    }

    [Fact]
    public async Task A_failed_connection_test_never_shows_the_password()
    {
        // Port 1 on localhost with a 2-second timeout and no retries makes the connection fail
        // quickly. The password in the string must not appear in the returned message.
        ConnectionTestResult result = await ConnectionTester.TestSourceAsync(
            "Server=tcp:localhost,1;Database=Legacy;User Id=sa;Password=S3cret!;Connect Timeout=2;ConnectRetryCount=0");

        Assert.False(result.Success);
        Assert.DoesNotContain("S3cret!", result.Message);
    }

    [Fact]
    public async Task A_connection_string_with_an_unknown_keyword_fails_each_test_instead_of_throwing()
    {
        // SqlClient rejects an unknown keyword with an exception; each tester must turn that into
        // a failed result that names the keyword.
        const string typo = "Sevrer=db;Database=Legacy";

        ConnectionTestResult[] results = await Task.WhenAll(ConnectionTester.TestSourceAsync(typo), ConnectionTester.TestTargetAsync(typo), ConnectionTester.TestRegistryAsync(typo));

        Assert.All(results, r => Assert.Contains("sevrer", r.Message, StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(results, r => r.Success);
    }

    [Fact]
    public void Default_connection_settings_validate_the_server_certificate() =>
        Assert.False(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(new SqlConnectionSettings { Server = "db", Database = "d" }.BuildConnectionString()).TrustServerCertificate);

    [Fact]
    public async Task Resolving_an_unset_target_is_refused()
    {
        var profile = new MigrationProfile();
        // Only the registry is set, and the target has no settings.
        profile.Target.Registry = new SqlConnectionSettings { Server = "db", Database = "Registry", UseIntegratedSecurity = true };

        await Assert.ThrowsAsync<InvalidOperationException>(() => MigrationEnvironment.ResolveTargetAsync(profile));
    }

    [Fact]
    public void The_ui_sink_raises_each_entry_at_its_level()
    {
        var sink = new UiLogSink();
        var entries = new List<LogEntry>();
        sink.Written += (_, e) => entries.Add(e);
        using (var logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(sink).CreateLogger())
        {
            logger.Information("started {Module}", "Receipts");
            logger.Warning("slow");
            logger.Error(new InvalidOperationException("boom"), "failed");
        }

        Assert.Equal([LogLevel.Information, LogLevel.Warning, LogLevel.Error], entries.Select(e => e.Level));
        // Serilog's default rendering puts a string property in quotes, which the message must
        // keep.
        Assert.Equal("started \"Receipts\"", entries[0].Message);
        // The exception's text is expected in the entry's message.
        Assert.Contains("boom", entries[2].Message);
    }

    [Fact]
    public async Task Saving_a_profile_with_an_api_key_off_windows_keeps_no_key()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var store = new ProfileStore(root);
        var profile = new MigrationProfile { Name = "p" };
        profile.Api.ApiKey = "key";
        // A stale protected value is set first so the test can see whether saving replaces it.
        profile.Api.ProtectedApiKey = "stale";

        await store.SaveAsync(profile);

        // On Windows the save must leave a protected key; elsewhere it must leave it empty,
        // clearing the stale value.
        Assert.Equal(OperatingSystem.IsWindows(), profile.Api.ProtectedApiKey.Length > 0);
        Directory.Delete(root, true);
    }
}
