/*
 * Runs one software package through two phases: getting its files and then installing them. The
 * download task first checks the update folder and finishes at once if the files are already
 * there. Otherwise it starts the package's downloader, whose completion event starts the
 * extractor, whose finish event raises DownloadFinished. The main task either runs the package's
 * setup through cmd, after uninstalling a registered copy, or deploys a website to IIS: it enables
 * OS features, copies files, creates users and an app pool, and writes the connection string.
 * Progress from the downloader, extractor and child-process output is re-raised through this
 * object's progress events. Service must be set before either task is started, because both read
 * it and the shared static settings classes.
 */
#region Using Directives


using InstallWizard.IO;
using InstallWizard.Settings;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

#endregion

namespace InstallWizard.Tasks
{
    public class ServiceTask : IUpdatesProgressBar, ITask
    {

        #region | Consructores

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceTask"/> class.
        /// </summary>
        public ServiceTask()
        {
            // The tasks are created unstarted, so the caller chooses when each phase runs; the
            // Service setter replaces both with fresh instances.
            DownloadTask = new Task(DoDownload);
            MainTask = new Task<int>(Install);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceTask"/> class.
        /// </summary>
        /// <param name="service"></param>
        public ServiceTask(SoftwareInformation service) : this() 
        {
            // Chaining to this() creates tasks that the Service setter replaces right away, so the
            // tasks in use are always the ones created after the downloader events are wired.
            Service = service;
        }

        #endregion

        #region | Fields

        /// <summary>
        /// Matches a line that starts with optional whitespace, then one to three digits and a
        /// percent sign, with anything after it; group 1 holds only the digits, so "  45% done"
        /// yields 45. Multiline lets ^ and $ apply to each line of the text.
        /// </summary>
        static readonly Regex _regex = new Regex(@"^(?:\s*?)(\d{1,3})%(?:.*?)$", RegexOptions.Multiline);

        #endregion

        #region | Properties

        #region | General

        public string TaskDisplayName { get; set; }

        /// <summary>
        /// Give the next Task the Installer should take
        /// </summary>
        public ITask NextTask { get; set; }
        #endregion

        #region | Service

        private SoftwareInformation service;

        /// <summary>
        /// Assigning a package wires its downloader and setup-progress events to this task, with
        /// this object as the sender. Each assignment adds new subscriptions. A null value throws
        /// at the DisplayName read.
        /// </summary>
        public SoftwareInformation Service
        {
            get => service;
            set
            {
                service = value;
                // Falls back to Name when no display name is set; this text labels every log line
                // of the task.
                TaskDisplayName = value.DisplayName ?? value.Name;
                // Rebuilding the tasks makes a task object that has already run usable again for
                // the newly assigned package.
                DownloadTask = new Task(DoDownload);
                MainTask = new Task<int>(Install);
                value.Downloader.OnDownloadCompleted += Downloader_OnDownloadCompleted;
                // The downloader reports (value, text, max) and the forwarder passes them on
                // unchanged; only the sender becomes this task.
                value.Downloader.OnAdjustProgressBarValue += (s, v, t, m) => OnAdjustProgressBarValue(this, v, t, m);
                value.OnSetupProgressBar += (s, t, m, v) => OnSetupProgressBar(this, t, m, v);
            }
        }

        #endregion

        #region | Downloader

        /// <summary>
        /// Wraps the async void DoDownload, so the Task completes at the first await, not when the
        /// download ends. DownloadFinished is the real completion signal.
        /// </summary>
        public Task DownloadTask { get; private set; }

        public bool DownloadComplete { get; private set; }

        public bool DownloadRunning { get; private set; }

        /// <summary>Tritt ein, wenn der Download abgeschlossen wurde.</summary>
        public event EventHandler.TaskFinished DownloadFinished;

        #endregion

        #region | Main

        private Task<int> mainTask;

        /// <summary>
        /// While Global.UpdatepathOnly is set, the getter returns null, so callers get no install
        /// step and only the download and extract phase runs.
        /// </summary>
        public Task<int> MainTask
        {
            get => Global.UpdatepathOnly ? null : mainTask;
            private set => mainTask = value;
        }

        public bool MainTaskComplete { get; private set; }

        public bool MainTaskRunning { get; private set; }

        /// <summary>Tritt ein, wenn der Main abgeschlossen wurde.</summary>
        public event EventHandler.TaskFinished MainTaskFinished;

        /// <summary>Tritt ein, wenn der Fortschrittsleiste initialisiert wird.</summary>
        public event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;

        /// <summary>Tritt ein, wenn der Fortschrittsleiste aktualisiert wird.</summary>
        public event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;

        /// <summary>Tritt ein, wenn der Fortschrittsleiste ausgeblendet wird.</summary>
        public event EventHandler.HideProgressBarEventHandler OnHideProgressBar;
        #endregion

        #endregion

        /// <summary>
        /// This is async void, so nothing can await it or see its exceptions. Every failure must be
        /// caught, logged and reported here.
        /// </summary>
        private async void DoDownload()
        {
            try
            {
                // Runs on the task's thread; everything below up to the await runs synchronously
                // inside DownloadTask.
                Global.WriteDebugLog($"Start Tesk: {TaskDisplayName}");

                // A true result means the package's files are already in the update folder, so
                // both download and extraction are skipped and success is reported immediately.
                if (FileInformation.CheckFolder(Service, UpdatePathSettings.UpdatePathLocation))
                {
                    // The NextTask state with max 1 and value 0 is the same signal
                    // Extractor_OnExtractFinished sends at the end of a normal download.
                    OnSetupProgressBar?.Invoke(null, UpdateProgressBarState.NextTask, 1, 0);
                    Global.WriteDebugLog($"End Tesk: {TaskDisplayName}");
                    DownloadFinished?.Invoke(this, true);
                }
                
                else
                {
                    // Resets the bar with empty text before the downloader starts reporting its
                    // own progress through the forwarder wired in the Service setter.
                    OnSetupProgressBar?.Invoke(null, string.Empty, 0, 0);
                    // Completion continues in Downloader_OnDownloadCompleted, which starts the
                    // extraction. DownloadFinished is raised only after extraction ends; a failed
                    // or cancelled download throws here and is reported below.
                    await Service.Downloader.StartDownloadAsync();
                }
            }
            catch (Exception e)
            {
                Global.WriteErrorLog(e);
                DownloadFinished?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Second step of the download chain: it runs when the downloader reports completion and
        /// hands the archive to the extractor. Exceptions thrown here are turned into a failed
        /// DownloadFinished.
        /// </summary>
        private void Downloader_OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // A failed or cancelled download leaves no complete archive to extract. The awaited
                // StartDownloadAsync in DoDownload throws for it, and DoDownload reports it.
                if (e.Error != null || e.Cancelled)
                    return;

                // Switches the bar to the extraction message before the extractor starts sending
                // progress.
                OnSetupProgressBar?.Invoke(null, Properties.Resources.msgSetupProgessBarExtract, 0, 0);
                Global.WriteDebugLog($"Download fertig: {TaskDisplayName}");
                // Extractor progress is forwarded the same way as the downloader's, with this task
                // as the sender. These handlers are added on every completed download.
                Service.Extractor.OnAdjustProgressBarValue += (s, v, t, m) => OnAdjustProgressBarValue(this, v, t, m);
                Service.Extractor.OnSetupProgressBar += (s, t, m, v) => OnSetupProgressBar(this, t, m, v);
                Service.Extractor.OnExtractFinished += Extractor_OnExtractFinished;
                // Extracts into the package's relative folder under the update path; Install and
                // InstallWebClient later read the files from there.
                Service.Extractor.Start(Path.Combine(UpdatePathSettings.UpdatePathLocation, Service.RelativePath));
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                DownloadFinished?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Last step of the download chain: it signals the next-task state and reports that the
        /// whole download phase succeeded.
        /// </summary>
        private void Extractor_OnExtractFinished(object sender, EventArgs e)
        {
            Global.WriteDebugLog($"Extract fertig: {TaskDisplayName}");
            OnSetupProgressBar?.Invoke(null, UpdateProgressBarState.NextTask, 1, 0);
            DownloadFinished?.Invoke(this, true);
        }

        /// <summary>
        /// Returns the setup's exit code: 0 is success and -1 means an exception was thrown. The
        /// result is also reported through MainTaskFinished.
        /// </summary>
        public int Install()
        {
            // Set before branching; each exit path of Install and InstallWebClient clears it
            // before returning.
            MainTaskRunning = true;

            // Web client packages take the IIS deployment path instead of running a setup program.
            if (Service.IsWebclient) return InstallWebClient();
            
            // When the service is already registered with a known folder, that folder is passed as
            // /TARGETPATH below, so the new setup installs over the old location.
            var data = HardcodedData.UninstallData.Get(Service)?.ServiceData;
            bool serviceAllreadyRegistered = data?.Installed ?? false;
            string serviceFolder = data?.Folder;

            // If no uninstall entry exists for the service, reading UninstallString throws inside
            // the try below and the failure path is taken.
            var uninstall = HardcodedData.UninstallData.Get(Service);
            // An installed service is removed with its registered uninstall command before the new
            // setup runs. If the uninstall throws, failure is reported and the install below does
            // not run.
            if (Service.ServiceInformation?.IsInstalled ?? false)
            {
                try
                {
                    Global.WriteDebugLog("Start uninstall: " + Service.DisplayName);
                    OnSetupProgressBar?.Invoke(this, "Uninstall remote upgrade service", 0, 0);

                    // The uninstall command line runs through cmd /C and is awaited. Its exit code
                    // is not read, so only an exception counts as a failed uninstall.
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = "cmd.exe";
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.Arguments = "/C " + uninstall.UninstallString;
                        p.Start();
                        p.WaitForExit();
                    }

                    // Despite its wording, this line is logged after every uninstall that did not
                    // throw; no exit code is read.
                    Global.WriteDebugLog((Service.DisplayName ?? Service.Name) + "Service Stop (ExitCode: 0)");
                }
                catch (Exception e)
                {
                    Global.WriteDebugLog("Service Uninstall Failed: " + Service.DisplayName);
                    Global.WriteDebugLog(e);
                    MainTaskRunning = false;
                    MainTaskFinished?.Invoke(this, false);
                    return -1;
                }
            }

            OnSetupProgressBar?.Invoke(this, "Install remote upgrade service", 0, 0);
            Global.WriteDebugLog("Install remote upgrade service: " + Service.DisplayName);

            try
            {
                // The setup executable sits in the update folder under the package entry's path,
                // e.g. UpdatePath\svc\setup.exe.
                var filename = Path.Combine(UpdatePathSettings.UpdatePathLocation, Service.SoftwareEntry.Path, Service.SoftwareEntry.Filename);
                int exitcode = 0;
                Global.WriteDebugLog("UpdatePath: " + UpdatePathSettings.UpdatePathLocation);
                Global.WriteDebugLog("Setup file: " + filename);
                
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = "cmd.exe";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardInput = true;
                    // Output is decoded with the system's default code page, which matches what
                    // console setup programs usually write.
                    p.StartInfo.StandardOutputEncoding = Encoding.Default;
                    // For setup C:\Upd\svc\setup.exe with arguments /S, this builds /C
                    // ""C:\Upd\svc\setup.exe" /S; a target path and the closing quote may be
                    // appended below.
                    p.StartInfo.Arguments = "/C \"\"" + filename + "\" " + Service.Arguments;
                    
                    // Quotes are stripped from the stored folder so they cannot end the quoted
                    // /TARGETPATH value early, e.g. /TARGETPATH="D:\Svc".
                    if (serviceAllreadyRegistered && !string.IsNullOrWhiteSpace(serviceFolder))
                        p.StartInfo.Arguments += " /TARGETPATH=\"" + serviceFolder.Replace("\"", "") + "\"";
                    // cmd drops the first and the last quote of the line, so the quoted setup path
                    // and its arguments are wrapped in one more pair.
                    p.StartInfo.Arguments += "\"";
                    
                    Global.WriteDebugLog(string.Format("StartInfo.Arguments = " + p.StartInfo.Arguments));
                    // Every output line goes to Process_OutputDataReceived, which turns percentage
                    // lines into progress updates and logs the rest.
                    p.OutputDataReceived += Process_OutputDataReceived;

                    p.Start();
                    // Asynchronous reading can only begin after Start; without it the output
                    // handler would never be called.
                    p.BeginOutputReadLine();
                    // With asynchronous output reading, the parameterless WaitForExit also waits
                    // until the output stream is drained, so no progress lines arrive after the
                    // exit code is read.
                    p.WaitForExit();

                    exitcode = p.ExitCode;
                }

                MainTaskRunning = false;
                // Only exit code 0 is a success. Any other code is reported as a failure but
                // returned unchanged, so callers can see the setup's own code.
                if (exitcode == 0) 
                {
                    Global.WriteDebugLog(string.Format("Setup {0} finished successfully with ExitCode: {1}", Service.DisplayName, exitcode));
                    MainTaskComplete = true;
                    MainTaskFinished?.Invoke(this, true);
                }
                else {
                    Global.WriteErrorLog(string.Format("Setup {0} finished with an exitcode: {1}. PLEASE CHECK YOUR EVENTLOG FOR DETAILS!!!\r\nContinue?", Service.DisplayName, exitcode));
                    MainTaskFinished?.Invoke(this, false);
                }

                return exitcode;
            }
            catch (Exception e)
            {
                Global.WriteErrorLog(e);
                MainTaskRunning = false;
                MainTaskFinished?.Invoke(this, false);
                return -1;
            }
        }

        /// <summary>
        /// Deploys a website. With an existing site selected, it only copies files over that site's
        /// folder. Otherwise it enables IIS features, copies files, creates users, site and app
        /// pool, writes the connection string and starts the site. It returns 0 or -1 and raises
        /// MainTaskFinished on each path.
        /// </summary>
        private int InstallWebClient()
        {
            OnSetupProgressBar?.Invoke(this, Properties.Resources.msgSetupProgessBarCopy, 0, 0);
            try
            {
                // The update-only path overwrites the existing site's files and skips features,
                // users, IIS configuration and the connection string.
                if (WebClientSettings.SiteToUpdte != null)
                {
                    OnSetupProgressBar?.Invoke(this, Properties.Resources.msgSetupProgessBarRemoveOldFiles, 0, 0);
                    Global.WriteDebugLog(Properties.Resources.msgSetupProgessBarCopy);
                    ToolBox.DirectoryCopy(Path.Combine(UpdatePathSettings.UpdatePathLocation, Service.RelativePath), WebClientSettings.SiteToUpdte.Path, true);
                    MainTaskRunning = false;
                    MainTaskComplete = true;
                    MainTaskFinished?.Invoke(this, true);
                    return 0;
                }

                // Features are enabled with dism one by one in this order, so the web server role
                // and its base features come before the ones built on them.
                List<string> features = new List<string>()
                    {
                    "IIS-WebServerRole",
                    "IIS-WebServer",
                    "IIS-CommonHttpFeatures",
                    "IIS-DefaultDocument",
                    "IIS-DirectoryBrowsing",
                    "IIS-HttpErrors",
                    "IIS-StaticContent",
                    "IIS-HttpLogging",
                    "IIS-Security",
                    "IIS-RequestFiltering",
                    "IIS-NetFxExtensibility",
                    "IIS-HealthAndDiagnostics",
                    "IIS-HttpCompressionStatic",
                    "NetFx4Extended-ASPNET45",
                    "IIS-ISAPIExtensions",
                    "IIS-ISAPIFilter",
                    "IIS-ManagementConsole",
                    "IIS-CertProvider",
                    "IIS-NetFxExtensibility45",
                    "IIS-ASPNET45",
                    "IIS-ManagementScriptingTools",
                    "IIS-ManagementService",
                    "IIS-ApplicationInit",
                };

                if (!ToolBox.IsOldOs)
                {
                    // Index 12 is IIS-HttpCompressionStatic, so the three entries go in before it.
                    // The list then has 27 entries, against 25 on the old OS branch.
                    features.InsertRange(12, new List<string>()
                        {
                            "IIS-ApplicationDevelopment",
                            "IIS-IIS6ManagementCompatibility",
                            "IIS-Metabase"
                        });
                    features.Add("IIS-StaticContent");
                }
                else
                {
                    features.AddRange(new List<string>()
                        {
                            "IIS-IIS6ManagementCompatibility",
                            "IIS-Metabase"
                        });
                }

                // Counts every feature, including skipped ones, so the progress text runs from 1/N
                // to N/N.
                int featureNumber = 0;
                foreach (string id in features)
                {
                    Global.WriteDebugLog("Check OS-Feature: " + id);
                    // Shows text such as "5/27" as the bar label.
                    OnSetupProgressBar?.Invoke(this, $"{++featureNumber}/{features.Count}", 1000, 0);
                    // Features already enabled are skipped, so running this again only calls dism
                    // for the missing ones.
                    if (ToolBox.FeatureIsInstalled(id))
                    {
                        Global.WriteDebugLog($"Feature {id} alreaedy instlled. skip.");
                        continue;
                    }

                    try
                    {
                        Process p = new Process();
                        // A 32-bit process on 64-bit Windows is redirected away from System32, so
                        // SysNative is used to reach the 64-bit dism.
                        p.StartInfo.FileName = ToolBox.Is32BitProcess ? Environment.ExpandEnvironmentVariables(@"%windir%\SysNative\dism.exe") : "dism.exe ";
                        p.StartInfo.Arguments = "/online /enable-feature /featurename:" + id;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.RedirectStandardInput = true;
                        p.StartInfo.StandardOutputEncoding = Encoding.Default;
                        p.OutputDataReceived += Process_OutputDataReceived;
                        p.Start();
                        p.BeginOutputReadLine();
                        p.WaitForExit();
						
                        // The dism exit code is only logged; a failed feature does not stop the
                        // loop or the install.
                        Global.WriteDebugLog(string.Format("{0}/{1} Install IIS Feature finished. ExitCode: {2}", featureNumber, features.Count, p.ExitCode));
                        p.Dispose();
                    }
                    catch (Exception e)
                    {
                        // A failure to start dism for one feature is logged and the loop goes on
                        // with the next feature.
                        Global.WriteErrorLog(e, "Error during install IIS Feature " + id);
                    }
                }

                // On the old OS the IIS services are restarted once after all features, with
                // /noforce; its result is only logged.
                if (ToolBox.IsOldOs)
                {
                    try
                    {
                        Process P = new Process();
                        P.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\IISReset.exe");
                        P.StartInfo.Arguments = "/noforce";
                        P.StartInfo.UseShellExecute = false;
                        P.StartInfo.RedirectStandardError = true;
                        P.StartInfo.CreateNoWindow = true;
                        P.StartInfo.RedirectStandardOutput = true;
                        P.StartInfo.RedirectStandardError = true;
                        P.StartInfo.RedirectStandardInput = true;
                        P.StartInfo.StandardOutputEncoding = Encoding.Default;
                        P.OutputDataReceived += Process_OutputDataReceived;
                        P.Start();
                        P.BeginOutputReadLine();
                        P.WaitForExit();

                        if (P.ExitCode == 0)
                            Global.WriteDebugLog("IISReset successfull");
                        else
                            Global.WriteDebugLog("IISReset failed. " + P.ExitCode.ToString());
                    }
                    catch (Exception e)
                    {
                        Global.WriteDebugLog("IISReset failed.");
                        Global.WriteErrorLog(e);
                    }
                }

                OnSetupProgressBar?.Invoke(this, Properties.Resources.msgSetupProgessBarCopy, 0, 0);
                Global.WriteDebugLog(Properties.Resources.msgSetupProgessBarCopy);

                // The site's physical folder is TargetPath\WebsiteName; the copy overwrites files
                // that already exist there.
                var folder = Path.Combine(WebClientSettings.TargetPath, WebClientSettings.WebsiteName);
                ToolBox.DirectoryCopy(
                    Path.Combine(UpdatePathSettings.UpdatePathLocation, Service.RelativePath),
                    Path.Combine(WebClientSettings.TargetPath, WebClientSettings.WebsiteName), 
                    true
                );
                Global.WriteDebugLog("Everything copied.");
                OnSetupProgressBar?.Invoke(this, Properties.Resources.msgSetupProgessBarConfigure, 0, 0);

                if (!WebClientSettings.SkipConnection)
                {
                    if (WebClientSettings.CreateWindowsUser)
                        CreateWindowsUser();
                    else if (WebClientSettings.UseWinAuth)
                        ToolBox.CreateDatabaseUserWinAuth(WebClientSettings.WinUserName, WebClientSettings.WinUserPassword, CreateDbSettings.CreateDatabase ? CreateDbSettings.DesiredDatabaseName : SqlConnectionSettings.InitialCatalog, false);      
                }
                
                // ServerManager keeps all changes in memory until CommitChanges below writes the
                // IIS configuration.
                Microsoft.Web.Administration.ServerManager server = new Microsoft.Web.Administration.ServerManager();
                Microsoft.Web.Administration.Site site = null;

                // Without a certificate the binding is "*:port:", e.g. "*:8080:" for every address
                // and host name. With one, the overload that takes the certificate hash creates an
                // https binding on the same port.
                if (WebClientSettings.Certificate == null)
                    site = server.Sites.Add(WebClientSettings.WebsiteName, "http", "*:" + WebClientSettings.Port.ToString() + ":", Path.Combine(WebClientSettings.TargetPath, WebClientSettings.WebsiteName));
                else
                    site = server.Sites.Add(WebClientSettings.WebsiteName, "*:" + WebClientSettings.Port.ToString() + ":", folder, WebClientSettings.Certificate.GetHash());

                // Pool creation errors are only logged; the lookup below and SetAppPool are
                // written so a missing pool does not stop the install.
                AddAppPool(server, WebClientSettings.AppPoolName);

                if (server == null)
                    Global.WriteDebugLog("ERROR: I got fucken nothing 1");

                try
                {
                    var appPool = server.ApplicationPools.FirstOrDefault(x => x.Name == WebClientSettings.AppPoolName);
                    // If the pool was not created, appPool is null and the exception is caught here.
                    // The install continues.
                    appPool.ProcessModel.LoadUserProfile = true;
                }
                catch (Exception e)
                {
                    Global.WriteDebugLog("Try Setup AppPool ProcessModel.LoadUserProfile = false failed");
                    Global.WriteErrorLog(e);
                }

                // Must run before CommitChanges so the pool assignment is part of the written
                // configuration.
                SetAppPool(site, WebClientSettings.AppPoolName);

                server.CommitChanges();

                // Restarts IIS so the committed site and pool are loaded; a failure is only
                // logged.
                try
                {
                    Process p = new Process();
                    p.StartInfo.FileName = @"C:\Windows\System32\iisreset.exe";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    p.WaitForExit();
                }
                catch (Exception e)
                {
                    Global.WriteDebugLog("iisreset after commiting server failed.");
                    Global.WriteErrorLog(e);
                }

                //Set SQL Connection String
				if (!WebClientSettings.SkipConnection)
					SetSqlConnection(Global.SqlConnection.ConnectionString);

                // The connection string is written into the copied configuration after IIS is
                // reset, unless the connection is skipped.
                if (server == null)
                    Global.WriteDebugLog("ERROR: I got fucken nothing 2");

                if (site == null)
                    Global.WriteDebugLog("ERROR: I got fucken nothing 3");

                // Cleared before the site start, so the running flag is reset even on the failure
                // return below.
                MainTaskRunning = false;

                try
                {
                    try
                    {
                        // A site that fails to start is only logged; the install is still reported
                        // as successful.
                        site.Start();
                    }
                    catch (Exception)
                    {
                        Global.WriteDebugLog("ERROR: site.start(): ");
                    }
                    Global.WriteDebugLog("Setup website finished successfully");
                    MainTaskComplete = true;
                    MainTaskFinished?.Invoke(this, true);
                }
                catch(Exception e)
                {
                    Global.WriteErrorLog("PLEASE CHECK YOUR EVENTLOG FOR DETAILS!!!");
                    Global.WriteErrorLog(e);
                    MainTaskFinished?.Invoke(this, false);
                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog("Install Website failed!");
                Global.WriteErrorLog(ex);
                MainTaskRunning = false;
                MainTaskFinished?.Invoke(this, false);
                return -1;
            }
        }

        /// <summary>
        /// Creates or checks the local Windows account, then its database login, then folder
        /// rights. Each step logs and returns on failure and nothing is thrown, so a failure here
        /// never stops InstallWebClient.
        /// </summary>
        private void CreateWindowsUser()
        {
            Global.WriteDebugLog("Create Windows User");
            try
            {
                // A new account is created with the configured password. An existing account is
                // kept only if that password logs in; otherwise the later steps are skipped.
                if (!ToolBox.CheckIfWindowsUserExists(WebClientSettings.WinUserName))
                {
                    if (ToolBox.CreateWindowsUser(WebClientSettings.WinUserName, WebClientSettings.WinUserPassword))
                        Global.WriteDebugLog("Create Windows User successfull");
                    else
                    {
                        Global.WriteDebugLog("Create Windows User failed");
                        return;
                    }
                }
                else if (ToolBox.CheckWindowsLogin(WebClientSettings.WinUserName, WebClientSettings.WinUserPassword))
                {
                    Global.WriteDebugLog("User already exists and login with current credentials succeeded");
                }
                else
                {
                    Global.WriteDebugLog("User already exists but login with current credentials failed");
                    return;
                }
            }
            catch (Exception e)
            {
                Global.WriteDebugLog("Check if windows user exists failed");
                Global.WriteErrorLog(e);
                return;
            }

            Global.WriteDebugLog("Create database user.");
            try
            {
                // The login is machine-qualified, e.g. SRV01\webuser. It is granted on the newly
                // created database when one was created, or else on the configured catalog.
                ToolBox.CreateDatabaseUserWinAuth(Environment.MachineName + @"\" + WebClientSettings.WinUserName, WebClientSettings.WinUserPassword, CreateDbSettings.CreateDatabase ? CreateDbSettings.DesiredDatabaseName : SqlConnectionSettings.InitialCatalog, false);
                Global.WriteDebugLog("Create database user successfull ");
            }
            catch(Exception e)
            {
                Global.WriteDebugLog("Create Windows-Authenticated database user failed");
                Global.WriteErrorLog(e);
                return;
            }
            
            Global.WriteDebugLog("Setting Modify permissions on website folder.");
            try
            {
                // Modify rights go on TargetPath, the parent of the site folder, so they cover the
                // site folder below it.
                ToolBox.AddDirectorySecurity(WebClientSettings.TargetPath, WebClientSettings.WinUserName, FileSystemRights.Modify, AccessControlType.Allow);
                Global.WriteDebugLog("Setting Modify permissions on website folder successfull.");
            }
            catch (Exception e)
            {
                Global.WriteDebugLog("Setting Modify permissions on website folder failed.");
                Global.WriteErrorLog(e);
                return;
            }

            Global.WriteDebugLog("Create Windows User successfull");
        }

        /// <summary>
        /// Creates the pool with the .NET 4 runtime, 32-bit apps allowed and the integrated
        /// pipeline. Under UseWinAuth it runs as the configured Windows user. Errors are only
        /// logged, so the pool may be missing afterwards.
        /// </summary>
        private void AddAppPool(Microsoft.Web.Administration.ServerManager server, string appPoolName)
        {
            try
            {
                Microsoft.Web.Administration.ApplicationPool appPool = server.ApplicationPools.Add(WebClientSettings.AppPoolName);
                appPool.ManagedRuntimeVersion = "v4.0";
                appPool.Enable32BitAppOnWin64 = true;
                appPool.ManagedPipelineMode = Microsoft.Web.Administration.ManagedPipelineMode.Integrated;

                if (WebClientSettings.UseWinAuth)
                {
                    appPool.ProcessModel.IdentityType = Microsoft.Web.Administration.ProcessModelIdentityType.SpecificUser;
                    appPool.ProcessModel.UserName = WebClientSettings.WinUserName;
                    appPool.ProcessModel.Password = WebClientSettings.WinUserPassword;
                }
            }
            catch(Exception e)
            {
                Global.WriteErrorLog("Setup AppPool failed.");
                Global.WriteErrorLog(e);
            }
        }

        /// <summary>
        /// Sets the pool as the default for new applications and assigns it to each existing
        /// application, including the root one Sites.Add creates. One failing application does not
        /// stop the others.
        /// </summary>
        private void SetAppPool(Microsoft.Web.Administration.Site site, string appPoolName)
        {
            try
            {
                site.ApplicationDefaults.ApplicationPoolName = WebClientSettings.AppPoolName;
                
                foreach (Microsoft.Web.Administration.Application app in site.Applications)
                {
                    try
                    {
                        app.ApplicationPoolName = WebClientSettings.AppPoolName;
                    }
                    catch(Exception e)
                    {
                        Global.WriteErrorLog("error adding SetAppPool to App " + app.Path);
                        Global.WriteErrorLog(e);
                    }
                }
            }
            catch (Exception e)
            {
                Global.WriteErrorLog("Setup AppPool failed.");
                Global.WriteErrorLog(e);
            }
        }

        /// <summary>
        /// Builds the site's connection string from the current connection and the settings, then
        /// stores it as the MasterConnection value in configuration\ConnectionSettings.config. Any
        /// error is only logged and leaves the file unchanged.
        /// </summary>
        private void SetSqlConnection(string sqlConnectionString)
        {
            try
            {
				var sqlB = new SqlConnectionStringBuilder(sqlConnectionString);
				
                // Makes the written string carry "Persist Security Info=True".
                sqlB.PersistSecurityInfo = true;

                // A newly created database replaces the catalog of the installer's own connection.
                if (CreateDbSettings.CreateDatabase)
                {
                    sqlB.InitialCatalog = CreateDbSettings.DesiredDatabaseName;
                }

                // Credential precedence: Windows authentication first, then the newly created
                // database user, and last the installer's own connection settings.
                if (WebClientSettings.UseWinAuth)
                {
                    sqlB.IntegratedSecurity = true;
                }
                else if (CreateDbSettings.CreateUserForDatabase)
                {
                    sqlB.UserID = CreateDbSettings.DbUserUsername;
                    sqlB.Password = CreateDbSettings.DbUserPassword;
                }
                else
                {
                    // Both log branches write the same text; either way integrated security is
                    // switched on.
                    if (SqlConnectionSettings.IntegratedSecurity)
                    {
                        if (SqlConnectionSettings.IntegratedSecurity == sqlB.IntegratedSecurity)
                            Global.WriteDebugLog("Use integrated security");
                        else
                            Global.WriteDebugLog("Use integrated security");
                        
                        sqlB.IntegratedSecurity = true;
                    }
                    else
                        sqlB.Password = SqlConnectionSettings.Password;
                }

                sqlConnectionString = sqlB.ConnectionString;

                string fileName = Path.Combine(WebClientSettings.TargetPath, WebClientSettings.WebsiteName, @"configuration\ConnectionSettings.config");
                StreamReader sr = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
                XmlDocument doc = new XmlDocument();
                string docString = sr.ReadToEnd();
                sr.Close();
                doc.LoadXml(docString);

                // Only a root element named addConnections is searched, and only its direct add
                // children keyed MasterConnection are changed. An add element without a key
                // attribute throws, and nothing is written.
                foreach (XmlNode node in doc.ChildNodes)
                    if (node.Name.Equals("addConnections"))
                        foreach (XmlNode subnode in node.ChildNodes)
                            if (subnode.Name.Equals("add") && subnode.Attributes["key"].Value == "MasterConnection")
                                subnode.Attributes["value"].Value = sqlConnectionString;

                // Overwrites the file as UTF-8. The XML declaration is removed only if it reads
                // exactly <?xml version="1.0"?>.
                using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    sw.Write(doc.OuterXml.Replace(@"<?xml version=""1.0""?>", ""));
                }
            }
            catch (Exception e)
            {
                Global.WriteErrorLog(e);
            }
        }

        /// <summary>
        /// Receives output lines from the setup, dism and iisreset processes on a thread-pool
        /// thread. A match such as "  45%" raises progress with value 45 and 1000 as the max
        /// argument; other lines go to the debug log.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null line arrives when the output stream ends; blank lines are ignored too.
            if (string.IsNullOrWhiteSpace(e.Data))
                return;

            var m = _regex.Match(e.Data);
            if (m.Success)
                OnSetupProgressBar?.Invoke(this, null, 1000, int.Parse(m.Groups[1].Value.Replace("%", "")));
            else
                Global.WriteDebugLog(e.Data);
        }
    }
}
