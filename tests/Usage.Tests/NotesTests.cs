using System.Collections.Specialized;
using System.IO.Compression;
using System.Security;
using Belroto.Audit.Usage.Adviser;
using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Core.Filter;
using Belroto.Audit.Usage.LogConvert;
using Belroto.Audit.Usage.Services;
using Belroto.Audit.Usage.Util;
using Microsoft.EntityFrameworkCore;
using NodaTime;
using Xunit;
using static Belroto.Audit.Usage.Tests.NotesFolder;
using Settings = Belroto.Audit.Usage.Properties.Settings;

namespace Belroto.Audit.Usage.Tests;

/// <summary>
/// A Notes folder with a notes.ini whose Directory= names a data folder of the files CatScan reads
/// (names.nsf.dxl listing the servers, a folder per server), with the settings pointed at it for one test.
/// </summary>
sealed class NotesFolder : IDisposable
{
    readonly (string Exe, string Ini, StringCollection? Servers) saved =
        (Settings.Default.NotesExeDir, Settings.Default.NotesIniPath, Settings.Default.Servers);
    readonly string root = Directory.CreateTempSubdirectory("usage-notes").FullName;

    public NotesFolder(params string[] servers)
    {
        Data = Path.Combine(root, "data");
        Write("../notes.ini", $"[Notes]\nDirectory={Data}\n");
        Configuration.NotesExeDir = root;
        Configuration.NotesIniPath = Path.Combine(root, "notes.ini");
        Configuration.Servers = [.. servers];
        Write("names.nsf.dxl", Nsf(servers.Select(s => Doc("Server", T("ServerName", s)))));
    }

    public string Data { get; }

    public void Write(string relative, string text, bool append = false)
    {
        var file = Path.GetFullPath(Path.Combine(Data, relative));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        if (append) File.AppendAllText(file, text); else File.WriteAllText(file, text);
    }

    public void Dispose()
    {
        (Settings.Default.NotesExeDir, Settings.Default.NotesIniPath, Settings.Default.Servers) = (saved.Exe, saved.Ini, saved.Servers!);
        Directory.Delete(root, true);
    }

    // DXL: a database of documents, each on a line of its own (Notes needs the whitespace between them)
    public static string Nsf(IEnumerable<string> docs) => $"<database xmlns='http://www.lotus.com/dxl'>\n{string.Join("\n", docs)}\n</database>";
    public static string Doc(string form, params string[] parts) => $"<document form='{form}'>{string.Concat(parts)}</document>";
    public static string Unid(string unid) => $"<noteinfo unid='{unid}'/>";
    public static string T(string name, params string[] texts) => texts.Length == 1
        ? $"<item name='{name}'><text>{SecurityElement.Escape(texts[0])}</text></item>"
        : $"<item name='{name}'><textlist>{string.Concat(texts.Select(t => $"<text>{SecurityElement.Escape(t)}</text>"))}</textlist></item>";
    public static string N(string name, double n) => $"<item name='{name}'><number>{n.ToString(System.Globalization.CultureInfo.InvariantCulture)}</number></item>";
    public static string D(string name, Instant at) => $"<item name='{name}'><datetime>{at.InUtc().ToString("yyyyMMdd'T'HHmmss','ff", null)}+00</datetime></item>";

    // a log entry as logscan.txt has it: Date,Type,Pathname,Name,Count,WebCount,RecordTime
    public static string Log(int day, string type, string path, string name, int count, int web, int tick) =>
        $"2024-01-{day:00},{type},{path},{name},{count},{web},{0x00250000 + day:X8}{tick:X8}\n";
}

public class NotesTests
{
    const string Alpha = "CN=Alpha/O=Acme", Beta = "CN=Beta Hub/O=Acme", Jane = "CN=Jane Doe/O=Acme", Bob = "CN=Bob/O=Acme";
    static readonly Instant Jan1 = Instant.FromUtc(2024, 1, 1, 8, 30), Feb1 = Instant.FromUtc(2024, 2, 1, 0, 0);

