/*
 * Backs up the database on a wizard page, first stopping whichever services from ToolBox are not
 * already stopped. Activate builds one sub-row per running service and hands their tasks to a
 * StopServicesTask shown in TcStopServices. StopTask_MainTaskFinished then starts the
 * OnlyBackupTask in TcBackup; with no running services the backup starts at once. The outcome is
 * stored in Settings.BackupDbSettings.BackupCreated. A backup that fails with an exception puts a
 * DoBackupFailedControl page next in the wizard and raises both continue events.
 */
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows.Controls;
using InstallWizard.Tasks;
using System.Linq;
using System.Threading.Tasks;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for DoBackupDatabaseControl.xaml
    /// </summary>
    public partial class DoBackupDatabaseControl : UserControl, IPageControl, IDelayedContinue, IForceContinue
    {
        private IPageContainer _pageContainer;
        public IPageContainer PageContainer
        {
            get { return _pageContainer; }
            set { _pageContainer = value; }
        }

        public UserControl ThisControl
        {
            get { return this; }
        }

        public string Title
        {
            get { return "Backup configuration"; }
        }

        public string Headline
        {
            get { return Title; }
        }

        /// <summary>
        /// Starts as an empty delegate so it can be raised without a null check even when nobody
        /// has subscribed.
        /// </summary>
        EventHandler.CanContinueEventHandler _onCanContinue = (_, __) => { };
        public event EventHandler.CanContinueEventHandler OnCanContinue
        {
            add { _onCanContinue += value; }
            remove { _onCanContinue -= value; }
        }

        EventHandler.ForceContinueEventHandler _onForceContinue = (_, __) => { };
        public event EventHandler.ForceContinueEventHandler OnForceContinue
        {
            add { _onForceContinue += value; }
            remove { _onForceContinue -= value; }
        }

        /// <summary>
        /// Last smoothed remaining-time estimate in seconds; -1 means no estimate has arrived yet.
        /// </summary>
        private long prevEstimate;

		
        public DoBackupDatabaseControl()
        {
            InitializeComponent();
            prevEstimate = -1;
        }

        public void Activate()
        {
            try
            {
                // Reports the stored result of an earlier backup, so Next stays blocked unless one
                // already succeeded, until this run finishes and reports again.
                _onCanContinue(this, Settings.BackupDbSettings.BackupCreated);

                // Rows of an earlier visit are removed before this visit's rows go in.
                foreach (var row in SpControls.Children.OfType<TaskControl>().Where(x => x.IsSubItem).ToList())
                    SpControls.Children.Remove(row);
                // Cannot update progress of the backup while the services are running
                List<TaskControl> tcs = ToolBox.GetZenrerexServiceControllers().Where(x => x.Status != ServiceControllerStatus.Stopped).OrderByDescending(x => x.DisplayName).Select(x => new TaskControl(new StopAServiceTask(x)) { IsSubItem = true, Margin = new System.Windows.Thickness(19, 10, 0, 0) }).ToList();
                // A fresh task is created on every activation, so the handlers below attach only
                // to this run's instance.
                TcBackup.Task = new OnlyBackupTask();
                TcBackup.Task.MainTaskFinished += BackupTask_MainTaskFinished;
                if (TcBackup.Task is OnlyBackupTask backupTask)
                    backupTask.OnNewEstimate += BackupTask_OnNewEstimate;
                if (tcs == null || tcs.Count == 0)
                {
                    TcStopServices.Visibility = System.Windows.Visibility.Collapsed;
                    TcBackup.Task.MainTask.Start();
                }
                else
                {
                    StopServicesTask stopServicesTasks = new StopServicesTask();
                    stopServicesTasks.ServiceTasks = tcs.Select(x => x.Task).ToList();
                    TcStopServices.Task = stopServicesTasks;
                    // One progress step per service to stop.
                    TcStopServices.ProgressBarMaximum = stopServicesTasks.ServiceTasks?.Count ?? 0;
                    TcStopServices.Visibility = System.Windows.Visibility.Visible;
                    // Each row goes in at index 2, so the descending order is reversed on screen:
                    // with services B and A, B is inserted first, then A at index 2 pushes B down,
                    // leaving A above B.
                    tcs.ForEach(x => SpControls.Children.Insert(2, x));
                    TcStopServices.Task.MainTaskFinished += StopTask_MainTaskFinished;
                    // The backup is not started here; StopTask_MainTaskFinished starts it once
                    // stopping succeeds.
                    TcStopServices.Task.MainTask.Start();
                }
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }
        }

        private void BackupTask_OnNewEstimate(ITask sender, long estimatedSeconds)
        {
            // Invoke runs the update on the UI thread, so successive estimates change prevEstimate
            // one at a time.
            Dispatcher?.Invoke(new Action(() =>
            {
                if (prevEstimate < 0)
                    prevEstimate = estimatedSeconds;
                // Averages the new estimate with the previous smoothed value, truncating: first
                // 120 gives 120, then 60 gives (120+60)/2 = 90.
                var seconds = (prevEstimate + estimatedSeconds) / 2;
                Global.WriteDebugLog("Estimating remaining time of " + seconds.ToString() + " seconds to backup.");
                prevEstimate = seconds;
            }));
        }

        /// <summary>
        /// A null result is treated the same as failure.
        /// </summary>
        private void BackupTask_MainTaskFinished(ITask sender, bool? result, string customText = null, object tag = null)
        {
            Dispatcher?.Invoke(() => TbEstimate.Visibility = System.Windows.Visibility.Collapsed);
            Settings.BackupDbSettings.BackupCreated = result ?? false;
            Exception ex;
            // Only a failure that carries an Exception in tag leads to the failure page; other
            // failures just block continuing.
            if (!(result ?? false) && !((ex = tag as Exception) is null))
            {
                try
                {
                    Dispatcher?.Invoke(() =>
                    {
                        // An existing failure page is reused and only its exception replaced,
                        // which refreshes its detail text.
                        if (PageContainer.NextPage?.PageControl is DoBackupFailedControl noBackupControl)
                            noBackupControl.FirstException = ex;
                        else
                        {
                            // The new page takes over this container's previous and next links, so
                            // it sits between this page and the former next page.
                            PageTemplate pt = new PageTemplate(new DoBackupFailedControl(ex));
                            pt.NextPage = PageContainer.NextPage;
                            pt.PreviousPage = PageContainer.PreviousPage;
                            PageContainer.NextPage = pt;
                        }

                        _onCanContinue(this, true);
                        // Both events are raised with true so the wizard can move on to the
                        // failure page.
                        _onForceContinue(this, true);
                    });
                }
                catch (Exception exc)
                {
                    Global.WriteErrorLog(exc);
                }
            }
            else
                _onCanContinue(this, result ?? false);
        }

        private void StopTask_MainTaskFinished(ITask sender, bool? result, string customText = null, object tag = null)
        {
            // If stopping fails or gives no result, the backup never starts and continuing stays
            // as reported in Activate.
            if (result ?? false)
                TcBackup.Task.MainTask.Start();
        }

        /// <summary>
        /// The page has no user input to validate.
        /// </summary>
        public bool CheckInput()
        {
            return true;
        }

        public async Task<bool> DoYourThing()
        {
            return true;
        }
    }
}
