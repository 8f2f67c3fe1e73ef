/*
 * Exercises CleanEngineService rules and ScheduledCleaningService runs on real files. Tests that
 * touch the temp directory or the data folder redirect TMPDIR and XDG_DATA_HOME through
 * TestFolder. Tests that change persisted settings or the client profile restore them in finally
 * blocks. A local splitter reads the ';' history CSV back. It checks that quoted fields survive,
 * which shows the writer escapes values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using iCleaner.Models;
using iCleaner.Services;
using Xunit;

namespace iCleaner.Tests;

public class CleaningTests
{
    /// <summary>
    /// Single throws unless exactly one default rule lists the temp path. On Unix, .NET's
    /// Path.GetTempPath follows TMPDIR, so that path is the test folder here.
    /// </summary>
    private static CleanRule TempRule(CleanEngineService engine) =>
        engine.GetDefaultRules().Single(r => r.Paths.Contains(Path.GetTempPath()));

    [Fact]
    public async Task TempRule_AnalyzeMeasuresWithoutDeleting_ThenCleanRemovesTheSameTotals()
    {
        using var temp = new TestFolder("TMPDIR");
        // The files hold 10 + 20 + 30 = 60 bytes in three files. Two of them sit in nested
        // folders, so the totals below show that scanning recurses.
        var files = new[] { temp.File("a.tmp", new string('a', 10)), temp.File("cache/b.tmp", new string('b', 20)), temp.File("cache/deep/c.log", new string('c', 30)) };
        var engine = new CleanEngineService();
        var rule = TempRule(engine);

        var scanned = await engine.ScanRuleAsync(rule, null);

        // The scan returns (bytes, count) and also stores both on the rule, as the next two
        // asserts show.
        Assert.Equal((60L, 3), scanned);
        Assert.Equal(60, rule.CalculatedBytes);
        Assert.Equal(3, rule.ItemCount);
        Assert.All(files, f => Assert.True(File.Exists(f)));

        // Cleaning reports the same 60 bytes and 3 items that the scan measured.
        var cleaned = await engine.CleanRuleAsync(rule, null);

        Assert.Equal(60, cleaned.Bytes);
        Assert.Equal(3, cleaned.Count);
        Assert.All(files, f => Assert.False(File.Exists(f)));
    }

    [Fact]
    public void DefaultRules_AreANewListEachCall_WithRegistryFixesLeftUnselected()
    {
        var engine = new CleanEngineService();
        var first = engine.GetDefaultRules();
        // Clearing IsSelected on the first list must not change the second list, which shows each
        // call builds new rule objects.
        first.ForEach(r => r.IsSelected = false);

        var second = engine.GetDefaultRules();

        // Every non-registry rule comes back selected, and every registry rule comes back
        // unselected.
        Assert.All(second, r => Assert.Equal(r.Category != RuleCategory.Registry, r.IsSelected));
        Assert.Contains(second, r => r.Category == RuleCategory.System && r.Name.Contains("Lixeira"));
        Assert.Contains(second, r => r.Category == RuleCategory.CleanMgr);
        Assert.Contains(second, r => r.Category == RuleCategory.Browsers);
        Assert.Contains(second, r => r.Category == RuleCategory.Registry);
    }

    [Fact]
    public async Task ScheduledRun_CleansTemp_RecordsHistory_AndWritesTheThreeLogs_UnlessTempIsSwitchedOff()
    {
        using var data = new TestFolder("XDG_DATA_HOME");
        using var temp = new TestFolder("TMPDIR");
        // File.Delete does nothing when a file is absent. These calls only clear rows from earlier
        // runs, so the counts below start from zero.
        File.Delete(ScheduledCleaningService.HistoryJsonlFile);
        File.Delete(ScheduledCleaningService.HistoryCsvFile);
        var engine = new CleanEngineService();
        var db = new DatabaseService();
        var scheduled = new ScheduledCleaningService(engine, db, new SystemToolsService());
        // These three settings persist through SaveSettings. The originals are kept so that the
        // finally block can put them back.
        var (wasCleaningTemp, frequency, time) = (scheduled.Settings.CleanWindowsTemp, scheduled.Settings.Frequency, scheduled.Settings.ScheduledTime);
        try
        {
            scheduled.Settings.CleanWindowsTemp = true;
            scheduled.Settings.Frequency = "Semanal";
            scheduled.Settings.ScheduledTime = "23:59";
            var junk = temp.File("old/report.tmp", new string('x', 500));

            await scheduled.ExecuteAutomaticCleaningAsync("manual_dashboard");

            Assert.False(File.Exists(junk));
            // A run before the set hour still waits the whole week for the next one.
            Assert.Equal(DateTime.Today.AddDays(7).AddHours(23).AddMinutes(59), scheduled.Settings.NextRun);
            var history = await db.GetHistoryAsync();
            Assert.Single(history);
            Assert.True(history[0].BytesFreed >= 500);
            // The summary log records the execution type passed to the run.
            using (var summary = JsonDocument.Parse(File.ReadAllText(ScheduledCleaningService.SummaryLogFile)))
                Assert.Equal("manual_dashboard", summary.RootElement.GetProperty("execution_type").GetString());
            Assert.Single(File.ReadAllLines(ScheduledCleaningService.HistoryJsonlFile));
            var csv = File.ReadAllLines(ScheduledCleaningService.HistoryCsvFile);
            // The first run writes a header line and one data row.
            Assert.Equal(2, csv.Length);
            Assert.StartsWith("Timestamp;", csv[0]);

            scheduled.Settings.CleanWindowsTemp = false;
            var kept = temp.File("new/report.tmp", new string('y', 500));

            await scheduled.ExecuteAutomaticCleaningAsync("manual_dashboard");

            Assert.True(File.Exists(kept));
            csv = File.ReadAllLines(ScheduledCleaningService.HistoryCsvFile);
            // The second run adds a row even with temp cleaning off. The header is not written
            // again.
            Assert.Equal(3, csv.Length);
            Assert.Single(csv, l => l.StartsWith("Timestamp;"));
        }
        finally
        {
            (scheduled.Settings.CleanWindowsTemp, scheduled.Settings.Frequency, scheduled.Settings.ScheduledTime) = (wasCleaningTemp, frequency, time);
            scheduled.SaveSettings(scheduled.Settings);
        }
    }

    [Fact]
    public void CsvRow_KeepsElevenFields_WhenAClientFieldHoldsQuotes()
    {
        var info = ClientInfoService.Load();
        string company = info.CompanyName;
        var scheduled = new ScheduledCleaningService(new CleanEngineService(), new DatabaseService(), new SystemToolsService());
        try
        {
            // The value holds both quotes and the ';' delimiter. Without quoting and doubled
            // quotes, the row would split into more than eleven fields.
            info.CompanyName = "Padaria \"Pão Quente\"; Filial 2";
            ClientInfoService.Save(info);

            scheduled.WriteExternalLogs(new CleanHistoryRecord { BytesFreed = 1, DetailsSummary = "Teste \"aspas\"" }, "manual_user");

            var fields = SplitCsv(File.ReadAllLines(ScheduledCleaningService.HistoryCsvFile).Last());
            Assert.Equal(11, fields.Count);
            // Field 3 is the company name and field 10 is the details summary. Both come back with
            // their quotes intact.
            Assert.Equal(info.CompanyName, fields[3]);
            Assert.Equal("Teste \"aspas\"", fields[10]);
        }
        finally
        {
            info.CompanyName = company;
            ClientInfoService.Save(info);
        }
    }

    [Fact]
    public void FormatBytes_ChangesUnitAtEach1024Boundary()
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture fixes the decimal separator as '.', so "1.5 KB" matches on any
        // machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("0 B", CleanRule.FormatBytes(0));
            Assert.Equal("1023 B", CleanRule.FormatBytes(1023));
            Assert.Equal("1 KB", CleanRule.FormatBytes(1024));
            // 1536 / 1024 = 1.5, which gives "1.5 KB". An exact multiple such as 1024 shows no
            // decimals, as in "1 KB".
            Assert.Equal("1.5 KB", CleanRule.FormatBytes(1536));
            Assert.Equal("1 MB", CleanRule.FormatBytes(1L << 20));
            Assert.Equal("1 GB", CleanRule.FormatBytes(1L << 30));
            Assert.Equal("1 TB", CleanRule.FormatBytes(1L << 40));
            // TB is the largest unit. So 2^50 bytes stays in TB as 2^50 / 2^40 = 1024 instead of
            // moving to a larger unit.
            Assert.Equal("1024 TB", CleanRule.FormatBytes(1L << 50));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>Splits a ';' row whose quoted fields double their quotes.</summary>
    private static System.Collections.Generic.List<string> SplitCsv(string line)
    {
        var fields = new System.Collections.Generic.List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Inside quotes, a doubled quote yields one quote, and i++ skips its partner. For
            // example, "a""b";c gives the fields a"b and c.
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ';' && !quoted) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The last field is added after the loop. So n separators give n + 1 fields, and an empty
        // line gives one empty field.
        fields.Add(current.ToString());
        return fields;
    }
}