    static string Catalog(string server, params string[] dbs) =>
        Nsf(dbs.Select(db => Doc("Database", T("Server", server), T("Pathname", db), T("Title", "T " + db))));

    static List<string> ZipLines(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        using var reader = new StreamReader(archive.GetEntry("logscan.txt")!.Open());
        return [.. reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)];
    }

    static async Task<(string Db, string Who, int Day, long Count, long Web)[]> CountsAsync(Data data)
    {
        await using var s = data.BeginSession();
        var ctx = ((DbSession)s).UsageDbContext;
        var people = await ctx.DayCounts.Select(d => new { d.Database.Pathname, d.User.Name, d.Date, d.Count, d.WebCount }).ToListAsync();
        var agents = await ctx.AgentDayCounts.Select(d => new { d.Database.Pathname, d.Agent.Name, d.Date, d.Count }).ToListAsync();
        return [.. people.Select(d => (d.Pathname, d.Name, d.Date.Day, d.Count, d.WebCount))
            .Concat(agents.Select(d => (d.Pathname, "agent " + d.Name, d.Date.Day, d.Count, 0L))).Order()];
    }

    [Fact]
    public async Task ScanLoadsCatalogsUsersAndUsageAndARescanAddsOnlyWhatIsNew()
    {
        using var folder = new ProgramFolder();
        using var notes = new NotesFolder(Alpha, Beta);
        notes.Write("Alpha/catalog.nsf.dxl", Nsf([
            Doc("Database", T("Server", Alpha), T("Pathname", @"mail\jane.nsf"), T("Title", "Jane's Mail"),
                N("DbSize", 2048), T("ManagerList", Jane, "LocalDomainAdmins"), N("RepSendDel", 1),
                T("ReplicaIdText", "85258A0000123456"), D("DbCreationDate", Jan1)),
            Doc("Database", T("Server", Alpha), T("Pathname", "apps/old.nsf"))]));
        notes.Write("Beta Hub/catalog.nsf.dxl", Catalog(Beta, "apps/b.nsf"));
        notes.Write("Alpha/names.nsf.dxl", Nsf([Doc("Person", T("FullName", Jane)), Doc("Server", T("ServerName", Alpha))]));
        notes.Write("Beta Hub/names.nsf.dxl", Nsf([Doc("Person", T("FullName", Bob)), Doc("Server", T("ServerName", Beta))]));
        notes.Write("Alpha/log.nsf.csv",
            Log(5, "U", @"mail\jane.nsf", "Jane Doe/Acme", 3, 1, 100) + Log(5, "U", "mail/jane.nsf", Jane, 2, 0, 200)
            + Log(6, "U", "mail/jane.nsf", "Jane Doe/Acme", 1, 4, 100) + Log(5, "U", "mail/jane.nsf", "Alpha/Acme", 7, 0, 300)
            + Log(5, "A", "mail/jane.nsf", "Nightly", 2, 0, 400) + Log(5, "A", "mail/jane.nsf", "Nightly", 1, 0, 500));
        notes.Write("Beta Hub/log.nsf.csv", Log(5, "U", "apps/b.nsf", "Bob/Acme", 4, 0, 100));
        var data = ProgramFolder.OpenData();
        _ = new FilterManager(data);

        await new Notes().ScanServersAsync(data, null!);

        await using (var s = data.BeginSession())
        {
            var mail = (await data.Catalog.GetDatabaseAsync(s, Alpha, "mail/jane.nsf"))!;
            Assert.Equal(("Jane's Mail", 2048L, Jane + "\tLocalDomainAdmins", true, "85258A0000123456", Jan1, true),
                (mail.Title, mail.DbSize, mail.ManagerList, mail.RepSendDel, mail.ReplicaId, mail.DbCreationDate, mail.InCatalog));
            Assert.NotNull(mail.LastCataloged);
            Assert.True((await data.Catalog.GetDatabaseAsync(s, Beta, "apps/b.nsf"))!.InCatalog);
            Assert.Equal(new[] { (Alpha, true), (Beta, true), (Bob, false), (Jane, false) }.Order(),
                (await ((DbSession)s).UsageDbContext.Users.ToListAsync()).Select(u => (u.Name, u.IsServer)).Order());
        }
        (string, string, int, long, long)[] first =
        [
            ("apps/b.nsf", Bob, 5, 4, 0), ("mail/jane.nsf", Alpha, 5, 7, 0), ("mail/jane.nsf", Jane, 5, 5, 1),
            ("mail/jane.nsf", Jane, 6, 1, 4), ("mail/jane.nsf", "agent Nightly", 5, 3, 0),
        ];
        Assert.Equal(first.Order(), await CountsAsync(data));
        var alphaZips = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "logscan", FileUtils.EncodeServer(Alpha));
        Assert.Equal(6, ZipLines(Assert.Single(Directory.GetFiles(alphaZips, "*.zip"))).Count);

        // apps/old.nsf leaves the catalog; new entries follow (a second later, so the next zip has a name of its own)
        notes.Write("Alpha/catalog.nsf.dxl", Catalog(Alpha, @"mail\jane.nsf"));
        var added = Log(6, "U", "mail/jane.nsf", Jane, 2, 0, 900) + Log(7, "A", "apps/old.nsf", "Nightly", 5, 0, 100);
        notes.Write("Alpha/log.nsf.csv", added, append: true);
        await Task.Delay(1000);
        await new Notes().ScanServersAsync(data, null!);

        await using (var s = data.BeginSession())
        {
            var old = (await data.Catalog.GetDatabaseAsync(s, Alpha, "apps/old.nsf"))!;
            Assert.False(old.InCatalog);
            Assert.NotNull(old.DeletedAsOf);
            Assert.True((await data.Catalog.GetDatabaseAsync(s, Alpha, "mail/jane.nsf"))!.InCatalog);
        }
        var newest = Directory.GetFiles(alphaZips, "*.zip").Order().Last();
        Assert.Equal(added.Split('\n', StringSplitOptions.RemoveEmptyEntries), ZipLines(newest));
        Assert.Equal(first.Except([("mail/jane.nsf", Jane, 6, 1, 4)]).Concat([("mail/jane.nsf", Jane, 6, 3, 4), ("apps/old.nsf", "agent Nightly", 7, 5, 0)]).Order(),
            await CountsAsync(data));
    }

    [Fact]
    public async Task CatScanErrorsReachTheCallerAsTheirMessage()
    {
        using var folder = new ProgramFolder();
        using var notes = new NotesFolder(Alpha);
        Configuration.Servers = ["CN=Gamma/O=Acme"];
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new Notes().ScanServersAsync(ProgramFolder.OpenData(), null!));
        Assert.Equal("Server CN=Gamma/O=Acme is not known in the local directory (names.nsf)", e.Message);

        // a notes.ini that can't be opened (Notes error 0x1A5) is told as such
        Configuration.NotesIniPath += ".missing";
        e = Assert.Throws<InvalidOperationException>(() => new Notes().ListServers());
        Assert.Equal($"Notes initialization failed: Unable to open ini file '{Configuration.NotesIniPath}'. Please verify ini file location.", e.Message);
    }

    [Fact]
    public void ListServersGivesTheDirectorysServers()
    {
        using var notes = new NotesFolder(Alpha, Beta);
        Assert.Equal([Alpha, Beta], new Notes().ListServers());
    }

    [Fact(Timeout = 120_000)] // a -start that doesn't move on would convert forever
    public async Task LogConversionSplitsTheLogIntoNumberedZipsHoldingEveryEntryOnce()
    {
        using var notes = new NotesFolder(Alpha);
        var rows = Enumerable.Range(0, 20005).Select(i => Log(1 + i % 28, "U", "mail/jane.nsf", Jane, 1, 0, i)).ToList();
        notes.Write("Alpha/log.nsf.csv", string.Concat(rows));
        var destination = Path.Combine(notes.Data, "converted");

        await new LogConverter(new LogConvert.LogConvert { DbServer = Alpha, DbPath = "log.nsf", DestinationDirectory = destination }).ConvertAsync();

        var zips = Directory.GetFiles(destination).Order().ToList();
        Assert.Equal(["-001.zip", "-002.zip"], zips.Select(z => z[^8..]));
        Assert.Equal(20000, ZipLines(zips[0]).Count);
        Assert.Equal(rows.Select(r => r.TrimEnd('\n')).Order(), zips.SelectMany(ZipLines).Order());
    }

    [Fact]
    public async Task LogConversionRefusesAMissingDestination()
    {
        using var notes = new NotesFolder(Alpha);
        notes.Write("Alpha/log.nsf.csv", Log(5, "U", "mail/jane.nsf", Jane, 1, 0, 1));
        var before = Directory.GetFiles(".", "*.zip").Length;
        foreach (var destination in new[] { null, "" })
        {
            await Assert.ThrowsAnyAsync<ArgumentException>(() =>
                new LogConverter(new LogConvert.LogConvert { DbServer = Alpha, DbPath = "log.nsf", DestinationDirectory = destination! }).ConvertAsync());
        }
        Assert.Equal(before, Directory.GetFiles(".", "*.zip").Length);
    }

    [Fact]
    public async Task AdviserImportAddsItsDatabasesAndUsersAnonymized()
    {
        using var folder = new ProgramFolder();
        using var notes = new NotesFolder(Alpha);
        string Db(string unid, string path, params string[] parts) =>
            Doc("cDb", [Unid(unid), T("Server", Alpha), T("Pathname", path), .. parts]);
        const string map = """{"dbs":{"A1":{"path":"anon/db.nsf","title":"Anon A"},"B2":{"path":"anon/db.nsf","title":"Anon B"}},"users":{"U1":{"name":"CN=Anon1/O=Acme"}}}""";
        // InCatalog: the item where there is one, else cataloged and not deleted as of then
        notes.Write("adviser.nsf.dxl", Nsf([
            Db("A1", "secret/a.nsf", T("Title", "Secret A"), D("LastCataloged", Jan1), N("InCatalog", 0)),
            Db("B2", "secret/b.nsf", D("LastCataloged", Jan1)),
            Db("C3", "c.nsf", T("Title", "C"), D("LastCataloged", Feb1), D("DeletedAsOf", Feb1)),
            Db("D4", "d.nsf"),
            Doc("cUser", Unid("U1"), T("Name", "CN=Real Person/O=Acme"), N("Type", 0), D("LastCataloged", Jan1)),
            Doc("cUser", Unid("U2"), T("Name", "Alpha/Acme"), N("Type", 8)),
            Doc("anonMap", $"<item name='json'><richtext><par>{SecurityElement.Escape(map)}</par></richtext></item>"),
        ]));
        var data = ProgramFolder.OpenData();

        await new AdviserImporter(new AdviserImport { DbPath = "adviser.nsf" }).ImportAsync(data);

        await using var s = data.BeginSession();
        var dbs = await ((DbSession)s).UsageDbContext.Databases.ToListAsync();
        Assert.Equal([
            ("anon/db.nsf", "Anon A", false, Jan1, null),
            ("anon/db1.nsf", "Anon B", true, Jan1, null),
            ("c.nsf", "C", false, Feb1, Feb1),
            ("d.nsf", null, false, null, null),
        ], dbs.Where(d => d.Server == Alpha).Select(d => (d.Pathname, d.Title, d.InCatalog, d.LastCataloged, d.DeletedAsOf)).Order());
        Assert.Equal(4, dbs.Count);
        var users = await ((DbSession)s).UsageDbContext.Users.ToListAsync();
        Assert.Equal([(Alpha, true, null), ("CN=Anon1/O=Acme", false, Jan1)], users.Select(u => (u.Name, u.IsServer, u.LastCataloged)).Order());
    }
}
