/*
 * Checks that a product which is not installed reports a null DisplayVersion, using the first
 * UninstallData entry.
 */
using InstallWizard.HardcodedData;
using Xunit;

namespace InstallWizard.Tests
{
    public class UninstallDataTests
    {
        [Fact]
        public void DisplayVersion_OfAProductThatIsNotInstalledIsNull()
        {
            var entry = UninstallData.Data[0];

            Assert.False(entry.Installed);
            Assert.Null(entry.DisplayVersion);
        }
    }
}
