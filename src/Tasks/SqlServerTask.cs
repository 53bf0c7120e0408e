/*
 * Downloads, unpacks and silently installs a SQL Server instance for the setup wizard, then sets
 * the instance's TCP port. The constructor creates two tasks that are not yet started.
 * DownloadTask runs StartDownload, which waits for any running file check, skips if the package is
 * already present, or starts the chosen server's downloader; that downloader's completion handler
 * leads into Extract. MainTask runs DoInstall, which starts the setup executable from the unpacked
 * image folder, stores a connection in Global on success, and then calls SetTcpPort. Both stages
 * read ImagePath from SqlServerInstallSettings, which StartDownload sets, so the download must run
 * before the install.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.ComponentModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;

using InstallWizard.EventHandler;
using InstallWizard.Settings;

namespace InstallWizard.Tasks
{
    public class SqlServerTask : IUpdatesProgressBar, ITask
    {
        /// <summary>
        /// Archive location under the temp folder, used only when the downloader supplies no
        /// Extractor of its own.
        /// </summary>
        public string ZipPath;

        /// <summary>
        /// Set in StartDownload and read again by Extract, so Extract depends on StartDownload
        /// having run first.
        /// </summary>
        private Downloader _downloader;
        private string InstallArgs;

        public string TaskDisplayName { get; set; }
        public ITask NextTask { get; set; }

        /// <summary>
        /// Finishes when StartDownload returns, which can be before the download ends. The real
        /// outcome is reported through DownloadFinished, raised by the skip or error branches of
        /// StartDownload or later by Extract.
        /// </summary>
        public Task DownloadTask { get; private set; }
        public bool DownloadComplete { get; private set; }
        public bool DownloadRunning { get; private set; }
        public event TaskFinished DownloadFinished;

        /// <summary>
        /// Its result is the setup exit code, or -1 when DoInstall throws before it returns.
        /// </summary>
        public Task<int> MainTask { get; private set; }
        public bool MainTaskComplete { get; private set; }
        public bool MainTaskRunning { get; private set; }
        public event TaskFinished MainTaskFinished;

        public event SetupProgressBarEventHandler OnSetupProgressBar;
        public event AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
        public event HideProgressBarEventHandler OnHideProgressBar;

        /// <summary>
        /// Both tasks are created but not started, so the caller decides when each stage runs.
        /// </summary>
        public SqlServerTask()
        {
            TaskDisplayName = "MS SQL Server";
            ZipPath = Path.Combine(Path.GetTempPath(), "InstallWizard", "sqlserver.zip");
            InstallArgs = @" /QS /ACTION=INSTALL /INSTANCENAME={0}  /SECURITYMODE=SQL /SAPWD=""{1}"" /FEATURES=SQLENGINE /TCPENABLED=1 /BROWSERSVCSTARTUPTYPE=""Automatic""  /IACCEPTSQLSERVERLICENSETERMS ";

            DownloadTask = new Task(StartDownload);
            MainTask = new Task<int>(DoInstall);
        }

        private void StartDownload()
        {

            // Sets the folder that Extract unpacks into and DoInstall launches setup from: the
            // update root, or a fixed default folder when no root is set, combined with the chosen
            // server's relative path.
            SqlServerInstallSettings.ImagePath = Path.Combine(UpdatePathSettings.UpdatePathLocation ?? @"C:\AmtangeeUpdate",
                SqlServerInstallSettings.ChosenSqlServer.RelativePath);

            try
            {
                DownloadRunning = true;
                // A started file check must finish first because it decides
                // SqlServerAlreadyDownloaded, which is read right after.
                if (SqlServerInstallSettings.FileCheckTask.Status == TaskStatus.Running || SqlServerInstallSettings.FileCheckTask.Status == TaskStatus.WaitingToRun)
                {
                    OnSetupProgressBar?.Invoke(this, "Überprüfe lokale Daten", 1, -1);
                    SqlServerInstallSettings.FileCheckTask.Wait();
                }

                // When the package is already there, both download and extraction are skipped and
                // the stage counts as complete.
                if (SqlServerInstallSettings.SqlServerAlreadyDownloaded)
                {
                    DownloadRunning = false;
                    DownloadComplete = true;
                    Global.WriteDebugLog("SQL Client package already downloaded. Skipping this task.");
                    DownloadFinished?.Invoke(this, true, null, null);
                    return;
                }

                OnSetupProgressBar?.Invoke(this, "Lade SQL Server Instanz herunter", 0, 0);
                _downloader = SqlServerInstallSettings.ChosenSqlServer?.Downloader;
                // The downloader's nullable progress values become 0 when missing, and its status
                // text is dropped before the value is passed on as this task's progress.
                _downloader.OnAdjustProgressBarValue += (sender, valueChange, statusText, maximum) =>
                    DownloadProgressChanged(valueChange.GetValueOrDefault(), maximum.GetValueOrDefault());
                _downloader.OnDownloadCompleted += DownloadFileCompleted;
                Global.WriteDebugLog("Beginning SQL server download");
                _downloader.StartDownloadAsync();
            }
            catch (Exception e)
            {
                Global.WriteErrorLog("Could not download SQL server. Aborting install");
                DownloadRunning = false;
                Global.WriteErrorLog(e);
                DownloadFinished?.Invoke(this, false, null, null);
            }
        }

        /// <summary>
        /// Forwards download progress without status text, so the label set at the start of the
        /// download stays in place.
        /// </summary>
        private void DownloadProgressChanged(int value, int maximum)
        {
            OnAdjustProgressBarValue?.Invoke(this, value, null, maximum);
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download leaves no complete package to extract.
            if (e.Error != null || e.Cancelled)
            {
                DownloadRunning = false;
                DownloadFinished?.Invoke(this, false, null, null);
                return;
            }

            Global.WriteDebugLog(@"Downloaded SQL Client package.");
            // Extraction runs inside the downloader's completion callback, so DownloadFinished
            // fires only after unpacking ends.
            Extract();
        }

        /// <summary>
        /// Unpacks the package into ImagePath and reports the result of the whole download stage.
        /// Exceptions are caught and reported as a failed download rather than rethrown.
        /// </summary>
        public void Extract()
        {
            try
            {
                Global.WriteDebugLog("Beginning unzipping of sql server package");

                Extractor extractor;
                // The downloader's own extractor is preferred and is pointed at ImagePath.
                // Otherwise a new one reads the archive at ZipPath.
                if (_downloader?.Extractor != null)
                {
                    extractor = _downloader.Extractor;
                    extractor.TargetFolder = SqlServerInstallSettings.ImagePath;
                }

                extractor = _downloader.Extractor ??
                    new Extractor(ZipPath, SqlServerInstallSettings.ImagePath);

                // The bar's maximum is the number of items in the archive, so each unpacked item
                // advances it by its own progress events.
                OnSetupProgressBar?.Invoke(this, "Entpacke SQL Server", extractor.ItemCount, 0);
                extractor.OnAdjustProgressBarValue += (sender, valueChange, statusText, maximum) =>
                {
                    OnAdjustProgressBarValue?.Invoke(this, valueChange, null, maximum);
                };
                var unzippedItems = extractor.Start(null);

                DownloadRunning = false;
                // Succeeds only when every item was unpacked. For example, 118 of 120 items counts
                // as failure and leaves DownloadComplete false.
                if (extractor.ItemCount == unzippedItems.Count)
                {
                    DownloadComplete = true;
                    Global.WriteDebugLog("Unzipping of sql server was successful");
                    DownloadFinished?.Invoke(this, true, null, null);
                }
                else
                {
                    Global.WriteErrorLog("Some items could not be unzipped. Aborting.",
                        new[] {"Listing all requested items", string.Join("\n", unzippedItems.Select(x => $"\"{x}\""))});
                    DownloadFinished?.Invoke(this, false, null, null);
                }
            }
            catch (Exception e)
            {
                Global.WriteErrorLog("Some items could not be unzipped. Aborting.");
                DownloadRunning = false;
                Global.WriteErrorLog(e);
                DownloadFinished?.Invoke(this, false, null, null);
            }
        }

        /// <summary>
        /// Runs setup synchronously on the task's thread and returns its exit code. The port step
        /// runs after both success and failure, and an error there is only logged.
        /// </summary>
        public int DoInstall()
        {
            try
            {
                var start = DateTime.Now;
                MainTaskRunning = true;

                OnSetupProgressBar?.Invoke(this, "SQL Server erfolgreich installiert", 0, 0);
                Global.WriteDebugLog("Beginning sqlserver install");

                // Fills the chosen server's argument template. For example,
                // "/INSTANCENAME={instance}" with instance SQLEXPRESS becomes
                // "/INSTANCENAME=SQLEXPRESS", and {sa_password} is replaced the same way.
                var procInfo = new ProcessStartInfo(
                    Path.Combine(SqlServerInstallSettings.ImagePath, SqlServerInstallSettings.ChosenSqlServer.MsiPath),
                    SqlServerInstallSettings.ChosenSqlServer.Arguments
                        .Replace("{instance}", SqlServerInstallSettings.InstanceName)
                        .Replace("{sa_password}", SqlServerInstallSettings.SaPassword));

                procInfo.StandardOutputEncoding = Encoding.Default;
                // Redirecting output requires UseShellExecute to be false. Setup's console lines
                // are then streamed into the debug log.
                procInfo.RedirectStandardOutput = true;
                procInfo.UseShellExecute = false;
                procInfo.CreateNoWindow = true;

                var msiProc = new Process();
                msiProc.StartInfo = procInfo;
                msiProc.OutputDataReceived += (s,e) => Global.WriteDebugLog(e.Data);

                msiProc.Start();
                // Asynchronous reading can only begin after Start, and WaitForExit blocks until
                // setup ends.
                msiProc.BeginOutputReadLine();
                msiProc.WaitForExit();

                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                // Builds the data source from the machine name and, if one is given, the instance.
                // For example, PC1 with instance SQLEXPRESS gives "PC1\SQLEXPRESS", and a blank
                // instance gives "PC1".
                builder.DataSource = Environment.MachineName + (String.IsNullOrWhiteSpace(SqlServerInstallSettings.InstanceName) ? "" : "\\" + SqlServerInstallSettings.InstanceName);
                builder.Encrypt = false;
                builder.UserID = "sa";
                builder.Password = SqlServerInstallSettings.SaPassword;
                builder.PersistSecurityInfo = true;

                MainTaskRunning = false;
                // 3010 is the Windows code for success with a restart required, so it counts as a
                // successful install.
                if (msiProc.ExitCode == 0 || msiProc.ExitCode == 3010)
                {
                    Global.SqlConnection = new SqlConnection(builder.ConnectionString);
                    Global.WriteDebugLog(
                        $"SqlServer install successfully done with {msiProc.ExitCode} in {(DateTime.Now - start).TotalSeconds} seconds.");
                    MainTaskComplete = true;
                    MainTaskFinished?.Invoke(this, true, null, null);
                }
                else
                {
                    ToolBox.ShowErrorMessageBox(Properties.Resources.SQLN_ERROR, "Fehlgeschlagen");
                    Global.WriteErrorLog($"SqlServer install failed with {msiProc.ExitCode} in {(DateTime.Now - start).TotalSeconds} seconds.");
                    MainTaskFinished?.Invoke(this, false, null, null);
                }

                try
                {
                    Global.WriteDebugLog("Setting sql port to " + SqlServerInstallSettings.Port.ToString() + " for instance "+ SqlServerInstallSettings.InstanceName +".");
                    // With no instance name, the last backslash segment of the configured data
                    // source is used. For example, "HOST\SQLEXPRESS" yields "SQLEXPRESS", and
                    // "HOST" yields "HOST".
                    SetTcpPort(
                        string.IsNullOrWhiteSpace(SqlServerInstallSettings.InstanceName)
                            ? SqlConnectionSettings.DataSource.Split('\\').Last()
                            : SqlServerInstallSettings.InstanceName,
                        SqlServerInstallSettings.Port);  //aus den Settings
                }
                catch(Exception e)
                {
                    Global.WriteErrorLog(e);
                }
                // Returns the setup exit code even if setting the port failed.
                return msiProc.ExitCode;
            }
            catch (Exception e)
            {
                Global.WriteErrorLog("Error during sqlserver install");
                MainTaskRunning = false;
                Global.WriteErrorLog(e);
                MainTaskFinished?.Invoke(this, false, null, null);
                // Every failure that escapes the inner steps is logged, raises MainTaskFinished
                // with false, and returns -1.
                return -1;
            }
        }

        /// <summary>
        /// Enables TCP on the instance through SMO's WMI provider, clears dynamic ports and sets a
        /// fixed port for all addresses. The method reaches its return only when no exception
        /// escapes; exceptions go to the caller.
        /// </summary>
        public bool SetTcpPort(string instanceName = "MSSQLSERVER", int port = 1433)
        {
            using (var powershell = PowerShell.Create())
            {


                // 32-bit processes are not allowed to load 64-bit PowerShell, so we need to detect
                // whether we are the 32-bit version and use an out-of-process runspace to host 64-bit
                // PowerShell instead.
                if (!Environment.Is64BitProcess)
                {
                    var ps64 = new PowerShellProcessInstance();

                    // Replace "syswow64" with "sysnative" in the executable's path.
                    var psPath = ps64.Process.StartInfo.FileName;
                    // The whole path is lowercased before the swap, so the match works whatever
                    // the original casing. sysnative is the alias through which a 32-bit process
                    // reaches the 64-bit system folder.
                    psPath = psPath.ToLowerInvariant().Replace("syswow64", "sysnative");

                    ps64.Process.StartInfo.FileName = psPath;
                    // The out-of-process runspace runs the script in the 64-bit PowerShell process
                    // launched from the adjusted path.
                    var runspace = RunspaceFactory.CreateOutOfProcessRunspace(null, ps64);
                    runspace.Open();
                    powershell.Runspace = runspace;
                }

                // The instance name is inserted into the script text, so its special characters
                // are escaped first.
                var safeInstanceName = EscapeForPowerShell(instanceName);

                // Alter is called twice: once to commit the enabled protocol, then again to commit
                // the port values. Outputting $Tcp between the two calls puts its state into the
                // debug log.
                powershell.AddScript(@"$smo = 'Microsoft.SqlServer.Management.Smo.'  
                        $wmi = new-object ('Microsoft.SqlServer.Management.Smo.Wmi.ManagedComputer') '" + Environment.MachineName + @"'
                        $uri = ""ManagedComputer[@Name='" + Environment.MachineName + @"']/ServerInstance[@Name='" + safeInstanceName + @"']/ServerProtocol[@Name='Tcp']""  
                        $Tcp = $wmi.GetSmoObject($uri)  
                        $Tcp.IsEnabled = $true  
                        $Tcp.alter()  
                        $Tcp
                        $Tcp.IPAddresses[""IPAll""].IPAddressProperties[""TcpDynamicPorts""].Value = """"
                        $Tcp.IPAddresses[""IPAll""].IPAddressProperties[""TcpPort""].Value = """ + port.ToString() + @""" 
                        $Tcp.alter()");
                Collection<PSObject> psOutput = powershell.Invoke();
                var builder = new StringBuilder();
                foreach (PSObject obj in psOutput)
                    builder.AppendLine(obj.ToString());
                Global.WriteDebugLog(builder.ToString());
                // Closes and disposes whichever runspace ran the script, including the
                // out-of-process one opened for 32-bit hosts.
                powershell.Runspace.Close();
                powershell.Runspace.Dispose();
            }

            return true;
        }

        private static string EscapeForPowerShell(string value)
        {
            if (value == null)
                return null;

            // Backticks are doubled first so the escapes added afterwards are not doubled again.
            // For example, a$b becomes a`$b, and a"b becomes a`"b.
            return value
                .Replace("`", "``")
                .Replace("$", "`$")
                .Replace("\"", "`\"")
                .Replace("'", "''");
        }
    }
}
