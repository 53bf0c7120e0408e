namespace InstallWizard
{
    /// <summary>
    /// A page that enables Next only once it raises OnCanContinue.
    /// </summary>
    public interface IDelayedContinue
    {
        event EventHandler.CanContinueEventHandler OnCanContinue;
    }
}
