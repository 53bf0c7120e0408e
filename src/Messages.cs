/*
 * Fixed German status texts for update steps: checking file updates, validating data, starting the
 * update, connecting to the database and importing a licence.
 */
namespace InstallWizard
{
    public static class Messages
    {
        public static string CheckFileUpatesTxt => "Prüfe Dateiaktualisierungen";
        public static string ValidatingTxt => "Überprüfe Daten";
        public static string InitializeUpdateProcessTxt => "Initialisiere Updatevorgang";
        public static string ConnectingTxt => "Verbinde mit Datenbank";
        public static string ImportingLicenseTxt => "Importiere Lizenz";
    }
}
