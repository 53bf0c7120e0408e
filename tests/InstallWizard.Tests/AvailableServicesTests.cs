/*
 * Checks Global.AvailableServices, which lists, for the chosen licence, one catalogue entry per
 * service display name at that licence's highest version, as served by the folder a Catalogue
 * builds.
 */
using System.Linq;
using Xunit;

namespace InstallWizard.Tests
{
    public class AvailableServicesTests
    {
        [Fact]
        public void AvailableServices_OneEntryPerServiceAtTheHighestVersionOfTheLicence()
        {
            // Licence "52" selects the 5.2 entries: 5.1.9 and 5.3.0 are left out.
            var catalogue = new Catalogue("52");
            catalogue.Add("Services", "Sync Service", "5.1.9", "Sync", ("sync.txt", "5.1.9"));
            catalogue.Add("Services", "Sync Service", "5.2.2", "Sync", ("sync.txt", "5.2.2"));
            catalogue.Add("Services", "Sync Service", "5.2.10", "Sync", ("sync.txt", "5.2.10"));
            catalogue.Add("Services", "Sync Service", "5.3.0", "Sync", ("sync.txt", "5.3.0"));
            catalogue.Add("Services", "Index Service", "5.2.1", "Index", ("index.txt", "5.2.1"));

            var services = Global.AvailableServices;

            // 5.2.10 beats 5.2.2 because each dot-separated part is compared as a number (10 > 2),
            // not as text.
            Assert.Equal(new[] { "Index Service:5.2.1", "Sync Service:5.2.10" },
                services.Select(x => x.DisplayName + ":" + x.Version).OrderBy(x => x));
            // The catalogue's relative package names reach the services as file URLs into the
            // catalogue folder.
            Assert.All(services, x => Assert.StartsWith("file://", x.Url));
        }

        [Fact]
        public void AvailableServices_IsEmptyWhileTheCatalogueLacksTheLicencesVersionAndAsksAgain()
        {
            var catalogue = new Catalogue("53");
            catalogue.Add("Services", "Sync Service", "5.2.10", "Sync", ("sync.txt", "5.2.10"));

            // No 5.3 entry exists yet, so the list is empty.
            Assert.Empty(Global.AvailableServices);

            // An empty result is not kept: the next read asks the catalogue again and finds the
            // new entry.
            catalogue.Add("Services", "Sync Service", "5.3.1", "Sync", ("sync.txt", "5.3.1"));
            Assert.Equal("5.3.1", Global.AvailableServices.Single().Version);
        }
    }
}
