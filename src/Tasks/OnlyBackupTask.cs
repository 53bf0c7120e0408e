/*
 * Runs a database backup as a deferred Task<int> and reports its progress and outcome through
 * events. The constructor only wraps DoBackup in an unstarted task, so the caller must start
 * MainTask itself. DoBackup passes Backup_PercentComplete to the backup call as its progress
 * callback, which turns each percent report into a progress bar update and a remaining-time
 * estimate. The stopwatch is shared between the two and is started just before the backup call.
 */
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace InstallWizard.Tasks
{
    public class OnlyBackupTask : ITask, IUpdatesProgressBar
    {
        public string TaskDisplayName { get; set; } = Location.GetLocalizedString("#CreateDbBackupTask");
        public ITask NextTask { get; set; }
        public Task DownloadTask { get; private set; }
        /// <summary>
        /// The download fields keep their initial values here, so DownloadComplete reads true from
        /// the start.
        /// </summary>
        public bool DownloadComplete { get; private set; } = true;
        public bool DownloadRunning { get; private set; } = false;
        public Task<int> MainTask { get; private set; }
        public bool MainTaskComplete { get; private set; } = false;
        public bool MainTaskRunning { get; private set; } = false;
        public event EventHandler.TaskFinished DownloadFinished;
        public event EventHandler.TaskFinished MainTaskFinished;

        public event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;
        public event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
        public event EventHandler.HideProgressBarEventHandler OnHideProgressBar;

        private Stopwatch stopwatch;

        public delegate void NewEstimateEventHandler(ITask sender, long estimatedSeconds);
        public event NewEstimateEventHandler OnNewEstimate;
        public OnlyBackupTask()
        {
            MainTask = new Task<int>(DoBackup);
        }

        public int DoBackup()
        {
            try
            {
                // Both numbers start at zero here; each later progress report calls it again with
                // 100 and the current percent.
                OnSetupProgressBar.Invoke(this, Location.GetLocalizedString("#CreateDbBackup"), 0, 0);

                // Started right before the backup so the elapsed time covers only the backup that
                // Backup_PercentComplete measures against.
                stopwatch = Stopwatch.StartNew();

                // A true result maps to return code 0 and a successful MainTaskFinished, a false
                // one to -1 and a failed one.
                if (Controls.EndControl.CreateBackup(Settings.BackupDbSettings.BackupLocation, Backup_PercentComplete, null))
                {
                    MainTaskComplete = true;
                    MainTaskRunning = false;
                    MainTaskFinished.Invoke(this, true, null, null);
                    return 0;
                }
                MainTaskComplete = false;
                MainTaskRunning = false;
                MainTaskFinished.Invoke(this, false, null, null);
                return -1;
            }
            catch (Exception ex)
            {
                // Any exception, including the NullReferenceException from invoking an event with
                // no subscriber, ends in the same failed state, with the exception handed on to
                // MainTaskFinished.
                Global.WriteErrorLog(Location.GetLocalizedString("#Error_BackupFailed"));
                Global.WriteErrorLog(ex);
                MainTaskComplete = false;
                MainTaskRunning = false;
                MainTaskFinished.Invoke(this, false, null, ex);
                return -1;
            }
        }

        private void Backup_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            try
            {
                OnSetupProgressBar.Invoke(this, Location.GetLocalizedString("#CreateDbBackup"), 100, e.Percent);
                // Linear extrapolation: milliseconds per percent so far times the percent left,
                // turned into seconds. For example 40000 ms at 20 gives 40000 / 20 = 2000, times
                // 80 = 160000, divided by 1000 = 160 seconds; integer division truncates at each
                // step.
                long estimatedSeconds = stopwatch.ElapsedMilliseconds / e.Percent * (100 - e.Percent) / 1000;
                OnNewEstimate.Invoke(this, estimatedSeconds);
            }
            catch (Exception ex)
            {
                // Errors here are only logged, so a failing progress report does not propagate
                // back into the backup call.
                Global.WriteDebugLog(Location.GetLocalizedString("#Error_InvokeNoSubscriber"));
                Global.WriteErrorLog(ex);
            }
        }
    }
}
