using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Core.Filter;
using Xunit;

namespace Belroto.Audit.Usage.Tests;

public class FilterTests
{
    private static async Task<Data> SeedAsync()
    {
        var data = ProgramFolder.OpenData();
        await using var s = data.BeginSession();
        await data.Catalog.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "mail/a.nsf");
        await data.Catalog.GetDatabaseCreateAsync(s, "CN=Beta/O=Acme", "mail/a.nsf");
        (await data.Catalog.GetDatabaseCreateAsync(s, "CN=Beta/O=Acme", "apps/r.nsf")).ReplicaId = "85257A00:0001";
        (await data.Catalog.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "mail/t.nsf")).DbInheritTemplateName = "StdR9Mail";
        var template = await data.Catalog.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "mail12.ntf");
        (template.DbTemplateName, template.DbInheritTemplateName) = ("Mail12", "StdR9Mail");
        await data.Catalog.GetUserCreateAsync(s, "CN=Ann Lee/O=Acme");
        await data.Catalog.GetUserCreateAsync(s, "CN=Bob Ray/O=Acme");
        return data;
    }

    // The excluded entries, as "path@server" and user names.
    private static async Task<string> ExcludedAsync(Data data)
    {
        var excluded = new List<string>();
        await using var s = data.BeginSession();
        await foreach (var db in data.Catalog.GetDatabasesAsync(s, x => !x.Include))
            excluded.Add(db.Pathname + "@" + db.Server[3..db.Server.IndexOf('/')]);
        await foreach (var user in data.Catalog.GetUsersAsync(s, x => !x.Include))
            excluded.Add(user.Name);
        return string.Join(", ", excluded.Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task DatabaseFilterExcludesTheDatabaseUntilRemoved()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();
        var filters = new FilterManager(data);

        await filters.AddDatabaseFilterAsync(new DatabaseServerPathFilter { Server = "CN=Alpha/O=Acme", Path = "MAIL/A.NSF" });
        Assert.Equal("mail/a.nsf@Alpha", await ExcludedAsync(data));

        await filters.RemoveDatabaseFilterAsync(filters.DatabaseFilters.Single());
        Assert.Equal("", await ExcludedAsync(data));
    }

    [Fact]
    public async Task EachFilterKindExcludesItsMatchesSparesTemplatesAndIsReadBack()
    {
        using var folder = new ProgramFolder();
        var data = await SeedAsync();
        var filters = new FilterManager(data);

        await filters.AddDatabaseFilterAsync(new DatabaseServerPathFilter { Server = "CN=Alpha/O=Acme", Path = "mail/a.nsf" });
        var path = new DatabasePathFilter { Path = "Mail/A.nsf" };
        await filters.AddDatabaseFilterAsync(path);
        await filters.AddDatabaseFilterAsync(new DatabaseReplicaIdFilter { ReplicaId = "85257a00:0001" });
        await filters.AddDatabaseFilterAsync(new DatabaseInheritsFilter { Inherits = "stdr9mail" });
        await filters.AddUserFilterAsync(new UserNameFilter { Name = "cn=ann lee/o=acme" });
        Assert.Equal("CN=Ann Lee/O=Acme, apps/r.nsf@Beta, mail/a.nsf@Alpha, mail/a.nsf@Beta, mail/t.nsf@Alpha", await ExcludedAsync(data));

        // Removing one filter includes again only what no other standing filter matches.
        await filters.RemoveDatabaseFilterAsync(path);
        await filters.RemoveUserFilterAsync(filters.UserFilters.Single());
        Assert.Equal("apps/r.nsf@Beta, mail/a.nsf@Alpha, mail/t.nsf@Alpha", await ExcludedAsync(data));

        var read = new FilterManager(data);
        Assert.Equal(["DatabaseServerPathFilter", "DatabaseReplicaIdFilter", "DatabaseInheritsFilter"],
            read.DatabaseFilters.Select(f => f.GetType().Name));
        Assert.Equal(filters.DatabaseFilters.Select(f => f.FormattedName), read.DatabaseFilters.Select(f => f.FormattedName));
        Assert.Empty(read.UserFilters);
    }

    [Fact]
    public async Task EntriesCreatedLaterTakeIncludeFromStandingFilters()
    {
        using var folder = new ProgramFolder();
        var data = ProgramFolder.OpenData();
        var setup = new FilterManager(data);
        await setup.AddDatabaseFilterAsync(new DatabasePathFilter { Path = "log.nsf" });
        await setup.AddDatabaseFilterAsync(new DatabaseReplicaIdFilter { ReplicaId = "85257A00:0002" });
        await setup.AddUserFilterAsync(new UserNameFilter { Name = "CN=Bot/O=Acme" });

        data = ProgramFolder.OpenData();
        _ = new FilterManager(data);
        await using (var s = data.BeginSession())
        {
            await data.Catalog.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "log.nsf");
            await data.Catalog.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "names.nsf");
            (await data.Catalog.GetDatabaseCreateAsync(s, "CN=Alpha/O=Acme", "r.nsf")).ReplicaId = "85257A00:0002";
            await data.Catalog.GetUserCreateAsync(s, "CN=Bot/O=Acme");
            await data.Catalog.GetUserCreateAsync(s, "CN=Ann Lee/O=Acme");
        }

        Assert.Equal("CN=Bot/O=Acme, log.nsf@Alpha, r.nsf@Alpha", await ExcludedAsync(data));
    }
}
