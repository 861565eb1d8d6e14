/*
 * Exercises usage summaries and the per-database and per-user details against a freshly seeded
 * SQLite database in a temporary program folder. Each test creates a ProgramFolder first, seeds
 * the same fixture through SeedAsync, and reads the summaries. It then passes one chosen summary
 * to Counts.GetDatabase or Counts.GetUser for the breakdown. Tests run one at a time because the
 * folder is set through a process-wide environment variable.
 */
using Belroto.Audit.Usage.Core;
using NodaTime;
using Xunit;
using Counts = Belroto.Audit.Usage.Core.Usage.Usage;

namespace Belroto.Audit.Usage.Tests;

public class UsageTests
{
    /// <summary>
    /// Alpha names a server and is also the user name of that server's own account; Jane and Bob
    /// are ordinary users.
    /// </summary>
    const string Alpha = "CN=Alpha/O=Acme", Jane = "CN=Jane/O=Acme", Bob = "CN=Bob/O=Acme";

    // Jane uses mail on Alpha in two months and a database on Beta; Bob (excluded), the server
    // itself and an agent use the same mail file; Jane's use of an excluded database is left out.
    static async Task<Data> SeedAsync()
    {
        var data = ProgramFolder.OpenData();
        await using var s = data.BeginSession();
        var mail = await data.Catalog.GetDatabaseCreateAsync(s, Alpha, "mail/jane.nsf");
        var beta = await data.Catalog.GetDatabaseCreateAsync(s, "CN=Beta/O=Acme", "apps/b.nsf");
        var hidden = await data.Catalog.GetDatabaseCreateAsync(s, Alpha, "apps/hidden.nsf");
        // A database with no counts at all, which the summaries still list with a zero count and
        // no last-used date.
        await data.Catalog.GetDatabaseCreateAsync(s, Alpha, "apps/idle.nsf");
        hidden.Include = false;
        var jane = await data.Catalog.GetUserCreateAsync(s, Jane);
        var bob = await data.Catalog.GetUserCreateAsync(s, Bob);
        var server = await data.Catalog.GetUserCreateAsync(s, Alpha);
        bob.Include = false;
        server.IsServer = true;
        var agent = await Core.Catalog.Catalog.GetAgentCreateAsync(s, "Nightly");

        // The two numbers after the date are the count and the web count; Jane's mail rows total
        // 3+2+4 = 9 uses and 1+0+2 = 3 web uses over three distinct days.
        await Counts.InsertDayCountAsync(s, mail.Id, jane.Id, new LocalDate(2024, 1, 5), 3, 1);
        await Counts.InsertDayCountAsync(s, mail.Id, jane.Id, new LocalDate(2024, 1, 20), 2, 0);
        await Counts.InsertDayCountAsync(s, mail.Id, jane.Id, new LocalDate(2024, 2, 3), 4, 2);
        await Counts.InsertDayCountAsync(s, beta.Id, jane.Id, new LocalDate(2024, 2, 10), 1, 0);
        await Counts.InsertDayCountAsync(s, hidden.Id, jane.Id, new LocalDate(2024, 2, 11), 7, 0);
        await Counts.InsertDayCountAsync(s, mail.Id, bob.Id, new LocalDate(2024, 2, 4), 10, 0);
        // The server account's row of 20 and 5 is what the details later report as ServerCount 25
        // on one day, and it stays out of the people counts.
        await Counts.InsertDayCountAsync(s, mail.Id, server.Id, new LocalDate(2024, 1, 6), 20, 5);
        // Agent rows carry a single count; 2 + 3 gives the AgentCount of 5 over two days.
        await Counts.InsertAgentDayCountAsync(s, mail.Id, agent.Id, new LocalDate(2024, 1, 5), 2);
        await Counts.InsertAgentDayCountAsync(s, mail.Id, agent.Id, new LocalDate(2024, 1, 6), 3);
        return data;
    }

    [Fact]
    public async Task SummariesCountPeopleOnIncludedDatabasesOnly()
    {
        // Must be created before SeedAsync so the database file lands in the temporary folder;
        // disposing it restores the variable and deletes the folder.
        using var folder = new ProgramFolder();
        var data = await SeedAsync();
        await using var s = data.BeginSession();

        var dbs = (await data.Usage.GetDatabaseSummariesAsync(s)).ToDictionary(d => d.Pathname);
        // hidden.nsf is absent because it is excluded, while idle.nsf appears although it has no
        // rows.
        Assert.Equal(["apps/b.nsf", "apps/idle.nsf", "mail/jane.nsf"], dbs.Keys.Order());
        var mail = dbs["mail/jane.nsf"];
        // UniqueUsers is 1 because Bob is excluded and the server account is not counted as a
        // person.
        Assert.Equal((9L, 3L, 3, 1, new LocalDate(2024, 2, 3)), (mail.Count, mail.WebCount, mail.UniqueDays, mail.UniqueUsers, mail.LastUsed));
        Assert.Equal((0L, null), (dbs["apps/idle.nsf"].Count, dbs["apps/idle.nsf"].LastUsed));

        var users = await data.Usage.GetUserSummariesAsync(s);
        Assert.DoesNotContain(users, u => u.Name == Bob);
        var jane = Assert.Single(users, u => u.Name == Jane);
        // DistinctServers is 2, from Alpha and Beta.
        Assert.Equal((13L, 2, new LocalDate(2024, 2, 10)), (jane.TotalCount, jane.DistinctServers, jane.LastUsed));
    }

    [Fact]
    public async Task DetailsSplitServersAgentsPeopleAndMonths()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();
        await using var s = data.BeginSession();
        var summaries = await data.Usage.GetDatabaseSummariesAsync(s);

        var db = Counts.GetDatabase(s, summaries.Single(d => d.Pathname == "mail/jane.nsf"));
        Assert.Equal((25L, 1, 5L, 2), (db.ServerCount, db.ServerUniqueDays, db.AgentCount, db.AgentUniqueDays));
        var user = Assert.Single(db.Users);
        Assert.Equal((Jane, 9L, 3L), (user.Name, user.Count, user.WebCount));
        // Days come back grouped by month, each keyed by the first day of the month: January gives
        // 3+2 = 5 with web 1, and February gives 4 with web 2.
        Assert.Equal([(new LocalDate(2024, 1, 1), 5L, 1L), (new LocalDate(2024, 2, 1), 4L, 2L)],
            db.Days.Select(d => (d.Date, d.Count, d.WebCount)).OrderBy(d => d.Date));
        Assert.Equal(("Nightly", 5L), (Assert.Single(db.Agents).Name, db.Agents[0].Count));

        var jane = Counts.GetUser(s, (await data.Usage.GetUserSummariesAsync(s)).Single(u => u.Name == Jane));
        Assert.Equal([("apps/b.nsf", 1L), ("mail/jane.nsf", 9L)], jane.Databases.Select(d => (d.Pathname, d.Count)).Order());
        // Jane's Alpha total of 9 leaves out her row of 7 on the excluded hidden.nsf.
        Assert.Equal([(Alpha, 9L, 3L), ("CN=Beta/O=Acme", 1L, 0L)], jane.Servers.Select(x => (x.Server, x.Count, x.WebCount)).Order());
    }
}
