using System.Xml;
using System.Xml.Linq;
using Belroto.Audit.Usage.Dxl;
using NodaTime;
using Xunit;

namespace Belroto.Audit.Usage.Tests;

public class DxlTests
{
    static async Task<Document> LoadAsync(string items)
    {
        var xml = $"<document xmlns='http://www.lotus.com/dxl' form='cDb'><noteinfo noteid='1f2' unid='0123456789ABCDEF0123456789ABCDEF'/>{items}</document>";
        var rdr = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { Async = true });
        await rdr.MoveToContentAsync();
        return await DocLoader.LoadAsync(rdr);
    }

    [Fact]
    public async Task CatalogDocumentItemsReadAsTheCatalogLoadsThem()
    {
        var doc = await LoadAsync("""
            <item name='Title'><text>Mail</text></item>
            <item name='ManagerList'><textlist><text>CN=Jane/O=Acme</text><text>LocalDomainAdmins</text></textlist></item>
            <item name='DbSize'><number>1024</number></item>
            <item name='RepSendDel'><number>1</number></item>
            <item name='DbModifiedDate'><datetime dst='true'>20240131T142530,25+01</datetime></item>
            """);

        Assert.Equal(("cDb", "NT000001F2"), (doc.GetItemValueString("form"), doc.GetItemValueString("@NoteID")));
        Assert.Equal("Mail", doc.GetItemValueString("title"));
        Assert.Equal("CN=Jane/O=Acme\tLocalDomainAdmins", doc.GetItemValueTextList("ManagerList", "\t"));
        Assert.Equal(1024, doc.GetItemValueNumber("DbSize"));
        Assert.True(doc.GetItemValueBool("RepSendDel"));
        Assert.Equal(Instant.FromUtc(2024, 1, 31, 13, 25, 30).PlusNanoseconds(250_000_000), doc.GetItemValueInstant("DbModifiedDate"));
        Assert.Equal((null, 0d, false, null), (doc.GetItemValueString("Missing"), doc.GetItemValueNumber("Title"),
            doc.GetItemValueBool("Missing"), doc.GetItemValueInstant("Title")));
    }

    [Theory]
    [InlineData("20240131")]         // a date alone has no instant
    [InlineData("T142530,25")]       // nor a time alone
    [InlineData("2024013xT1425")]    // nor what doesn't parse
    public async Task DatesWithoutAnInstantReadAsNone(string text)
    {
        var doc = await LoadAsync($"<item name='When'><datetime>{text}</datetime></item>");
        Assert.Null(doc.GetItemValueInstant("When"));
    }

    [Fact]
    public async Task TimeRangesCompareByTheirDatePairs()
    {
        static string Range(string from, string to) =>
            $"<item name='Range'><datetimelist><datetimepair><datetime>{from}</datetime><datetime>{to}</datetime></datetimepair></datetimelist></item>";
        var march = (await LoadAsync(Range("20240301", "20240310")))["range"].Value;
        var april = (await LoadAsync(Range("20240401", "20240410")))["range"].Value;

        Assert.True(march.CompareTo(april, false) < 0);
        Assert.True(april.CompareTo(march, false) > 0);
        Assert.Equal(0, march.CompareTo((await LoadAsync(Range("20240301", "20240310")))["range"].Value, false));
    }

    [Fact]
    public void ACustomDateWithoutItsWeekdayEndsWithTheDay()
    {
        var formatter = new DateTimeFormatter(XElement.Parse("""
            <datetimeformat show='date' preference='custom' date='yearmonthday' dateformat='yearmonthdayweekday'
                yearformat='fourdigityear' monthformat='twodigitmonth' dayformat='twodigitday' weekdayformat='shortname'
                dateseparator1='-' dateseparator2='-' dateseparator3=' '/>
            """));

        Assert.Equal("2024-03-01", formatter.Format(Dxl.DateTime.CreateDate(2024, 3, 1)));
    }
}
