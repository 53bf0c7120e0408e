/*
 * Events through which an object drives a progress bar: set it up, change its value, and hide it.
 */
namespace InstallWizard
{
    public interface IUpdatesProgressBar
    {
        event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;
        event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
        event EventHandler.HideProgressBarEventHandler OnHideProgressBar;
    }
}
