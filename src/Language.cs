/*
 * Fixed German texts for missing SQL Server setup files and files not found.
 */
namespace InstallWizard
{
    public static class Language
    {
        public static string SourceNotExist => "Die Installationsdateien des SQL Servers wurden im Update-Pfad nicht gefunden.";
        public static string FilesNotFound => "Dateien nicht gefunden";
    }
}
