/*
 * Stops one Windows service as a deferred Task<int> and reports the outcome through
 * MainTaskFinished. The constructor sets the service through the ServiceController property, which
 * also copies its display name into TaskDisplayName, then wraps StopService in an unstarted task
 * that the caller must start. StopService returns 0 on success and -1 on any exception.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace InstallWizard.Tasks
{
    public class StopAServiceTask : ITask, IUpdatesProgressBar
    {
        public string TaskDisplayName { get; set; }
        public ITask NextTask { get; set; }
        public Task DownloadTask { get; private set; }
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

        private ServiceController serviceController;
        public ServiceController ServiceController
        {
            get => serviceController;
            // DisplayName is read at once, so assigning null throws here and the task name follows
            // each new service.
            set
            {
                serviceController = value;
                TaskDisplayName = serviceController.DisplayName;
            }
        }


        public StopAServiceTask(ServiceController service)
        {
            ServiceController = service;
            MainTask = new Task<int>(StopService);
        }

        public int StopService()
        {
            try
            {
                MainTaskRunning = true;

                OnSetupProgressBar.Invoke(this, Location.GetLocalizedString("#StopService"), 0, 0);
                // The value 30 is passed on as given; any exception thrown while stopping goes to
                // the catch below.
                ToolBox.StopService(ServiceController, 30);

                // The event fires before MainTaskRunning and MainTaskComplete change, so handlers
                // still see the task as running and not complete.
                MainTaskFinished.Invoke(this, true, Location.GetLocalizedString("#ServiceStopped"), null);

                MainTaskRunning = false;
                MainTaskComplete = true;
                return 0;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                MainTaskComplete = false;
                MainTaskRunning = false;
                // Unlike the success path, no message or exception is passed, so the error details
                // are only in the log.
                MainTaskFinished.Invoke(this, false, null, null);
                return -1;
            }
        }
    }
}
