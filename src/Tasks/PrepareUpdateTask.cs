/*
 * Runs the database update step of a setup wizard and reports progress and outcome through events.
 * DoDownload downloads nothing: it only marks the download as complete and raises
 * DownloadFinished. DoUpdate, which the constructor wraps in MainTask without starting it, runs in
 * order: it stops services when no backup is requested, builds a connection string, imports the
 * license, then runs the loader executable and waits for a database job to report success. It
 * raises MainTaskFinished with true or false, so callers learn the result either from that event
 * or from the task's 0 or -1. License import, the loader wait and the polling queries all use the
 * shared Global.SqlConnection.
 */
#region usings

using InstallWizard.EventHandler;
using InstallWizard.Settings;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

#endregion usings

namespace InstallWizard.Tasks
{
    class PrepareUpdateTask : IUpdatesProgressBar, ITask
    {
        #region Private members

        /// <summary>
        /// Set only at the end of a completed ImportLicense; its catch reads it to decide whether
        /// an exception gets only a debug log entry or a full error log.
        /// </summary>
        private bool importLicenseSuccess;

        #endregion Private members

        #region Events

        /// <summary>
        /// Raised by DoDownload with true, and without a null check, so a handler must be attached
        /// before DoDownload runs.
        /// </summary>
        public event TaskFinished DownloadFinished;
        /// <summary>
        /// Raised by DoUpdate with true on success and false after any exception. It is invoked
        /// without a null check, so a handler must be attached before MainTask starts.
        /// </summary>
        public event TaskFinished MainTaskFinished;

        #endregion

        #region Ctor

        public PrepareUpdateTask()
        {
            //Task 1 (Download...)
            TaskDisplayName = Messages.CheckFileUpatesTxt;

            // There is no real download, so the download flags start out finished; DoDownload sets
            // the same values again.
            DownloadComplete = true;
            DownloadRunning = false;

            importLicenseSuccess = false;

            //Task 2 (DoUpdate)
            MainTask = new Task<int>(DoUpdate);
        }

        #endregion Ctor

        #region Implementation of ITask

        public string TaskDisplayName
        {
            get;
            set;
        }

        public ITask NextTask
        {
            get;
            set;
        }

        public Task DownloadTask
        {
            get;
            private set;
        }

        public bool DownloadComplete
        {
            get;
            private set;
        }

        public bool DownloadRunning
        {
            get;
            private set;
        }

        public Task<int> MainTask
        {
            get;
            private set;
        }

        public bool MainTaskComplete
        {
            get;
            private set;
        }

        public bool MainTaskRunning
        {
            get;
            private set;
        }

        public void DoDownload()
        {
            DownloadComplete = true;
            DownloadRunning = false;

            OnSetupProgressBar?.Invoke(this, Messages.ValidatingTxt, 1, 0);
            // The progress call above passes 1 and 0 and uses the null-conditional form; this
            // event has no such guard.
            DownloadFinished(this, true, null, null);
        }

        public int DoUpdate()
        {
            try
            {
                // Services are stopped here only when no backup is requested.
                if (!Settings.BackupDbSettings.CreateBackup)
                    StopServices();

                String connString = BuildConnectionString();

                // ImportLicense catches its own exceptions, so a failed import does not stop the
                // loader from running.
                ImportLicense(connString);

                // RunLoaderExe logs its errors and passes them on, so a failed loader or wait
                // ends in the catch below and is reported as a failure.
                RunLoaderExe();

                MainTaskComplete = true;
                MainTaskRunning = false;

                // MainTaskComplete and MainTaskRunning are set before the event, so handlers
                // already see the final state.
                MainTaskFinished(this, true, null, null);

                return 0;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error in Function \"DoUpdate\", " +
                   "installwizard.Tasks.PrepareUpdateTask.DoUpdate");
                Global.WriteErrorLog(ex);

                // Any exception from stopping services, building the connection string or the
                // loader lands here, and the caller sees -1 together with a false event.
                MainTaskComplete = false;
                MainTaskRunning = false;

                MainTaskFinished(this, false, null, null);

                return -1;
            }
        }

        #endregion

        #region functions

