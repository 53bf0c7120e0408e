using System.Collections.Generic;
using InstallWizard.Settings;
using Xunit;

namespace InstallWizard.Tests
{
    public class AllSettingsTests
    {
        [Fact]
        public void ToHtml_PutsTheSettingsIntoTheTemplatesRows()
        {
            UpdatePathSettings.Software = new SoftwareInformation();
            UpdatePathSettings.UpdatePathLocation = @"D:\Updates";
            UpdatePathSettings.CreateShare = false;
            CreateDbSettings.CreateDatabase = true;
            CreateDbSettings.DesiredDatabaseName = "Testdatenbank";
            CreateDbSettings.CreateUserForDatabase = false;
            Global.ServicesToInstall = new List<SoftwareInformation> { new SoftwareInformation(new() { Name = "Sync", Displayname = "Sync Service" }) };

            var html = AllSettings.ToHtml();

            Assert.NotNull(html);
            Assert.Contains("<tr><th colspan=\"2\">Datenbank erstellen</th></tr>", html);
            Assert.Contains("<tr><td>Datenbankname</td><td>Testdatenbank</td></tr>", html);
            Assert.Contains("<tr><td>Path</td><td>D:\\Updates</td></tr>", html);
            Assert.Contains("<tr><th colspan=\"2\">Software, die neu installiert wird</th></tr>", html);
            Assert.Contains("<tr><td colspan=\"2\">Sync Service</td></tr>", html);
            Assert.DoesNotContain("%", html);
        }
    }
}
