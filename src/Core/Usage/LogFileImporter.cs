/*
 * Reads the logscan.txt entry of a zip file stored per encoded server under the local application
 * data logscan folder. It sums the entries in memory per database path, name and date, then adds
 * those sums to existing or newly created day-count rows in one session, marks the log file
 * imported and commits. Usage.GetImportActionAsync decides for each stretch of record times
 * whether to import or skip, so entries an imported file already covers are not counted twice.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using NodaTime;
using NodaTime.Text;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Core.Usage;

/// <summary>
/// Imports one registered logscan file into the usage tables.
/// </summary>
public class LogFileImporter(Data data, LogFile logFile)
{
    /// <summary>
    /// Sums the file's entries per database, day and person, server or agent, skipping what an imported file already covers.
    /// </summary>
    public async Task ImportLogFileAsync()
    {
        var path = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "logscan", FileUtils.EncodeServer(logFile.Server), logFile.FileName);

        // Keys use the normalized database path and, for users, the canonicalized name, so entries
        // that differ only in how these are written add into one sum.
        var userCounts = new Dictionary<(string Path, string Name, LocalDate Date), (long Count, long WebCount)>();
        var agentCounts = new Dictionary<(string Path, string Name, LocalDate Date), long>();

        // The session is opened before reading because GetImportActionAsync queries through it;
        // the same session then holds every created row and the final commit.
        await using var session = data.BeginSession();
        using (var zip = ZipFile.OpenRead(path))
        {
            var entry = zip.GetEntry("logscan.txt") ?? throw new FileNotFoundException("Log file entry not found in zip archive.", path);
            using var csv = new CsvHelper.CsvReader(new StreamReader(entry.Open(), Encoding.UTF8), CultureInfo.InvariantCulture);

            var import = false;
            string? until = null;
            while (await csv.ReadAsync().ConfigureAwait(false))
            {
                // Field layout as read here: 0 date, 1 type, 2 path, 3 name, 4 count, 5 web count,
                // 6 record time.
                var recordTime = csv.GetField<string>(6)!;
                // the last answer holds for records before (import) or up to (skip) its record time
                var compare = until == null ? 1 : string.CompareOrdinal(recordTime, until);
                // until is null at first, so the first record always asks. With answer (import,
                // T), records before T are imported and the record at T asks again; with (skip,
                // T), records up to and including T are skipped and the first one after T asks
                // again.
                if (compare > 0 || (import && compare == 0))
                {
                    (import, until) = await Usage.GetImportActionAsync(session, logFile.Server, recordTime).ConfigureAwait(false);
                }
                if (!import)
                {
                    continue;
                }

                (string Path, string Name, LocalDate Date) key = (NotesUtils.NormalizeDbPath(csv.GetField<string>(2)!), csv.GetField<string>(3)!,
                    LocalDatePattern.Iso.Parse(csv.GetField<string>(0)!).Value);
                var count = csv.GetField<long>(4);
                // Type "A" rows go to agents and every other type goes to users; only user sums
                // carry a web count.
                if (csv.GetField<string>(1) == "A")
                {
                    agentCounts[key] = agentCounts.GetValueOrDefault(key) + count;
                }
                else
                {
                    key.Name = NotesUtils.DnCanonicalize(key.Name);
                    var sum = userCounts.GetValueOrDefault(key);
                    userCounts[key] = (sum.Count + count, sum.WebCount + csv.GetField<long>(5));
                }
            }
        }

        // Each sum is added to the stored day count rather than replacing it, so one day spread
        // over several log files accumulates.
        foreach (var ((dbPath, name, date), (count, webCount)) in userCounts)
        {
            var db = await data.Catalog.GetDatabaseCreateAsync(session, logFile.Server, dbPath).ConfigureAwait(false);
            var user = await data.Catalog.GetUserCreateAsync(session, name).ConfigureAwait(false);
            var dayCount = await Usage.GetDayCountCreateAsync(session, db.Id, user.Id, date).ConfigureAwait(false);
            dayCount.Count += count;
            dayCount.WebCount += webCount;
        }

        foreach (var ((dbPath, name, date), count) in agentCounts)
        {
            var db = await data.Catalog.GetDatabaseCreateAsync(session, logFile.Server, dbPath).ConfigureAwait(false);
            var agent = await Catalog.Catalog.GetAgentCreateAsync(session, name).ConfigureAwait(false);
            var dayCount = await Usage.GetAgentDayCountCreateAsync(session, db.Id, agent.Id, date).ConfigureAwait(false);
            dayCount.Count += count;
        }

        // The log file is attached so that the IsImported change is committed together with the
        // counts.
        session.Attach(logFile);
        logFile.IsImported = true;
        await session.CommitAsync().ConfigureAwait(false);

        // This is raised only after the commit has succeeded.
        data.Usage.OnUsageChanged();
    }
}
