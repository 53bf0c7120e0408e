namespace InstallWizard
{
    /// <summary>
    /// A page that moves the wizard on (or back) by itself.
    /// </summary>
    public interface IForceContinue
    {
        event EventHandler.ForceContinueEventHandler OnForceContinue;
    }
}
