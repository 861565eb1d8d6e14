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
}
