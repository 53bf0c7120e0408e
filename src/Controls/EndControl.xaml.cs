/*
 * The final wizard page: Activate picks which finishing options to show from the license and
 * database settings, then lets the wizard continue. DoYourThing runs the ticked options in a fixed
 * order: open the website, make a database backup, build a report, start the administration tool
 * (and optionally create its shortcut), then start every stopped service that ToolBox returns.
 * CreateBackup uses SQL Server Management Objects over Global.SqlConnection to write a .bak file.
 * CreateReport gathers program, temp and service files into a zip built in memory, then writes it
 * next to the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using InstallWizard.Settings;
using Microsoft.Data.SqlClient;

namespace InstallWizard.Controls
{
    using IO = System.IO;
    /// <summary>
    /// Interaction logic for EndControl.xaml
    /// </summary>
    public partial class EndControl : UserControl, IPageControl, IDelayedContinue
    {
        private IPageContainer pageContainer;
        public IPageContainer PageContainer { get { return pageContainer; } set { pageContainer = value; } }
        public UserControl ThisControl => this;

        private string title;
        public string Title { get { return title; } set { title = value; } }

        private string headline;
        public string Headline { get { return headline; } set { headline = value; } }
        public event EventHandler.CanContinueEventHandler OnCanContinue;

        public EndControl()
        {
            // Title and Headline are set before InitializeComponent, so both start as "Fertig"
            // unless Activate replaces them.
            Headline = Title = "Fertig";
            InitializeComponent();
        }

        public void Activate()
        {
            // LicenseIsReplikation is compared with true, so a null value counts as false and
            // leaves the shortcut option visible.
            ChkBCreateAdministrationShortcut.Visibility = Global.LicenseIsReplikation == true ? Visibility.Collapsed : Visibility.Visible;
            // The start option shows only when more than a license is being installed and a
            // database is being created.
            ChkBStartAmtangee.Visibility = !(!Global.LicenseOnly && Settings.CreateDbSettings.CreateDatabase) ? Visibility.Collapsed : Visibility.Visible;
            // DoYourThing creates the shortcut only inside the start branch, so the shortcut
            // option is hidden whenever the start option is hidden.
            if (ChkBStartAmtangee.Visibility != Visibility.Visible)
                ChkBCreateAdministrationShortcut.Visibility = Visibility.Collapsed;
            ChkBBackup.Visibility = Visibility.Collapsed;
            // A license-only install replaces the completion text and both titles.
            if (Global.LicenseOnly)
            {
                LbEnd.Text = "AMTANGEE Lizenz erfolgreich installiert.";
                Title = Headline = "AMTANGEE Lizenz";
            }

            // This page has nothing to validate, so it allows continuing as soon as it is
            // activated.
            OnCanContinue?.Invoke(this, true);
        }

        public bool CheckInput()
        {
            return true;
        }

        /// <summary>
        /// Erstellt ein Backup
        /// </summary>
        public static bool CreateBackup(string backupTarget = null, PercentCompleteEventHandler eventHandler = null, string hostname = null)
        {
            var success = false;

            Server Instance = null;
            // The exception is held here so the finally block can disconnect first. It is then
            // rethrown, so the method either returns true or throws.
            Exception localException = null;
            try
            {
                // The default file name contains only the date in yyyy-MM-dd form, so a second
                // backup on the same day targets the same path.
                if (backupTarget == null)
                    backupTarget = IO.Path.Combine(UpdatePathSettings.UpdatePathLocation, Constants.BackupLocation, "AMTANGEE-Backup-" + DateTime.Now.ToString("yyyy-MM-dd") + ".bak");

                Instance = new Server(new ServerConnection(Global.SqlConnection));
                // A StatementTimeout of 0 removes the command time limit, so a long backup is not
                // cut off.
                Instance.ConnectionContext.StatementTimeout = 0;
                Instance.ConnectionContext.Connect();

                // On this one machine name, the target folder is not created.
                if (Environment.MachineName != "HOST-SRV01")
                {
                    try
                    {
                        // A passed hostname skips the server query. The folder is created only
                        // when the SQL Server reports this machine's name, because the backup path
                        // is resolved on the server. Any failure here is ignored and the backup
                        // still runs.
                        var connection_hostname = hostname ?? (string)new SqlCommand("SELECT SERVERPROPERTY('MachineName')", Global.SqlConnection).ExecuteScalar();
                        if (connection_hostname ==  Environment.MachineName)
                            IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(backupTarget));
                    }
                    catch (Exception)
                    {
                    }
                }
                
                Backup BackupObject = new Backup();
                BackupObject.Action = BackupActionType.Database;
                // The backup uses the database the wizard created if there is one, otherwise the
                // connection's initial catalog.
                BackupObject.Database = CreateDbSettings.CreateDatabase
                    ? CreateDbSettings.DesiredDatabaseName
                    : SqlConnectionSettings.InitialCatalog;
                if (eventHandler != null)
                    BackupObject.PercentComplete += eventHandler;

                BackupObject.Devices.Add(new BackupDeviceItem(backupTarget, DeviceType.File));
                // Wait is called after SqlBackup, before the backup is logged and counted as a
                // success.
                BackupObject.SqlBackup(Instance);

                BackupObject.Wait();

                Global.WriteDebugLog("Backup created");

                success = true;
            }
            catch (Exception e)
            {
                localException = e;
            }
            finally
            {
                // Errors while disconnecting are swallowed so they do not replace the backup's own
                // exception.
                try
                {
                    Instance.ConnectionContext.Disconnect();
                }
                catch{}
            }

            if (localException != null) { throw localException; }

            return success;
        }

        public bool CreateReport()
        {
            try {
                // All report paths are relative to the folder that holds the running assembly.
                var dir = IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var files = IO.Directory.GetFiles(dir, "*", IO.SearchOption.TopDirectoryOnly).ToList();

                var global_js_filepath = IO.Path.Combine(dir, "Global.json");
                // The containment check avoids adding a second entry for Global.json, which the
                // top-level listing normally already includes.
                if (IO.File.Exists(global_js_filepath) && !files.Contains(global_js_filepath))
                    files.Add(global_js_filepath);

                // The details log is only added when ToHtml reports that it was written, and only
                // once when an earlier one is already in the listing.
                if (AllSettings.ToHtml("InstallDetails.log") && !files.Contains(IO.Path.Combine(dir, "InstallDetails.log")))
                    files.Add(IO.Path.Combine(dir, "InstallDetails.log"));

                // Temp files are collected from all subfolders, unlike the program folder, which
                // is read only at its top level.
                var tempfiles = IO.Directory.GetFiles(Global.TempPath, "*", IO.SearchOption.AllDirectories);
                var servicetemppaths = Global.ServicesToInstall.ToDictionary(x => x, x => ToolBox.GetServiceInstallLocation(x.DisplayName));
                var services = new Dictionary<SoftwareInformation, string[]>();
                foreach (var item in servicetemppaths)
                {
                    // A service is skipped when its install location is null, missing or holds no
                    // files.
                    if (item.Value != null && IO.Directory.Exists(item.Value))
                    {
                        var servicefiles = IO.Directory.GetFiles(item.Value, "*", IO.SearchOption.TopDirectoryOnly);
                        if (servicefiles != null && servicefiles.Length > 0)
                            services.Add(item.Key, servicefiles);
                    }
                }

                using (var msMemoryStream = new IO.MemoryStream())
                {
                    // leaveOpen is true because disposing the archive writes the zip's central
                    // directory into the stream. The stream must still be open afterwards to copy
                    // it to disk.
                    using (var fsZipFile = new ZipArchive(msMemoryStream, ZipArchiveMode.Create, true))
                    {
                        foreach (var file in files)
                        {
                            var memory = IO.File.ReadAllBytes(file);
                            // The entry name is the path relative to the program folder. For
                            // example, dir C:\App and file C:\App\Global.json give "\Global.json",
                            // which the next check trims to "Global.json".
                            var filename = file.Replace(dir, "");

                            if (filename.StartsWith("/") || filename.StartsWith(@"\"))
                                filename = filename.Substring(1);

                            var zipEntry = fsZipFile.CreateEntry(filename);
                            using (var fileStream = zipEntry.Open())
                            {
                                using (var writer = new IO.BinaryWriter(fileStream))
                                {
                                    writer.Write(memory);
                                }
                            }

                            Global.WriteDebugLog("Added file: " + filename + " to zip");
                        }

                        foreach (var file in tempfiles)
                        {
                            var memory = IO.File.ReadAllBytes(file);
                            // Temp entries keep their subfolder structure, with backslashes turned
                            // into forward slashes, e.g. "\logs\a.txt" becomes "logs/a.txt".
                            var filename = file.Replace(Global.TempPath, "").Replace('\\', '/');

                            if (filename.StartsWith("/") || filename.StartsWith(@"\"))
                                filename = filename.Substring(1);

                            var zipEntry = fsZipFile.CreateEntry(filename);
                            using (var fileStream = zipEntry.Open())
                            {
                                using (var writer = new IO.BinaryWriter(fileStream))
                                {
                                    writer.Write(memory);
                                }
                            }

                            Global.WriteDebugLog("Added file: " + filename + " to zip");
                        }

                        foreach (var key in services.Keys)
                        {
                            var servicepath = servicetemppaths[key];
                            foreach (var file in services[key])
                            {
                                var memory = IO.File.ReadAllBytes(file);
                                // The service folder prefix is replaced by the service name with
                                // two fixed substrings removed. The files of each service
                                // therefore land under a folder named after it, with forward
                                // slashes.
                                var filename = file.Replace(servicepath, key.Name.Replace("AMTANGEE", "").Replace("(TM)", "")).Replace('\\', '/');

                                var zipEntry = fsZipFile.CreateEntry(filename);
                                using (var fileStream = zipEntry.Open())
                                {
                                    using (var writer = new IO.BinaryWriter(fileStream))
                                    {
                                        writer.Write(memory);
                                    }
                                }

                                Global.WriteDebugLog("Added file: " + filename + " to zip");
                            }
                        }
                    }

                    // Debug mode adds hour and minute to the name, so repeated reports on one day
                    // get separate files. Otherwise FileMode.Create overwrites the day's earlier
                    // report.
                    using (var file = new IO.FileStream(IO.Path.Combine(dir, "install_report-" + DateTime.Now.ToString(Global.DebugMode ? "yyyy-MM-dd-HHmm" : "yyyy-MM-dd") + ".zip"), IO.FileMode.Create))
                    {
                        Global.WriteDebugLog("Writing Zip to file");
                        // Building the zip left the stream position at its end, so it is rewound
                        // before copying.
                        msMemoryStream.Seek(0, IO.SeekOrigin.Begin);
                        msMemoryStream.CopyTo(file);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // A failure while building the report is logged and reported as false; no partial
                // zip is written, because the file is created only after the archive is complete.
                Global.WriteDebugLog("Exception during report creation");
                Global.WriteErrorLog(e);
                return false;
            }
        }

        public async Task<bool> DoYourThing()
        {
            // With IgnoreAllChecks set, none of the finishing actions run.
            if (Global.IgnoreAllChecks)
                return true;

            if (ChkBWebsite.IsChecked == true)
                Process.Start("http://www.vendor.example");

            if (ChkBBackup.IsChecked == true)
            {
                Global.WriteDebugLog("Erstelle Backup");
                // CreateBackup throws on failure and nothing here catches it. A failed backup
                // therefore ends this method before the report, start and service steps.
                CreateBackup();
            }

            if (ChkBReport.IsChecked == true)
            {
                // Report failures are already logged inside CreateReport, so only success is
                // logged here.
                bool ok = CreateReport();

                if (ok)
                    Global.WriteDebugLog("Bericht erstellt");
            }

            if (ChkBStartAmtangee.IsChecked == true)
            {
                // The executable is looked for in the update path. When that is blank, a fixed
                // folder under the user's Documents is used instead.
                var path = $"{(string.IsNullOrWhiteSpace(UpdatePathSettings.UpdatePathLocation) ? $@"{Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}\AMTANGEE" : UpdatePathSettings.UpdatePathLocation)}\\amtangee_administration.exe";

                if(IO.File.Exists(path))
                {
                    var pro = new Process();
                    pro.StartInfo.FileName = path;
                    pro.Start();

                    // The shortcut is created only after the tool has actually been started. A
                    // failure there is logged and does not stop the remaining steps.
                    if (ChkBCreateAdministrationShortcut.IsChecked == true)
                    {
                        try
                        {
                            ToolBox.CreateShortcut(
                                IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Example Vendor", "AMTANGEE Administration"),
                                "AMTANGEE Administration", null);

                        }
                        catch (Exception e)
                        {
                            Global.WriteDebugLog("Exception during CreateShortcut Administration");
                            Global.WriteErrorLog(e);
                        }
                    }
                }
                else
                    ToolBox.ShowErrorMessageBox("Die Datei amtangee_administration.exe ist am erwarteten Ort nicht vorhanden " +
                        "daher konnte diese nicht gestartet werden. Ablageort waere:" + path, "Anmerkung");
            }

            // Each stopped service is started separately, so one that fails is logged and the rest
            // are still tried.
            foreach (var service in ToolBox.GetZenrerexServiceControllers().Where(x => x.Status == ServiceControllerStatus.Stopped))
            {
                try
                {
                    service.Start();
                }
                catch (Exception e)
                {
                    Global.WriteDebugLog("Exception on starting service: " + service.DisplayName);
                    Global.WriteErrorLog(e);
                }
            }
            
            // The result is true whenever the method completes, whatever the individual actions
            // did.
            return true;
        }

        private void ChkBStartAmtangee_Checked(object sender, EventArgs e)
        {
            try
            {
                // Keeps the shortcut option enabled only while the start option is checked,
                // matching DoYourThing, which creates the shortcut only in the start branch.
                ChkBCreateAdministrationShortcut.IsEnabled = ChkBStartAmtangee.IsChecked;
            }
            catch (Exception exc)
            {
                Global.WriteErrorLog(exc);
            }
        }
    }
}
