/*
 * Runs the wizard's tasks against a software catalogue that a Catalogue builds in a temp folder.
 * Each test starts a task's DownloadTask and waits for its DownloadFinished result, or calls its
 * install or update step, then inspects the update path. The download tests cover success, broken
 * and missing archives, a repeated download and a file check that throws. The last tests reach a
 * private method by reflection and check a folder against the listed MD5 sums.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AMTANGEE.Cloud.SoftwareService;
using InstallWizard.Settings;
using InstallWizard.Tasks;
using Xunit;

namespace InstallWizard.Tests
{
    public class TaskTests
    {
        /// <summary>Starts the task's download phase and waits for its DownloadFinished.</summary>
        private static async Task<bool?> Download(ITask task)
        {
            var finished = new TaskCompletionSource<bool?>();
            // TrySetResult keeps a second DownloadFinished from throwing; only the first result
            // counts.
            task.DownloadFinished += (sender, result, customText, tag) => finished.TrySetResult(result);
            task.OnSetupProgressBar += (sender, statusText, maximum, value) => { };
            task.OnAdjustProgressBarValue += (sender, valueChange, statusText, maximum) => { };
            task.DownloadTask.Start();
            // WhenAny returns whichever finishes first. If the 30-second delay wins, Assert.Same
            // fails the test instead of letting it hang.
            Assert.Same(finished.Task, await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromSeconds(30))));
            return finished.Task.Result;
        }

        private static void ChooseClientSoftware()
        {
            // Takes the highest 5.2 client from the catalogue, as the licence-52 default of
            // Catalogue would.
            var client = Global.SoftwareServiceClient.GetSoftware(SoftwareCategories.AMTANGEEClient).Data.Software.GetHighestVersion(version: "5.2").First();
            UpdatePathSettings.Software = new SoftwareInformation(client);
            UpdatePathSettings.DownloadUpdatepath = true;
            UpdatePathSettings.BackupOldData = false;
            UpdatePathSettings.CreateShare = false;
        }

        [Fact]
        public async Task UpdatePathTask_DownloadsAndExtractsTheClientIntoTheUpdatePath()
        {
            var catalogue = new Catalogue();
            // The client's Path is empty, so its files belong directly in the update path; sdk.dll
            // lies in the Assemblies subfolder.
            catalogue.Add("AMTANGEEClient", "Client", "5.2.4", "", ("client.exe", "client 5.2.4"), ("Assemblies/sdk.dll", "sdk 5.2.4"));
            ChooseClientSoftware();

            Assert.True(await Download(new UpdatePathTask()));

            var found = FileInformation.GetFileHashInfoForFolder(catalogue.UpdatePath);
            // The files found on disk, with their MD5 sums, must equal the catalogue's list
            // exactly: nothing missing, nothing extra. Both sides are sorted first.
            Assert.Equal(UpdatePathSettings.Software.Files.Select(x => Path.Combine(x.Path, x.Name) + ":" + x.Md5).OrderBy(x => x),
                found.Select(x => Path.Combine(x.Path, x.Name) + ":" + x.Md5).OrderBy(x => x));
            Assert.All(UpdatePathSettings.Software.Files, file => Assert.Contains(found, x => x.Equals(file)));
            Assert.True(UpdatePathSettings.Software.CheckFolder(catalogue.UpdatePath));
        }

        [Fact]
        public void Downloader_SyncedDownloadWithoutExtractLocationReturnsItsExtractor()
        {
            var catalogue = new Catalogue();
            catalogue.Add("Services", "Sync Service", "5.2.3", "Sync", ("sync.exe", "sync"));
            // The URL is built by hand to the archive that Add wrote, whose name has an underscore
            // for the display name's space.
            var url = new Uri(Path.Combine(catalogue.Folder, "Sync_Service-5.2.3.zip")).AbsoluteUri;

            var extractor = new Downloader(url, Path.Combine(catalogue.UpdatePath, "sync.zip")).StartDownloadSynced();

            // With no folder to extract into, the synced download hands back its extractor; the
            // archive holds one entry, sync.exe.
            Assert.Equal(1, extractor?.ItemCount);
        }

        [Fact]
        public async Task ServiceTask_DownloadPhaseFetchesAndExtractsTheService()
        {
            var catalogue = new Catalogue();
            catalogue.Add("Services", "Sync Service", "5.2.3", "Sync", ("bin/sync.exe", "sync 5.2.3"));
            // The only entry, 5.2.3, matches the licence's 5.2.
            var service = Global.AvailableServices.Single();

            Assert.True(await Download(new ServiceTask(service)));

            // The service is extracted under its catalogue Path "Sync", keeping the archive's bin
            // folder.
            Assert.Equal("sync 5.2.3", File.ReadAllText(Path.Combine(catalogue.UpdatePath, "Sync", "bin", "sync.exe")));
            Assert.True(service.CheckFolder(catalogue.UpdatePath));
        }

        [Fact]
        public async Task BrokenOrMissingArchive_EndsTheDownloadWithFailure()
        {
            var catalogue = new Catalogue();
            catalogue.Add("Services", "Sync Service", "5.2.3", "Sync", ("sync.exe", "sync"));
            // The archive is replaced by plain text, so the download succeeds but extraction must
            // fail.
            File.WriteAllText(Path.Combine(catalogue.Folder, "Sync_Service-5.2.3.zip"), "not a zip archive");
            Assert.False(await Download(new ServiceTask(Global.AvailableServices.Single())));

            catalogue.Add("AMTANGEEClient", "Client", "5.2.4", "", ("client.exe", "client"));
            // Here the client's archive is gone, so the download itself fails.
            File.Delete(Path.Combine(catalogue.Folder, "Client-5.2.4.zip"));
            ChooseClientSoftware();
            Assert.False(await Download(new UpdatePathTask()));
        }

        [Fact]
        public async Task FailedDownload_OfAServiceFetchedBefore_EndsWithFailure()
        {
            var catalogue = new Catalogue();
            catalogue.Add("Services", "Sync Service", "5.2.3", "Sync", ("sync.exe", "sync"));
            var service = Global.AvailableServices.Single();
            Assert.True(await Download(new ServiceTask(service)));

            // Removing an installed file makes the folder fail its check. Removing the archive
            // then makes the new download fail, and the earlier success must not count.
            File.Delete(Path.Combine(catalogue.UpdatePath, "Sync", "sync.exe"));
            File.Delete(Path.Combine(catalogue.Folder, "Sync_Service-5.2.3.zip"));

            Assert.False(await Download(new ServiceTask(service)));
        }

        [Fact]
        public async Task ServiceTask_FileCheckThatThrows_EndsTheDownloadWithFailure()
        {
            new Catalogue().Add("Services", "Sync Service", "5.2.3", "Sync", ("sync.exe", "sync"));
            var service = Global.AvailableServices.Single();
            // A listed file without a path, as a catalogue entry that leaves out its Path gives.
            service.Files.Single().Path = null;

            Assert.False(await Download(new ServiceTask(service)));
        }

        [Fact]
        public void ServiceTask_SetupThatCannotStart_EndsWithFailure()
        {
            new Catalogue().Add("Services", "Sync Service", "5.2.3", "Sync", ("sync.exe", "sync"));
            var task = new ServiceTask(Global.AvailableServices.Single());
            bool? finished = null;
            task.MainTaskFinished += (sender, result, customText, tag) => finished = result;

            // Install returns -1 when the setup cannot be started, and reports false through
            // MainTaskFinished.
            Assert.Equal(-1, task.Install());
            Assert.False(finished);
            Assert.False(task.MainTaskRunning);
        }

        [Fact]
        public void CreateDbTask_DefaultIni_NamesTheLocalInstanceOnThisMachine()
        {
            var catalogue = new Catalogue();
            // SetDefaultIni writes DefaultIni.dat into this SDK folder under the update path, so
            // the test creates it first.
            var sdk = Path.Combine(catalogue.UpdatePath, @"Amtangee\Cloud\SDK");
            Directory.CreateDirectory(sdk);

            // SetDefaultIni is private, so it is called through reflection with the server name
            // ".\SQLEXPRESS" and the database "Neu".
            typeof(CreateDbTask).GetMethod("SetDefaultIni", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new CreateDbTask(), new object[] { @".\SQLEXPRESS", "Neu", true, "", "", catalogue.UpdatePath });

            // The "." of a local instance must be replaced by this machine's name in the Hostname
            // line.
            Assert.Contains($@"Hostname={Environment.MachineName}\SQLEXPRESS", File.ReadAllLines(Path.Combine(sdk, "DefaultIni.dat")));
        }

        [Fact]
        public void PrepareUpdateTask_LoaderThatCannotStart_EndsWithFailure()
        {
            new Catalogue();
            // With a backup chosen, DoUpdate must try to start its loader; the test expects that
            // to fail and return -1.
            BackupDbSettings.CreateBackup = true;
            var task = new PrepareUpdateTask();
            bool? finished = null;
            task.MainTaskFinished += (sender, result, customText, tag) => finished = result;

            Assert.Equal(-1, task.DoUpdate());
            Assert.False(finished);
        }

        [Fact]
        public void CheckFolder_FindsAFileWhoseMd5DoesNotMatch()
        {
            var catalogue = new Catalogue();
            var software = catalogue.Add("Services", "Sync Service", "5.2.3", "Sync", ("sync.exe", "sync"), ("sync.dll", "library"));
            Directory.CreateDirectory(Path.Combine(catalogue.UpdatePath, "Sync"));
            File.WriteAllText(Path.Combine(catalogue.UpdatePath, "Sync", "sync.exe"), "sync");
            File.WriteAllText(Path.Combine(catalogue.UpdatePath, "Sync", "sync.dll"), "library");
            // Both files hold exactly the content whose MD5 the catalogue lists, so the folder
            // passes.
            Assert.True(FileInformation.CheckFolder(software.Files, catalogue.UpdatePath));

            // The file is still there but its content no longer matches the listed MD5, which
            // alone must fail the check.
            File.WriteAllText(Path.Combine(catalogue.UpdatePath, "Sync", "sync.dll"), "changed");

            Assert.False(FileInformation.CheckFolder(software.Files, catalogue.UpdatePath));
        }
    }
}
