using Belroto.Audit.Usage.Core;
using Microsoft.EntityFrameworkCore;
using NodaTime;
using Counts = Belroto.Audit.Usage.Core.Usage.Usage;
using Xunit;

namespace Belroto.Audit.Usage.Tests;

public class DataTests
{
    [Fact]
    public async Task NewFileGetsTheSchemaAndCatalogFindsWhatItCreated()
    {
        using var folder = new ProgramFolder();
        var data = ProgramFolder.OpenData();

        int id;
        await using (var session = data.BeginSession())
        {
            var db = await data.Catalog.GetDatabaseCreateAsync(session, "CN=Alpha/O=Acme", "mail/jdoe.nsf");
            db.Title = "Mail";
            id = db.Id;
        }

        await using (var session = data.BeginSession())
        {
            var db = await data.Catalog.GetDatabaseAsync(session, "CN=Alpha/O=Acme", "mail/jdoe.nsf");
            Assert.Equal(id, db!.Id);
            Assert.Equal("Mail", db.Title);
        }
        Assert.Equal(1, data.GetStats().DbCount);
    }

    [Fact]
    public async Task CatalogKeepsOneRowPerPathAndRaisesOneChangePerEdit()
    {
        using var folder = new ProgramFolder();
        var data = ProgramFolder.OpenData();
        var changes = 0;
        data.Catalog.DatabaseChanged += (_, e) => changes += e.PropertyName == "Title" ? 1 : 0;

        await using (var session = data.BeginSession())
        {
            var first = await data.Catalog.GetDatabaseCreateAsync(session, "CN=Alpha/O=Acme", @"mail\jdoe.nsf");
            var again = await data.Catalog.GetDatabaseCreateAsync(session, "CN=Alpha/O=Acme", @"mail\jdoe.nsf");
            Assert.Equal(first.Id, again.Id);
            Assert.Equal("mail/jdoe.nsf", first.Pathname);

            await data.Catalog.GetDatabaseAsync(session, first.Id);
            first.Title = "Mail";
        }
        Assert.Equal(1, data.GetStats().DbCount);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task ASessionWhoseSaveFailsStillClosesItsContext()
    {
        using var folder = new ProgramFolder();
        var data = ProgramFolder.OpenData();

        // a count for a database and user that don't exist breaks a foreign key
        var session = (DbSession)data.BeginSession();
        await Counts.InsertDayCountAsync(session, 99, 99, new LocalDate(2024, 3, 1), 1, 0);
        Assert.Throws<DbUpdateException>(session.Dispose);
        Assert.Throws<ObjectDisposedException>(() => session.UsageDbContext.Model);

        var asyncSession = (DbSession)data.BeginSession();
        await Counts.InsertDayCountAsync(asyncSession, 99, 99, new LocalDate(2024, 3, 1), 1, 0);
        await Assert.ThrowsAsync<DbUpdateException>(async () => await asyncSession.DisposeAsync());
        Assert.Throws<ObjectDisposedException>(() => asyncSession.UsageDbContext.Model);
    }
}
