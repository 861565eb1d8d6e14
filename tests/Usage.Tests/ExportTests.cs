using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Core.Catalog;
using Belroto.Audit.Usage.Reports;
using NodaTime;
using Xunit;
using Counts = Belroto.Audit.Usage.Core.Usage.Usage;

namespace Belroto.Audit.Usage.Tests;

public class ExportTests
{
    private static readonly LocalDate Today = LocalDate.FromDateTime(DateTime.UtcNow);

    // Two included databases and one without usage, an excluded database, three users, an excluded
    // user and a server; counts 1..32 (powers of two, so a sum tells its rows) on dates at the ranges' edges.
    private static async Task<Data> SeedAsync()
    {
        var data = ProgramFolder.OpenData();
        var c = data.Catalog;
        await using var s = data.BeginSession();
        var a = await c.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "mail/a.nsf");
        var b = await c.GetDatabaseCreateAsync(s, "CN=Beta/O=Acme", "apps/b.nsf");
        await c.GetDatabaseCreateAsync(s, "CN=Beta/O=Acme", "empty.nsf");
        var hidden = await c.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "hidden.nsf");
        hidden.Include = false;
        a.LastCataloged = Instant.FromUtc(2024, 3, 1, 10, 30);
        var ann = await c.GetUserCreateAsync(s, "CN=Ann Lee/O=Acme");
        var bob = await c.GetUserCreateAsync(s, "CN=Bob Ray/O=Acme");
        await c.GetUserCreateAsync(s, "CN=Cy Idle/O=Acme");
        var off = await c.GetUserCreateAsync(s, "CN=Hid Den/O=Acme");
        off.Include = false;
        var server = await c.GetUserCreateAsync(s, "CN=Alpha/O=Acme");
        server.IsServer = true;

        async Task Count(Database db, User user, LocalDate date, long count, long web = 0)
        {
            var dc = await Counts.GetDayCountCreateAsync(s, db.Id, user.Id, date);
            dc.Count = count;
            dc.WebCount = web;
        }
        await Count(a, ann, Today, 1);
        await Count(a, bob, Today.PlusDays(-1), 0, 2);
        await Count(b, ann, Today.PlusMonths(-1), 4);
        await Count(b, bob, Today.PlusMonths(-1).PlusDays(1), 8);
        await Count(a, bob, Today.PlusYears(-1), 16);
        await Count(b, ann, Today.PlusYears(-1).PlusDays(1), 32);
        await Count(hidden, ann, Today, 64);
        await Count(a, off, Today, 128);
        await Count(a, server, Today, 256);
        return data;
    }

    // The default columns DataExportViewModel loads for each selection.
    private static List<IColumn> DefaultColumns(SelectionType selection)
    {
        const string catalogDb = "Catalog - Database", usageDb = "Usage - Database", usageUser = "Usage - User", detail = "Usage - Detail";
        var server = new DatabaseColumn("Server", catalogDb, ColumnType.Name) { CanRemove = false, ColumnSort = ColumnSort.Ascending };
        var path = new DatabaseColumn("Pathname", catalogDb) { CanRemove = false, ColumnSort = ColumnSort.Ascending };
        var name = new UserColumn("Name", "Catalog - User", ColumnType.Name) { CanRemove = false, ColumnSort = ColumnSort.Ascending };
        return selection switch
        {
            SelectionType.Database => [server, path,
                new DatabaseColumn("Notes Count", usageDb, ColumnType.Number, "Count", "SUM(Count)"),
                new DatabaseColumn("Web Count", usageDb, ColumnType.Number, "WebCount", "SUM(WebCount)"),
                new DatabaseColumn("Total Count", usageDb, ColumnType.Number, "TotalCount", "SUM(Count + WebCount)")],
            SelectionType.User => [name,
                new UserColumn("Notes Count", usageUser, ColumnType.Number, "Count", "SUM(Count)"),
                new UserColumn("Web Count", usageUser, ColumnType.Number, "WebCount", "SUM(WebCount)"),
                new UserColumn("Total Count", usageUser, ColumnType.Number, "TotalCount", "SUM(Count + WebCount)")],
            _ => [server, path, name,
                new DetailColumn("Notes Count", detail, ColumnType.Number, "Count", "SUM(Count)"),
                new DetailColumn("Web Count", detail, ColumnType.Number, "WebCount", "SUM(WebCount)"),
                new DetailColumn("Total Count", detail, ColumnType.Number, "TotalCount", "SUM(Count + WebCount)")],
        };
    }

    private static DataExport Export(SelectionType selection) => new() { SelectionType = selection, Columns = DefaultColumns(selection) };

    private static async Task<List<string>> PreviewAsync(Data data, DataExport export)
    {
        var rows = new List<string>();
        await foreach (var row in export.CreateDataProvider(data).GetRenderedRowsAsync(renderAsText: true))
            rows.Add(string.Join("|", row));
        return rows;
    }

    [Fact]
    public async Task ExportWritesTheIncludedDatabasesToCsv()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();
        var export = Export(SelectionType.Database);
        export.CsvConfiguration.Path = Path.Combine(folder.Root, "out.csv");

        await export.ExportDataAsync(data, null, CancellationToken.None);

        Assert.Equal(new[]
        {
            "Server,Pathname,Notes Count,Web Count,Total Count",
            "Alpha/Acme,mail/a.nsf,17,2,19",
            "Beta/Acme,apps/b.nsf,44,0,44",
            "Beta/Acme,empty.nsf,0,0,0",
        }, File.ReadAllLines(export.CsvConfiguration.Path));
    }

    [Fact]
    public async Task UserAndDetailRowsLeaveOutExcludedEntriesAndServers()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();

        Assert.Equal(["Ann Lee/Acme|37|0|37", "Bob Ray/Acme|24|2|26", "Cy Idle/Acme|0|0|0"],
            await PreviewAsync(data, Export(SelectionType.User)));
        Assert.Equal(["Alpha/Acme|mail/a.nsf|Ann Lee/Acme|1|0|1", "Alpha/Acme|mail/a.nsf|Bob Ray/Acme|16|2|18",
                      "Beta/Acme|apps/b.nsf|Ann Lee/Acme|36|0|36", "Beta/Acme|apps/b.nsf|Bob Ray/Acme|8|0|8"],
            await PreviewAsync(data, Export(SelectionType.Detail)));
    }

    [Fact]
    public async Task EachDateRangeKeepsItsEdgesInEverySelection()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();
        var ranges = new (DateRangeType Type, LastDateUnit Unit, int Value, LocalDate? Start, LocalDate? End, long Total)[]
        {
            (DateRangeType.All, default, 1, null, null, 63),
            (DateRangeType.Last, LastDateUnit.Day, 2, null, null, 1 + 2),
            (DateRangeType.Last, LastDateUnit.Month, 1, null, null, 1 + 2 + 8),
            (DateRangeType.Last, LastDateUnit.Year, 1, null, null, 63 - 16),
            (DateRangeType.Custom, default, 1, Today.PlusMonths(-1).PlusDays(1), Today.PlusDays(-1), 8 + 2),
            (DateRangeType.Custom, default, 1, Today.PlusMonths(-1), null, 4 + 8 + 2 + 1),
            (DateRangeType.Custom, default, 1, null, Today.PlusYears(-1), 16),
        };

        foreach (var selection in Enum.GetValues<SelectionType>())
            foreach (var r in ranges)
            {
                var export = Export(selection);
                (export.DateRangeType, export.LastDateUnit, export.LastDateValue, export.CustomDateStart, export.CustomDateEnd)
                    = (r.Type, r.Unit, r.Value, r.Start, r.End);
                long total = 0;
                await foreach (var row in export.CreateDataProvider(data).GetRenderedRowsAsync(renderAsText: true))
                    total += Convert.ToInt64(row[^1]);
                Assert.True(r.Total == total, $"{selection} {r}: {total}");
            }
    }

    [Fact]
    public async Task TabSeparatedWithoutHeaderSortsDescendingAndRendersDates()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();
        var export = Export(SelectionType.Database);
        export.Columns = [export.Columns[1], export.Columns[4],
            new DatabaseColumn("Last Cataloged Date", "Catalog - Database", ColumnType.DateTime, "LastCataloged"),
            new DatabaseColumn("Last Accessed", "Usage - Database", ColumnType.DateTime, "LastAccessed", "MAX(Date)")];
        export.Columns[0].ColumnSort = ColumnSort.None;
        export.Columns[1].ColumnSort = ColumnSort.Descending;
        export.CsvConfiguration.Path = Path.Combine(folder.Root, "out.tsv");
        export.CsvConfiguration.Separator = CsvSeparator.Tab;
        export.CsvConfiguration.IncludeHeader = false;

        await export.ExportDataAsync(data, null, CancellationToken.None);

        Assert.Equal(new[]
        {
            $"apps/b.nsf\t44\t\t{Today.PlusMonths(-1).PlusDays(1):yyyy-MM-dd}",
            $"mail/a.nsf\t19\t2024-03-01T10:30:00.000000000Z\t{Today:yyyy-MM-dd}",
            "empty.nsf\t0\t\t",
        }, File.ReadAllLines(export.CsvConfiguration.Path));
    }

    [Fact]
    public async Task SavedConfigurationIsReadBackFromSdcXml()
    {
        using var folder = new ProgramFolder();
        var export = Export(SelectionType.Detail);
        (export.DateRangeType, export.CustomDateStart) = (DateRangeType.Custom, new LocalDate(2024, 2, 29));
        var sdc = export.CreateSdc();
        sdc.Name = "Monthly";
        var manager = new SdcManager();
        manager.Add(sdc);
        manager.Save();

        var read = Assert.Single(new SdcManager().Configurations);

        Assert.Equal(("Monthly", "Detail", "Custom"), (read.Name, read.Selection.Type, read.Selection.DateRangeType));
        Assert.Equal((new LocalDate(2024, 2, 29), null), (read.Selection.CustomDateStart, read.Selection.CustomDateEnd));
        Assert.Equal(sdc.Columns.Select(x => x.AvailableKey + " " + x.ColumnSort), read.Columns.Select(x => x.AvailableKey + " " + x.ColumnSort));
    }

    [Fact]
    public void SavingUnderAnExistingNameInOtherCaseReplacesIt()
    {
        using var folder = new ProgramFolder();
        var manager = new SdcManager();
        var first = Export(SelectionType.User).CreateSdc();
        first.Name = "Monthly";
        manager.Add(first);
        manager.Save();
        manager = new SdcManager();
        var second = Export(SelectionType.Database).CreateSdc();
        second.Name = "MONTHLY";
        manager.Add(second);
        manager.Save();

        var read = Assert.Single(new SdcManager().Configurations);
        Assert.Equal(("MONTHLY", "Database"), (read.Name, read.Selection.Type));
    }

    [Fact]
    public async Task AboutStatisticsCountTheProgramDatabase()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();

        var stats = data.GetStats();

        Assert.Equal((4, 5, 9), (stats.DbCount, stats.UserCount, stats.DbUserDayCount));
        Assert.Equal(new FileInfo(Path.Combine(Util.FileUtils.GetLocalApplicationDataPath(), "usage.db")).Length, stats.Size);
    }
}
