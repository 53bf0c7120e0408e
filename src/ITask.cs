using System.Threading.Tasks;

namespace InstallWizard
{
    /// <summary>
    /// An install step with a download phase and a main phase, each reporting when it is finished.
    /// </summary>
    public interface ITask : IUpdatesProgressBar
    {
        string TaskDisplayName { get; set; }
        ITask NextTask { get; set; }

        Task DownloadTask { get; }
        bool DownloadComplete { get; }
        bool DownloadRunning { get; }
        event EventHandler.TaskFinished DownloadFinished;

        Task<int> MainTask { get; }
        bool MainTaskComplete { get; }
        bool MainTaskRunning { get; }
        event EventHandler.TaskFinished MainTaskFinished;
    }
}
