/*
 * Checks AllSettings, which turns the wizard's choices, held in static fields of the settings
 * classes and Global, into an HTML summary, a dictionary of titled sections, a text file and an
 * XML file. Each test first sets every field the result depends on, because static fields keep
 * whatever an earlier test left there. The last test checks that
 * SqlServerInstallSettings.StartFileCheck leaves alone a file check that is already queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InstallWizard.Settings;
using Xunit;

namespace InstallWizard.Tests
{
    public class AllSettingsTests
    {
        [Fact]
        public void ToHtml_PutsTheSettingsIntoTheTemplatesRows()
        {
            // A SoftwareInformation with no catalogue entry behind it; the summary must still
            // build with it.
            UpdatePathSettings.Software = new SoftwareInformation();
            UpdatePathSettings.UpdatePathLocation = @"D:\Updates";
            UpdatePathSettings.CreateShare = false;
            CreateDbSettings.CreateDatabase = true;
            CreateDbSettings.DesiredDatabaseName = "Testdatenbank";
            CreateDbSettings.CreateUserForDatabase = false;
            Global.ServicesToInstall = new List<SoftwareInformation> { new SoftwareInformation(new() { Name = "Sync", Displayname = "Sync Service" }) };
            // A null update list, unlike an empty one, must not stop ToHtml; the test passes only
            // if the call returns.
            Global.ServicesToUpdate = null;

            var html = AllSettings.ToHtml();

            Assert.NotNull(html);
            Assert.Contains("<tr><th colspan=\"2\">Datenbank erstellen</th></tr>", html);
            Assert.Contains("<tr><td>Datenbankname</td><td>Testdatenbank</td></tr>", html);
            Assert.Contains("<tr><td>Path</td><td>D:\\Updates</td></tr>", html);
            Assert.Contains("<tr><th colspan=\"2\">Software, die neu installiert wird</th></tr>", html);
            Assert.Contains("<tr><td colspan=\"2\">Sync Service</td></tr>", html);
            // No percent sign may be left anywhere in the page.
            Assert.DoesNotContain("%", html);
        }

        [Fact]
        public void ToDictToTxtAndToXml_HoldExactlyTheSectionsOfTheChoicesMade()
        {
            var sync = new SoftwareInformation(new() { Name = "Sync", Displayname = "Sync Service" });
            var index = new SoftwareInformation(new() { Name = "Index", Displayname = "Index Service" });
            Global.UpdatepathOnly = false;
            UpdatePathSettings.Software = new SoftwareInformation(new() { Name = "Client", Displayname = "Client" });
            UpdatePathSettings.UpdatePathLocation = @"D:\Updates";
            UpdatePathSettings.CreateShare = false;
            BackupDbSettings.CreateBackup = false;

            // A new database on a new SQL Server, one service updated, one installed, and the web client.
            CreateDbSettings.CreateDatabase = true;
            CreateDbSettings.DesiredDatabaseName = "Neu";
            CreateDbSettings.CreateUserForDatabase = false;
            SqlServerInstallSettings.InstallSqlServer = true;
            SqlServerInstallSettings.ChosenSqlServer = new SoftwareInformation(new() { Name = "SQL", Displayname = "SQL Server Express" });
            SqlServerInstallSettings.SaPassword = "geheim";
            Global.ServicesToUpdate = new List<SoftwareInformation> { sync };
            // Sync is in both lists. The assertion on the install section below expects it there
            // only as an update, so a service that is being updated is not listed again as new.
            Global.ServicesToInstall = new List<SoftwareInformation> { sync, index };
            WebClientSettings.InstallWebClient = true;
            WebClientSettings.SkipConnection = true;

            var dict = AllSettings.ToDict();
            // Assert.Equal compares the keys in order, so the sections must come out in this order
            // and not just as a set.
            Assert.Equal(new[] { "Datenbank erstellen", "Updatepath", "SQL Server neu installieren", "Software, die aktualisiert wird", "Software, die neu installiert wird", "Web-Client" }, dict.Keys);
            Assert.Equal(new[] { "Index Service" }, dict["Software, die neu installiert wird"].Keys);

            // An existing connection, no SQL Server installed, no services and no web client.
            CreateDbSettings.CreateDatabase = false;
            SqlServerInstallSettings.InstallSqlServer = false;
            // The connection is never opened. With CreateDatabase false, the expected keys below
            // show the "SQL-Verbindung" section in place of "Datenbank erstellen".
            Global.SqlConnection = new Microsoft.Data.SqlClient.SqlConnection();
            SqlConnectionSettings.DataSource = "sqlhost";
            SqlConnectionSettings.InitialCatalog = "Bestand";
            SqlConnectionSettings.IntegratedSecurity = true;
            Global.ServicesToUpdate = new List<SoftwareInformation>();
            Global.ServicesToInstall = new List<SoftwareInformation>();
            WebClientSettings.InstallWebClient = false;

            // With InstallSqlServer false and both service lists empty, the SQL Server, software
            // and web-client sections drop out. Only the update path and the connection remain.
            Assert.Equal(new[] { "Updatepath", "SQL-Verbindung" }, AllSettings.ToDict().Keys);
            var txt = Path.Combine(Path.GetTempPath(), "iw-settings-" + Guid.NewGuid().ToString("N") + ".txt");
            // A GUID in the temp file name keeps repeated runs from reading each other's output;
            // ToTxt reports success with true.
            Assert.True(AllSettings.ToTxt(txt));
            var text = File.ReadAllText(txt);
            Assert.Contains("sqlhost", text);
            // The text file must follow the second set of choices, not the first, so the sections
            // from before are gone.
            Assert.DoesNotContain("Datenbank erstellen", text);
            Assert.DoesNotContain("SQL Server Configuration", text);
            var xml = Path.ChangeExtension(txt, ".xml");
            // The XML goes beside the text file under the same unique name; ToXml is called on an
            // instance, unlike the other exports.
            Assert.True(new AllSettings().ToXml(xml));
            Assert.Contains("sqlhost", File.ReadAllText(xml));
        }

        [Fact]
        public void StartFileCheck_CalledAgainWhileTheCheckIsQueued_DoesNothing()
        {
            SqlServerInstallSettings.ChosenSqlServer = null;
            // The task is created but not started, so StartFileCheck finds it in the Created
            // state.
            SqlServerInstallSettings.FileCheckTask = new Task<bool>(SqlServerInstallSettings.CheckFolder);
            // The exclusive scheduler runs the queued check only after this caller has finished.
            var scheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
            Task.Factory.StartNew(() =>
            {
                // The first call queues the check on the exclusive scheduler. The second finds it
                // already queued and must leave it as it is. A second Task.Start would throw
                // InvalidOperationException, and Wait would rethrow that.
                SqlServerInstallSettings.StartFileCheck();
                SqlServerInstallSettings.StartFileCheck();
            }, default, TaskCreationOptions.None, scheduler).Wait();

            // Result waits for the queued check to run. With no SQL Server chosen, it gives false.
            Assert.False(SqlServerInstallSettings.FileCheckTask.Result);
        }
    }
}
