using System.IO.Compression;
using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Core.Usage;
using Belroto.Audit.Usage.Services;
using Belroto.Audit.Usage.Util;
using Microsoft.EntityFrameworkCore;
using Xunit;
using Counts = Belroto.Audit.Usage.Core.Usage.Usage;

namespace Belroto.Audit.Usage.Tests;

public class LogFileImporterTests
{
    const string Server = "CN=Alpha/O=Acme";

    // Two logscan zips read on different days; the newer one repeats the older one's last record.
    static readonly string[] Older =
    [
        @"2024-01-05,U,mail\jane.nsf,Jane/Acme,2,1,0041C3A200000010",
        "2024-01-05,A,mail/jane.nsf,Nightly,1,0,0041C3A200000020",
        "2024-01-05,U,mail/jane.nsf,CN=Jane/O=Acme,3,0,0041C3A200000030",
    ];
    static readonly string[] Newer =
    [
        "2024-01-05,U,mail/jane.nsf,CN=Jane/O=Acme,3,0,0041C3A200000030",
        "2024-01-06,U,mail/jane.nsf,CN=Jane/O=Acme,4,0,0041C3A300000010",
        "2024-01-06,A,mail/jane.nsf,Nightly,1,0,0041C3A300000020",
    ];

    // Saves the zip where the scan keeps it and registers it as Notes does.
    static async Task RegisterAsync(Data data, string name, string[] lines)
    {
        var dir = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "logscan", FileUtils.EncodeServer(Server));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, name);
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("logscan.txt").Open()))
        {
            writer.Write(string.Join("\r\n", lines) + "\r\n");
        }

        using var read = ZipFile.OpenRead(file);
        var (first, last) = await Notes.DietParseAsync(new StreamReader(read.GetEntry("logscan.txt")!.Open()));
        await using var session = data.BeginSession();
        session.Add(new LogFile { Server = Server, FileName = name, FirstRecordTime = first, LastRecordTime = last });
    }

    static async Task ImportAsync(Data data)
    {
        List<LogFile> files;
        await using (var session = data.BeginSession())
        {
            files = await Counts.GetLogFilesToImportAsync(session, Server);
        }
        foreach (var file in files)
        {
            await new LogFileImporter(data, file).ImportLogFileAsync();
        }
    }

    [Theory]
    [InlineData(false)] // both registered, imported oldest first
    [InlineData(true)]  // the newer one imported before the older one turns up
    public async Task OverlappingFilesCountEachRecordOnce(bool newerFirst)
    {
        using var folder = new ProgramFolder();
        var data = ProgramFolder.OpenData();
        if (newerFirst)
        {
            await RegisterAsync(data, "20240107000000.zip", Newer);
            await ImportAsync(data);
            await RegisterAsync(data, "20240106000000.zip", Older);
        }
        else
        {
            await RegisterAsync(data, "20240106000000.zip", Older);
            await RegisterAsync(data, "20240107000000.zip", Newer);
        }
        await ImportAsync(data);

        await using var session = data.BeginSession();
        var db = ((DbSession)session).UsageDbContext;
        Assert.Equal(["2024-01-05 CN=Jane/O=Acme mail/jane.nsf 5 1", "2024-01-06 CN=Jane/O=Acme mail/jane.nsf 4 0"],
            db.DayCounts.Select(d => $"{d.Date:yyyy-MM-dd} {d.User.Name} {d.Database.Pathname} {d.Count} {d.WebCount}").AsEnumerable().Order());
        Assert.Equal(["2024-01-05 Nightly 1", "2024-01-06 Nightly 1"],
            db.AgentDayCounts.Select(d => $"{d.Date:yyyy-MM-dd} {d.Agent.Name} {d.Count}").AsEnumerable().Order());
        Assert.All(db.LogFiles, f => Assert.True(f.IsImported));
    }
}
