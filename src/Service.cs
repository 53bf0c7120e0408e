/*
 * Pairs a base path and a sub path for one service endpoint.
 */
namespace InstallWizard
{
    public class Service
    {
        public string BasePath { get; set; }
        public string SubPath { get; set; }
    }
}
