/*
 * Delegate types for the wizard's events: tasks report finished phases, progress-bar owners set
 * up, change and hide a bar, and pages enable Next or move the wizard on by themselves.
 */
namespace InstallWizard.EventHandler
{
    public delegate void TaskFinished(ITask sender, bool? result, string customText = null, object tag = null);
    public delegate void SetupProgressBarEventHandler(IUpdatesProgressBar sender, string statusText, int maximum = 0, int value = 0);
    public delegate void AdjustProgressBarValueEventHandler(IUpdatesProgressBar sender, int? valueChange, string statusText, int? maximum);
    public delegate void HideProgressBarEventHandler(IUpdatesProgressBar sender);
    public delegate void CanContinueEventHandler(IDelayedContinue sender, bool canContinue);
    public delegate void ForceContinueEventHandler(IForceContinue sender, bool forward);
}
