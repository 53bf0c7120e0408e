namespace InstallWizard.IO
{
    public static class UpdateProgressBarState
    {
        /// <summary>Status text once a step is done and the next one follows.</summary>
        public static string NextTask => "Waiting for the next step";
    }
}
