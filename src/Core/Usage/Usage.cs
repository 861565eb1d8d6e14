/*
 * Reads and writes usage statistics through the EF Core context inside a DbSession, which each
 * method gets by casting the IDbSession it is given. The static counter helpers stage DayCount and
 * AgentDayCount rows with AddAsync, and none of these methods save the context, so added or
 * changed entities stay tracked until the context is saved. The instance summary methods merge
 * grouped DayCount aggregates with zero-filled rows for included entities that have no counted
 * usage, then check the combined size. The detail builders and log-file helpers run their own
 * queries, and OnUsageChanged raises the class event.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using NodaTime;
using System.Linq.Expressions;
using Belroto.Audit.Usage.Core.Catalog;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Core.Usage
{
    public class Usage
    {
        /// <summary>
        /// Stays null when App.LoggerFactory is null, and is then passed as null to each
        /// MethodScopeLogger.
        /// </summary>
        private readonly ILogger<Usage>? logger;

        /// <summary>
        /// Raised only by OnUsageChanged, which nothing in this class calls itself.
        /// </summary>
        public event EventHandler<EventArgs>? UsageChanged;

        public Usage()
        {
            logger = App.LoggerFactory?.CreateLogger<Usage>();
        }

        public static async Task InsertDayCountAsync(IDbSession session, int databaseId, int userId, LocalDate date, long count, long webCount)
        {
            // The cast throws InvalidCastException if the session is any other IDbSession
            // implementation; every method here depends on it.
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            var newDayCount = new DayCount
            {
                DatabaseId = databaseId,
                UserId = userId,
                Date = date,
                Count = count,
                WebCount = webCount
            };
            // There is no lookup first, so two calls with the same database, user and date stage
            // two separate entities.
            await dbContext.DayCounts.AddAsync(newDayCount).ConfigureAwait(false);
        }

        public static async Task InsertAgentDayCountAsync(IDbSession session, int databaseId, int agentId, LocalDate date, long count)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            var newDayCount = new AgentDayCount
            {
                DatabaseId = databaseId,
                AgentId = agentId,
                Date = date,
                Count = count,
            };
            await dbContext.AgentDayCounts.AddAsync(newDayCount).ConfigureAwait(false);
        }

        public static async Task<DayCount> GetDayCountCreateAsync(IDbSession session, int dbId, int userId, LocalDate date)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            // This query runs against the database, so a row staged by an earlier call and not yet
            // saved is not found, and a second call for the same key stages another new row.
            DayCount? dayCount = await dbContext.DayCounts.FirstOrDefaultAsync(x => x.DatabaseId == dbId && x.UserId == userId && x.Date == date).ConfigureAwait(false);

            if (dayCount is not null)
            {
                return dayCount;
            }

            var newDayCount = new DayCount
            {
                DatabaseId = dbId,
                UserId = userId,
                Date = date,
                Count = 0,
                WebCount = 0
            };
            await dbContext.DayCounts.AddAsync(newDayCount).ConfigureAwait(false);
            // The returned entity is tracked as Added, so values the caller sets on Count or
            // WebCount go in with the insert.
            return newDayCount;
        }

        /// <summary>
        /// Agent counterpart of GetDayCountCreateAsync with the same lookup-then-stage rule; agent
        /// rows have no WebCount.
        /// </summary>
        public static async Task<AgentDayCount> GetAgentDayCountCreateAsync(IDbSession session, int dbId, int agentId, LocalDate date)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            AgentDayCount? dayCount = await dbContext.AgentDayCounts.FirstOrDefaultAsync(x => x.DatabaseId == dbId && x.AgentId == agentId && x.Date == date).ConfigureAwait(false);

            if (dayCount is not null)
            {
                return dayCount;
            }

            var newDayCount = new AgentDayCount
            {
                DatabaseId = dbId,
                AgentId = agentId,
                Date = date,
                Count = 0,
            };
            await dbContext.AgentDayCounts.AddAsync(newDayCount).ConfigureAwait(false);
            return newDayCount;
        }

        public async Task<List<DatabaseSummary>> GetDatabaseSummariesAsync(IDbSession session)
        {
            using var scope = new MethodScopeLogger(logger, nameof(GetDatabaseSummariesAsync));

            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            // For example, rows for one database of (user 1, day A, 3, 1), (user 2, day A, 2, 0)
            // and (user 1, day B, 4, 0) give Count 9, WebCount 1, UniqueDays 2, UniqueUsers 2 and
            // LastUsed day B.
            List<DatabaseSummary> summaries = await dbContext.DayCounts
                .Where(d => !d.User.IsServer
                    && d.User.Include
                    && d.Database.Include)
                .GroupBy(d => d.DatabaseId)
                .Select(g => new DatabaseSummary
                {
                    Id = g.Key,
                    Server = g.First().Database.Server,
                    Pathname = g.First().Database.Pathname,
                    Title = g.First().Database.Title,
                    Count = g.Sum(d => d.Count),
                    WebCount = g.Sum(d => d.WebCount),
                    UniqueDays = g.Select(d => d.Date).Distinct().Count(),
                    UniqueUsers = g.Select(d => d.UserId).Distinct().Count(),
                    LastUsed = g.Max(d => d.Date)
                })
                .ToListAsync().ConfigureAwait(false);

            // Summarize remaining DB catalog databases
            var dayCountDbs = dbContext.DayCounts
                .Where(dc => !dc.User.IsServer
                    && dc.User.Include
                    && dc.Database.Include)
                .Select(dc => dc.DatabaseId)
                .Distinct();
            // The dayCountDbs query is composed into this one rather than run on its own, and
            // AddRange runs the result synchronously. An included database whose only counts come
            // from server users or excluded users also lands here with zeros and a null LastUsed.
            summaries.AddRange(dbContext.Databases
                .Where(db => !dayCountDbs.Contains(db.Id) && db.Include)
                .Select(db => new DatabaseSummary
                {
                    Id = db.Id,
                    Server = db.Server,
                    Pathname = db.Pathname,
                    Title = db.Title,
                    Count = 0,
                    WebCount = 0,
                    UniqueDays = 0,
                    UniqueUsers = 0,
                    LastUsed = null
                }));

            // The grouped rows come only from included databases and the zero rows exclude those
            // ids, so together they should match the included count. A mismatch throws rather than
            // returning the list.
            if (summaries.Count != dbContext.Databases.Where(d => d.Include).Count())
            {
                throw new InvalidOperationException("Database count mismatch");
            }

            return summaries;
        }

        public async Task<List<UserSummary>> GetUserSummariesAsync(IDbSession session)
        {
            using var scope = new MethodScopeLogger(logger, nameof(GetUserSummariesAsync));

            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            // TotalCount adds both counters, so a user with rows (3, 1) and (4, 0) gets 8.
            // DistinctServers counts distinct Server strings, so two databases on one server count
            // once.
            List<UserSummary> summaries = await dbContext.DayCounts
                .Where(d => !d.User.IsServer
                    && d.User.Include
                    && d.Database.Include)
                .GroupBy(d => d.UserId)
                .Select(g => new UserSummary
                {
                    Id = g.Key,
                    Name = g.First().User.Name,
                    TotalCount = g.Sum(d => d.WebCount + d.Count),
                    DistinctServers = g.Select(d => d.Database.Server).Distinct().Count(),
                    LastUsed = g.Max(d => d.Date)
                })
                .ToListAsync().ConfigureAwait(false);

            // Summarize remaining users
            var dayCountUsers = dbContext.DayCounts
                .Where(dc => !dc.User.IsServer
                    && dc.User.Include
                    && dc.Database.Include)
                .Select(dc => dc.UserId)
                .Distinct();
            // An included user flagged IsServer appears here with zero counts, because the filter
            // above drops that user's day counts.
            summaries.AddRange(dbContext.Users
                .Where(user => !dayCountUsers.Contains(user.Id) && user.Include)
                .Select(user => new UserSummary
                {
                    Id = user.Id,
                    Name = user.Name,
                    TotalCount = 0,
                    DistinctServers = 0,
                    LastUsed = null
                }));

            // Same size check as for databases, with included users as the expected total.
            if (summaries.Count != dbContext.Users.Where(u => u.Include).Count())
            {
                throw new InvalidOperationException("User count mismatch");
            }

            return summaries;
        }

        /// <summary>
        /// Only summary.Id is used for filtering; the summary is attached unchanged.
        /// </summary>
        public static Database GetDatabase(IDbSession session, DatabaseSummary summary)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            var database = new Database { DatabaseSummary = summary };

            int databaseId = summary.Id;

            // Grouping on a constant folds all matching rows into one group, so the three
            // aggregates come back in one query. With no matching rows FirstOrDefault yields null
            // and the server fields keep their defaults. Server rows are not filtered by Include
            // here.
            var totals = dbContext.DayCounts
                .Where(d => d.User.IsServer && d.DatabaseId == databaseId)
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    Count = g.Sum(d => d.Count),
                    WebCount = g.Sum(d => d.WebCount),
                    UniqueDays = g.Select(d => d.Date).Distinct().Count()
                })
                .FirstOrDefault();
            if (totals is not null)
            {
                database.ServerUniqueDays = totals.UniqueDays;
                // Unlike the per-user lists below, ServerCount merges both counters into one
                // number.
                database.ServerCount = totals.Count + totals.WebCount;
            }

            // The database is chosen by id, so Database.Include is not checked here, unlike in the
            // summaries.
            database.Users = dbContext.DayCounts
                .Where(d => !d.User.IsServer && d.User.Include && d.DatabaseId == databaseId)
                .GroupBy(d => d.UserId)
                .Select(g => new DatabaseUserCount
                {
                    Name = g.First().User.Name,
                    Count = g.Sum(d => d.Count),
                    WebCount = g.Sum(d => d.WebCount),
                    LastUsed = g.Max(d => d.Date)
                })
                .ToList();

            // Rows from the 5th and the 20th of one month land in one bucket dated the 1st of that
            // month. No ordering is applied to the list.
            database.Days = dbContext.DayCounts
                .Where(d => !d.User.IsServer && d.User.Include && d.DatabaseId == databaseId)
                .GroupBy(d => new { d.Date.Year, d.Date.Month })
                .Select(g => new DatabaseDayCount
                {
                    Date = new LocalDate(g.Key.Year, g.Key.Month, 1),
                    Count = g.Sum(d => d.Count),
                    WebCount = g.Sum(d => d.WebCount),
                })
                .ToList();

            // Same single-group pattern as the server totals; agent rows have no user, so no
            // IsServer or Include filter applies.
            var agentTotals = dbContext.AgentDayCounts
                .Where(d => d.DatabaseId == databaseId)
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    Count = g.Sum(d => d.Count),
                    UniqueDays = g.Select(d => d.Date).Distinct().Count()
                })
                .FirstOrDefault();
            if (agentTotals is not null)
            {
                database.AgentUniqueDays = agentTotals.UniqueDays;
                database.AgentCount = agentTotals.Count;
            }

            database.Agents = dbContext.AgentDayCounts
                .Where(d => d.DatabaseId == databaseId)
                .GroupBy(d => d.AgentId)
                .Select(g => new DatabaseAgentCount
                {
                    Name = g.First().Agent.Name,
                    Count = g.Sum(d => d.Count),
                })
                .ToList();

            return database;
        }

        /// <summary>
        /// Rows are filtered only by Database.Include, not by the user's own Include or IsServer
        /// flags.
        /// </summary>
        public static User GetUser(IDbSession session, UserSummary summary)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            var user = new User { UserSummary = summary };

            int userId = summary.Id;

            user.Databases = dbContext.DayCounts
                .Where(d => d.UserId == userId && d.Database.Include)
                .GroupBy(d => d.DatabaseId)
                .Select(g => new UserDatabaseCount
                {
                    Server = g.First().Database.Server,
                    Pathname = g.First().Database.Pathname,
                    Count = g.Sum(d => d.Count),
                    WebCount = g.Sum(d => d.WebCount),
                    LastUsed = g.Max(d => d.Date)
                })
                .ToList();

            // Groups by the Server string, so two databases on one server with counts 3 and 4 form
            // one entry with Count 7.
            user.Servers = dbContext.DayCounts
                .Where(d => d.UserId == userId && d.Database.Include)
                .GroupBy(d => d.Database.Server)
                .Select(g => new UserServerCount
                {
                    Server = g.Key,
                    Count = g.Sum(d => d.Count),
                    WebCount = g.Sum(d => d.WebCount),
                    LastUsed = g.Max(d => d.Date)
                })
                .ToList();

            return user;
        }

        public static string GetLastRegisteredRecord(IDbSession session, string server)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            // LastRecordTime is a string, so "latest" follows the database's string ordering.
            // Returns an empty string when the server has no log files.
            return dbContext.LogFiles
                .Where(x => x.Server == server)
                .OrderByDescending(x => x.LastRecordTime)
                .FirstOrDefault()?.LastRecordTime ?? "";
        }

        public static LogFile? GetLogFile(IDbSession session, string server, string fileName)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            // Returns null when no file with this server and name exists.
            return dbContext.LogFiles.FirstOrDefault(x => x.Server == server && x.FileName == fileName);
        }

        public static async Task<List<LogFile>> GetLogFilesToImportAsync(IDbSession session, string server)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            // Files not yet imported, ordered by their last record time so earlier ones come
            // first.
            return await dbContext.LogFiles
                .Where(x => x.Server == server && !x.IsImported)
                .OrderBy(x => x.LastRecordTime)
                .ToListAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The loop returns for the first imported file that either covers recordTime or starts
        /// after it. With imported ranges "10"–"20" and "30"–"40", a recordTime of "15" gives
        /// (false, "20"), "25" gives (true, "30") and "45" gives the fixed string. The comparisons
        /// are ordinal, so they are meaningful only if record times share one fixed-width format.
        /// </summary>
        public static async Task<Tuple<bool, string>> GetImportActionAsync(IDbSession session, string server, string recordTime)
        {
            UsageDbContext dbContext = ((DbSession)session).UsageDbContext;
            IAsyncEnumerable<LogFile> stream = dbContext.LogFiles
                .Where(x => x.Server == server && x.IsImported)
                .OrderBy(x => x.FirstRecordTime)
                .ThenByDescending(x => x.LastRecordTime)
                .AsAsyncEnumerable();

            // we should read a list of imported files sorted by
            // oldest-first, longest-first (in case we have an empty/short file
            // for some reason)
            await foreach (LogFile logFile in stream)
            {
                // if we have a copy of this file & this is a later read, we need to reimport it & everything else
                if (string.Compare(logFile.FirstRecordTime, recordTime, StringComparison.Ordinal) <= 0
                    && string.Compare(recordTime, logFile.LastRecordTime, StringComparison.Ordinal) <= 0)
                {
                    // False means recordTime is already covered; the file's last record time is
                    // returned.
                    return new Tuple<bool, string>(false, logFile.LastRecordTime);
                }

                // if we are earlier than some others, then they need reimported
                if (string.Compare(recordTime, logFile.FirstRecordTime, StringComparison.Ordinal) < 0)
                {
                    // True with the start of the first imported file that begins after recordTime.
                    return new Tuple<bool, string>(true, logFile.FirstRecordTime);
                }
            }

            // Reached when no imported file covers or follows recordTime, including when the
            // server has no imported files.
            return new Tuple<bool, string>(true, "FFFFFFFFFFFFFFFF");
        }

        public void OnUsageChanged()
        {
            // Does nothing when no handler is subscribed; the sender is this instance.
            UsageChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
