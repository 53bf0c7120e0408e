/*
 * Runs a database backup as one install-wizard step. The constructor wraps DoBackup in an
 * unstarted MainTask, and the caller starts it. DoDownload has nothing to fetch, so it reports
 * success at once. DoBackup first stops the services that ToolBox returns, then asks
 * EndControl.CreateBackup to write to BackupDbSettings.BackupLocation. SMO percent updates go to
 * the progress bar, and the outcome is reported both through MainTaskFinished and the return code.
 */
using InstallWizard.Controls;
using InstallWizard.Settings;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace InstallWizard.Tasks
{
    public class BackupDbTask : ITask, IUpdatesProgressBar
    {
        public string TaskDisplayName { get; set; }

        public ITask NextTask { get; set; }

        public Task DownloadTask { get; private set; }
        public bool DownloadComplete { get; private set; } = true;
        public bool DownloadRunning { get; private set; }

        public Task<int> MainTask { get; private set; }
        public bool MainTaskComplete { get; private set; }
        public bool MainTaskRunning { get; private set; }

        public event EventHandler.TaskFinished DownloadFinished;
        public event EventHandler.TaskFinished MainTaskFinished;

        public event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;
        public event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
        public event EventHandler.HideProgressBarEventHandler OnHideProgressBar;

        public BackupDbTask()
        {
            TaskDisplayName = "Checking Data . . .";
            DownloadComplete = true;

            // The task is created but not started; whoever runs this step calls MainTask.Start,
            // which schedules DoBackup.
            MainTask = new Task<int>(DoBackup);
        }

        public void DoDownload()
        {
            DownloadRunning = false;
            DownloadComplete = true;

            // This sets the bar up for this step with a maximum of 1 and a value of 0, just before
            // DownloadFinished reports true.
            OnSetupProgressBar?.Invoke(this, "Checking Data . . .", 1, 0);

            DownloadFinished?.Invoke(this, true, null);
        }

        public int DoBackup()
        {
            Global.WriteDebugLog("Starting backup process . . .");

            try
            {
                // StopServices logs its own failures and does not rethrow them, so the backup is
                // attempted even if some services are still running.
                StopServices();

                // The maximum here is 0; Backup_PercentComplete later resets the bar to a maximum
                // of 100 as progress arrives.
                OnSetupProgressBar.Invoke(this, "Backing up DB . . .", 0, 0);

                // If CreateBackup returns true, the result is return code 0 and a true finish. A
                // false return or any exception gives -1 and a false finish.
                if (EndControl.CreateBackup(BackupDbSettings.BackupLocation, Backup_PercentComplete, null))
                {
                    MainTaskComplete = true;
                    MainTaskRunning = false;
                    MainTaskFinished.Invoke(this, true, null);
                    return 0;
                }

                MainTaskComplete = false;
                MainTaskRunning = false;
                MainTaskFinished.Invoke(this, false, null);
                return -1;
            }
            catch (Exception e)
            {
                Global.WriteErrorLog(e);
                MainTaskComplete = false;
                MainTaskRunning = false;
                MainTaskFinished.Invoke(this, false, null);
                return -1;
            }
        }

        private void StopServices()
        {
            try
            {
                OnSetupProgressBar?.Invoke(this, "Stopping Services . . .", 0, 0);

                Global.WriteDebugLog("Stopping OGA services . . .");

                var controllers = ToolBox.GetZenrerexServiceControllers();

                // Count() walks the controllers to size the bar at one step per service, and the
                // loop below walks them again.
                OnSetupProgressBar?.Invoke(this, "Stopping Services . . .", controllers.Count(), 0);

                foreach (var controller in controllers)
                {
                    // Services are stopped one at a time, and the bar advances by one after each.
                    // With three services, the bar ends at 3 of 3.
                    ToolBox.StopService(controller, 30);
                    OnAdjustProgressBarValue.Invoke(this, 1, null, null);
                }

                Global.WriteDebugLog("Stopped OGA services.");
            }
            catch (Exception e)
            {
                Global.WriteDebugLog("Couldn't stop one or more OGA services.");
                Global.WriteErrorLog(e);
            }
        }

        private void Backup_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            try
            {
                // Each SMO update redraws the bar as e.Percent out of 100, so a value of 40 shows
                // 40 of 100. Exceptions thrown by handlers are logged here and do not escape into
                // the backup callback.
                OnSetupProgressBar.Invoke(this, "Backing up DB . . .", 100, e.Percent);
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Percent Complete Output No Worky!");
                Global.WriteErrorLog(ex);
            }
        }
    }
}
