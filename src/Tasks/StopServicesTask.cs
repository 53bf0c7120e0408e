/*
 * Stops a set of services in parallel by handing the work to the child tasks in ServiceTasks,
 * which must be assigned before MainTask runs. StopServices attaches a completion handler to every
 * child and starts each child's MainTask, then returns 0 without waiting. Service_MainTaskFinished
 * advances the progress bar once per child and counts finishes in a shared field. When the count
 * equals the number of children, this task reports success through MainTaskFinished.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InstallWizard.Tasks
{
    public class StopServicesTask : ITask, IUpdatesProgressBar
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

        private List<ITask> serviceTasks;
        public List<ITask> ServiceTasks
        {
            get
            {
                return serviceTasks;
            }
            set
            {
                serviceTasks = value;
            }
        }

        public StopServicesTask()
        {
            TaskDisplayName = "Stopping Services . . .";
            DownloadComplete = true;

            finished = 0;

            // Starting MainTask only launches the children; this task's real completion is
            // signalled later by Service_MainTaskFinished.
            MainTask = new Task<int>(StopServices);
        }

        public int StopServices()
        {
            try
            {
                Global.WriteDebugLog("Stopping OGA services . . .");
                MainTaskRunning = true;

                // The counter is reset so that finishes from an earlier run do not count toward
                // this one.
                finished = 0;

                // Handlers are attached before any child starts, so even a child that finishes
                // immediately is counted. If ServiceTasks is null, this line throws, and the catch
                // returns -1.
                ServiceTasks.ForEach(x => x.MainTaskFinished += Service_MainTaskFinished);

                ServiceTasks.ForEach(x => x.MainTask.Start());

                return 0;
            }
            catch (Exception e)
            {
                Global.WriteErrorLog(e);
                return -1;
            }
        }

        private int finished;

        private void Service_MainTaskFinished(ITask sender, bool? result, string customText = null, object tag = null)
        {
            // The child's result is never inspected, so a child that reports false still advances
            // the bar and counts toward completion.
            OnAdjustProgressBarValue.Invoke(this, 1, null, null);

            // Fires exactly once, when the count reaches ServiceTasks.Count; with an empty list it
            // never fires. Children finish on their own threads, so the count goes up atomically.
            if (System.Threading.Interlocked.Increment(ref finished) == ServiceTasks.Count)
            {
                MainTaskFinished.Invoke(this, true, null);
                MainTaskRunning = false;
                MainTaskComplete = true;
            }
        }
    }
}
