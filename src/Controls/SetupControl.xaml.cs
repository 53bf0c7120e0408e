using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using InstallWizard.Settings;
using InstallWizard.Tasks;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for SetupControl.xaml
    /// </summary>
    public partial class SetupControl : UserControl, IPageControl, IDelayedContinue
    {
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;
        public string Title => "Abschluss";
        public string Headline => Title;

        EventHandler.CanContinueEventHandler _onCanContinue = (_, __) => { };
        public event EventHandler.CanContinueEventHandler OnCanContinue
        {
            add { _onCanContinue += value; }
            remove { _onCanContinue -= value; }
        }

        private bool _started;

        public SetupControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The installation runs once, on the first visit.
        /// </summary>
        public void Activate()
        {
            if (_started)
                return;
            _started = true;
            RunTasks();
        }

        /// <summary>
        /// One task per choice made, in the order their main steps run: the SQL Server before the
        /// database on it, the backup before the database update, and the services last.
        /// </summary>
        private static List<ITask> CreateTasks()
        {
            var tasks = new List<ITask>();
            if (SqlServerInstallSettings.InstallSqlServer)
                tasks.Add(new SqlServerTask());
            tasks.Add(new UpdatePathTask());
            if (CreateDbSettings.CreateDatabase)
                tasks.Add(new CreateDbTask());
            if (!Global.UpdatepathOnly && !CreateDbSettings.CreateDatabase && BackupDbSettings.NeedsDbUpdate && BackupDbSettings.CreateBackup
                && !BackupDbSettings.BackupCreated && !BackupDbSettings.AlreadyBackedUp)
                tasks.Add(new BackupDbTask());
            if (!Global.UpdatepathOnly && !CreateDbSettings.CreateDatabase && BackupDbSettings.NeedsDbUpdate)
                tasks.Add(new PrepareUpdateTask());
            var services = (Global.UpdatepathOnly ? new List<SoftwareInformation>() : Global.ServicesToUpdate)
                .Concat(Global.ServicesToInstall ?? new List<SoftwareInformation>()).Distinct();
            tasks.AddRange(services.Select(x => new ServiceTask(x)));
            return tasks;
        }

        /// <summary>
        /// The update path is downloaded and extracted first, because the other packages are
        /// extracted into it; then the other downloads run side by side, and the main steps one
        /// after the other. The first failure stops the steps after it.
        /// </summary>
        private async void RunTasks()
        {
            bool success = false;
            try
            {
                // While the page title is "Abschluss" the window refuses to close.
                PageContainer.ThisPage.Title = Title;

                var tasks = CreateTasks();
                foreach (var task in tasks)
                    SpTasks.Children.Add(new TaskControl(task) { Margin = new Thickness(0, 10, 0, 0) });

                success = await RunDownload(tasks.OfType<UpdatePathTask>().First())
                          && (await Task.WhenAll(tasks.Where(x => !(x is UpdatePathTask)).Select(RunDownload))).All(x => x);

                foreach (var task in tasks)
                    if (!(success = success && await RunMain(task)))
                        break;
            }
            catch (System.Exception ex)
            {
                Global.WriteErrorLog(ex);
                success = false;
            }

            Global.WriteDebugLog("Installation finished: " + success);
            TbStatus.Text = success ? "Die Installation ist abgeschlossen." : "Die Installation ist fehlgeschlagen. Details stehen in der Protokolldatei.";
            PageContainer.ThisPage.Title = "";
            if (!success)
                PageContainer.NextPage = ToolBox.CreateErrorPage(TbStatus.Text);
            _onCanContinue(this, true);
        }

        private static Task<bool> RunDownload(ITask task)
        {
            if (task.DownloadTask == null)
                return Task.FromResult(true);
            var finished = new TaskCompletionSource<bool>();
            task.DownloadFinished += (sender, result, customText, tag) => finished.TrySetResult(result ?? false);
            task.DownloadTask.Start();
            task.DownloadTask.ContinueWith(x => { Global.WriteErrorLog(x.Exception); finished.TrySetResult(false); }, TaskContinuationOptions.OnlyOnFaulted);
            return finished.Task;
        }

        /// <summary>
        /// The task's own finish event decides; a task that ends without raising it succeeded
        /// when it returned 0.
        /// </summary>
        private static async Task<bool> RunMain(ITask task)
        {
            if (task.MainTask == null)
                return true;
            var finished = new TaskCompletionSource<bool>();
            task.MainTaskFinished += (sender, result, customText, tag) => finished.TrySetResult(result ?? false);
            task.MainTask.Start();
            int code = await task.MainTask;
            return finished.Task.IsCompleted ? finished.Task.Result : code == 0;
        }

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