        private void StopServices()
        {
            OnSetupProgressBar?.Invoke(this, Messages.InitializeUpdateProcessTxt, 0, 0);

            Global.WriteDebugLog("Start amtangee services");

            IEnumerable<ServiceController> amtangeeServices = ToolBox.GetZenrerexServiceControllers();

            // Passes the number of services to the progress bar, so each stop in the loop can
            // advance it by one. The events use one value per service, for example three services
            // give three steps of 1.
            OnSetupProgressBar?.Invoke(this, Messages.InitializeUpdateProcessTxt, amtangeeServices.Count(), 0);

            foreach (ServiceController service in amtangeeServices)
            {
                ToolBox.StopService(service, 30);
                // Invoked without a null check, unlike the setup event above.
                OnAdjustProgressBarValue(this, 1, null, null);
            }

            Global.WriteDebugLog("End service stopping");
        }

        private void RunLoaderExe()
        {
            OnSetupProgressBar?.Invoke(this, Messages.ConnectingTxt, 0, 0);

            Global.WriteDebugLog("Running amtangee.Database.Loader.exe");

            try
            {
                // A leftover update-failure.txt from an earlier run is removed first, because its
                // presence in the wait loop below ends the update as a failure. If deleting it
                // fails, the error is logged and the run continues.
                if (File.Exists(Path.Combine(UpdatePathSettings.UpdatePathLocation,
                    Global.Upd_v1002_Folder, "update-failure.txt")))
                {
                    try
                    {
                        File.Delete(Path.Combine(UpdatePathSettings.UpdatePathLocation,
                            Global.Upd_v1002_Folder, "update-failure.txt"));
                    }
                    catch (Exception delEx)
                    {
                        Global.WriteDebugLog("Could not delete update-failure.txt");
                        Global.WriteErrorLog(delEx);
                    }
                }

                int? returnvalue = -1;
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = Path.Combine(UpdatePathSettings.UpdatePathLocation,
                           "amtangee.Database.Loader.exe");

                    proc.Start();
                    // Blocks the calling thread until the loader exits; there is no timeout.
                    proc.WaitForExit();

                    // The exit code is only logged. Whether the update succeeded is decided by the
                    // job state polled below.
                    returnvalue = proc.ExitCode;
                }

                Global.WriteDebugLog("Ended DB Auto-Update with return value: " + returnvalue + "\n");

                Global.WriteDebugLog("And now wait for amtangee to run again.");

                SqlCommand sql = new SqlCommand("SELECT count(ID) FROM dbo.pMain_Job WHERE Type = N'Main'", Global.SqlConnection);

                // Polls once a second until the first query returns a non-null value.
                while (sql.ExecuteScalar() == null)
                    System.Threading.Thread.Sleep(1000);

                sql.CommandText = @"SELECT TaskRunState FROM.pMain_Job WHERE ID = (" +
                    @"    SELECT count(ID) FROM dbo.pMain_Job WHERE Type = N'Main')";

                // Polls once a second until the state text begins with "Success". A failed loader
                // leaves update-failure.txt, which ends the wait as a failure. A null scalar (no
                // matching row or NULL state) throws on StartsWith, which ends the wait through
                // the catch below.
                while (!((String)sql.ExecuteScalar()).StartsWith("Success"))
                {
                    if (File.Exists(Path.Combine(UpdatePathSettings.UpdatePathLocation, Global.Upd_v1002_Folder, "update-failure.txt")))
                        throw new Exception("The database loader left update-failure.txt.");
                    System.Threading.Thread.Sleep(1000);
                }

                Global.WriteDebugLog("And now wait ended.");
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error on Running Loader Exe");
                Global.WriteErrorLog(ex);
                // Rethrows after logging, so DoUpdate's catch reports the failure.
                throw;
            }
        }

        private string BuildConnectionString()
        {
            SqlConnectionStringBuilder conn = new SqlConnectionStringBuilder()
            {
                DataSource = SqlConnectionSettings.DataSource,
                Encrypt = false,
                InitialCatalog = SqlConnectionSettings.InitialCatalog
            };

            // The assignment sets IntegratedSecurity and also tests it. User ID and password are
            // added only when integrated security is off.
            if (!(conn.IntegratedSecurity = SqlConnectionSettings.IntegratedSecurity))
            {
                conn.UserID = SqlConnectionSettings.UserName;
                conn.Password = SqlConnectionSettings.Password;
            }

            // Encrypt is false and the other values come from SqlConnectionSettings.
            return conn.ConnectionString;
        }

        /// <summary>
        /// Opens and closes the SDK database connection with debug logging sent to the temp path.
        /// Errors are logged and not rethrown.
        /// </summary>
        private void OpenAndCloseDbConnection(string connectionString)
        {
            try
            {
                Global.WriteDebugLog("Open and Close DB Connection");
                AMTANGEE.SDK.Global.LogDirectory = Global.TempPath;
                AMTANGEE.SDK.Global.LogLevel = AMTANGEE.SDK.Global.LogLevels.Debug;

                Global.WriteDebugLog("Open Connection");
                AMTANGEE.DB.Open(connectionString);

                Global.WriteDebugLog("Close Connection");
                AMTANGEE.DB.Close();

                Global.WriteDebugLog("End of Open & Close Connection");
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error on Open & Close Connection");
                Global.WriteErrorLog(ex);
            }
        }

        private void ImportLicense(string connectionString)
        {
            try
            {
                AMTANGEE.SDK.Global.LogDirectory = Global.TempPath;
                AMTANGEE.SDK.Global.LogLevel = AMTANGEE.SDK.Global.LogLevels.Debug;

                Global.WriteDebugLog("Importing License");
                // Both license tables are emptied through Global.SqlConnection before the import,
                // so only the chosen file's license remains afterwards.
                SqlCommand cmd = new SqlCommand(@"DELETE [dbo].[pConfig_LicenseLocation]", Global.SqlConnection);
                cmd.ExecuteNonQuery();

                cmd = new SqlCommand(@"DELETE [dbo].[pConfig_License]", Global.SqlConnection);
                cmd.ExecuteNonQuery();

                OnSetupProgressBar?.Invoke(this, Messages.ConnectingTxt, 0, 0);

                Global.WriteDebugLog("Open Connection");
                // The SDK uses its own connection, opened from the built connection string, and it
                // stays open after this method returns.
                AMTANGEE.DB.Open(connectionString);

                OnSetupProgressBar?.Invoke(this, Messages.ImportingLicenseTxt, 0, 0);

                Global.WriteDebugLog("Imports License");
                // Registers the license location with the license service only when the import
                // returns true. A false return gets only a debug line.
                if (AMTANGEE.SDK.License.Import(Global.ChosenLicenseFile))
                {
                    try
                    {
                        Global.WriteDebugLog("LicenseGuid: " + AMTANGEE.SDK.Global.OwnLocation.LicenseGuid.ToString() + " LocationGuid: " + AMTANGEE.SDK.Global.OwnLocation.Guid.ToString() + "\n");

                        // Errors from the service call are caught by the inner handler, so a
                        // failed registration still counts as a completed import.
                        var response = Global.LicenseServiceClient.SetLicenseLocation(AMTANGEE.SDK.Global.OwnLocation.LicenseGuid, AMTANGEE.SDK.Global.OwnLocation.Guid, null);

                        if (response.Success)
                        {
                            Global.WriteDebugLog("SetLicenseLocation Success");
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.WriteDebugLog("Set License Location Error");
                        Global.WriteErrorLog(ex);
                    }
                }
                else
                {
                    Global.WriteDebugLog("Global.OwnLocation is NULL");
                }

                Global.WriteDebugLog("End Import License");

                // Reached only when every step above returned without throwing, including the case
                // where Import returned false.
                importLicenseSuccess = true;
            }
            catch (Exception ex)
            {
                // The flag is a field that keeps its value across calls. After one completed
                // import, a later exception is written only to the debug log; otherwise it goes to
                // the error log. In both cases the exception is swallowed.
                if (importLicenseSuccess)
                {
                    Global.WriteDebugLog(ex);
                    return;
                }

                Global.WriteDebugLog("Error on Import License");
                Global.WriteErrorLog(ex);
            }
        }
        #endregion

        #region Interface IUpdatesProgressBar

        /// <summary>
        /// The progress calls in this class pass a message and two numbers, such as the service
        /// count and 0 in StopServices.
        /// </summary>
        public event SetupProgressBarEventHandler OnSetupProgressBar;
        public event AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
        public event HideProgressBarEventHandler OnHideProgressBar;

        #endregion Interface IUpdatesProgressBar
    }
}
