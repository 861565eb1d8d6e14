using Belroto.Audit.Usage.Util;
using Xunit;

namespace Belroto.Audit.Usage.Tests;

public class NamesTests
{
    [Theory]
    [InlineData("Jane Doe/Sales/East/Acme/US", "CN=Jane Doe/OU=Sales/OU=East/O=Acme/C=US")]
    [InlineData("CN=Jane Doe/O=Acme", "CN=Jane Doe/O=Acme")]
    [InlineData("CN=Jane Doe/O=AB", "CN=Jane Doe/O=AB")] // a two-letter organization is no country
    [InlineData(" Jane Doe ", "Jane Doe")]
    public void CanonicalizesAsTheLogAndDirectoryNameTheSamePerson(string name, string canonical)
    {
        Assert.Equal(canonical, NotesUtils.DnCanonicalize(name));
    }

    [Fact]
    public void ParsesAndAbbreviatesCanonicalNames()
    {
        var dn = "CN=Jane Doe/OU=Sales/OU=East/O=Acme/C=US".DnParse();
        Assert.Equal(("Jane Doe", "Acme", "US"), (dn.CN, dn.O, dn.C));
        Assert.Equal(["Sales", "East"], dn.OU!);
        Assert.Equal("Jane Doe", "Jane Doe/Acme".DnParse().CN);
        Assert.Equal("Jane Doe/Sales/East/Acme/US", "CN=Jane Doe/OU=Sales/OU=East/O=Acme/C=US".DnAbbreviate());
    }
}
