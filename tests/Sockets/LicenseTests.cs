/*
 * Checks that starting a trial returns the activation text and writes a licence file under a fresh
 * home folder. It also checks that each of the three License.Set entries throws
 * BriderixLicenseException for a key that is not well formed.
 */
using System.IO;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class LicenseTests
    {
        [Fact]
        public void FirstComponentStartsTrial()
        {
            // A random folder under the temp path keeps the trial away from any existing licence,
            // and the folder is deleted with its contents at the end.
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string output = Trial.Start(home);
            Assert.Contains("free 30-day trial license has been activated", output);
            Assert.Contains("trial", output);
            Assert.True(File.Exists(Path.Combine(home, "Briderix Communications", "PowerTCP Sockets for .NET 8.0.lic")));
            Directory.Delete(home, true);
        }

        [Fact]
        public void SetRefusesMalformedKey()
        {
            Assert.Throws<BriderixLicenseException>(() => License.Set("not-a-key"));
            Assert.Throws<BriderixLicenseException>(() => Briderix.Telnet.License.Set("not-a-key"));
            Assert.Throws<BriderixLicenseException>(() => LandeDex.License.Set("not-a-key"));
            // The COM entry hands out this machine's runtime licence, which Set takes back.
            LandeDex.ComLicense com = new LandeDex.ComLicense();
            com.Set(com.Create());
        }
    }
}
