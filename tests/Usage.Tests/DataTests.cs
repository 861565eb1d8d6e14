using Belroto.Audit.Usage.Core;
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
}
