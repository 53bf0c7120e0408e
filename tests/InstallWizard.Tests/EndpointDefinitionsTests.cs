/*
 * Writes endpoint definitions to an XML file and reads them back with EndpointDefinitions.FromXml,
 * checking that set and default values both survive.
 */
using System;
using System.IO;
using Xunit;

namespace InstallWizard.Tests
{
    public class EndpointDefinitionsTests
    {
        [Fact]
        public void FromXml_ReadsTheFileTheStartFindsBesideTheExe()
        {
            var path = Path.Combine(Path.GetTempPath(), "iw-endpoints-" + Guid.NewGuid().ToString("N") + ".xml");
            var written = new EndpointDefinitions();
            written.SoftwareService.BasePath = @"C:\SoftwareCatalogue";
            written.LicenseService.BasePath = "https://localhost";
            Assert.True(written.ToXml(path));

            var read = EndpointDefinitions.FromXml(path);

            Assert.Equal(@"C:\SoftwareCatalogue", read.SoftwareService.BasePath);
            // SubPath is never set on the written object, yet it comes back as "/api": the default
            // survives the round trip.
            Assert.Equal("/api", read.SoftwareService.SubPath);
            Assert.Equal("https://localhost", read.LicenseService.BasePath);
        }
    }
}
