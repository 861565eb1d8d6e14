using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Properties;
using Xunit;

namespace Belroto.Audit.Usage.Tests;

public class LicenseTests
{
    [Theory]
    [InlineData("1234-5678", " ", "Missing serial number/key")]
    [InlineData("1234-5678", "ABCDE-FGHIJ-KLMNO-PQRST", "The serial key is not valid")]
    public void RefusesAMissingOrWrongKey(string number, string key, string message)
    {
        var (oldNumber, oldKey) = (Settings.Default.SerialNumber, Settings.Default.SerialKey);
        try
        {
            (Settings.Default.SerialNumber, Settings.Default.SerialKey) = (number, key);
            var license = new License();
            Assert.Equal((false, message, null), (license.IsValid, license.InvalidMessage, license.ExpirationDate));
        }
        finally
        {
            (Settings.Default.SerialNumber, Settings.Default.SerialKey) = (oldNumber, oldKey);
        }
    }
}
