/*
 * Fixed German texts for the SQL Server install settings page and the licence page: labels,
 * validation messages for the instance name, port and password, and prompts for an existing
 * instance or a port already in use.
 */
namespace InstallWizard
{
    /// <summary>
    /// Texts of the SQL Server settings page and the licence page.
    /// </summary>
    public static class Resources
    {
        public static string General_LicenseTextTitle => "Lizenzbedingungen";
        public static string General_MicrosoftSoftwareLicenseTerms => "Die Microsoft-Software-Lizenzbedingungen";
        public static string General_IHaveReadAndAcceptTheseTerms => "Ich habe die Lizenzbedingungen gelesen und akzeptiere sie.";
        public static string General_NoIDoNotAcceptTheseTerms => "Nein, ich akzeptiere die Lizenzbedingungen nicht.";
        public static string SqlServer_InstallSettings => "SQL Server installieren";
        public static string SqlServer_InstanceNameLabel => "Instanzname";
        public static string SqlServer_InstanceNameTooLong => "Der Name darf höchstens 16 Zeichen lang sein.";
        public static string SqlServer_InstanceNameInvalidCharacters => "Der Name enthält ungültige Zeichen.";
        /// <summary>
        /// Holds a {0} placeholder, so it has to be formatted with the offending words before it is
        /// shown; shown as is, the braces appear literally.
        /// </summary>
        public static string SqlServer_InstanceNameContainsSpecialKeyword => "Der Name enthält reservierte Wörter: {0}";
        public static string SqlServer_PortLabel => "Port";
        public static string SqlServer_PortMustBeANumber => "Der Port muss eine Zahl sein.";
        /// <summary>
        /// States the inclusive range 1 to 65535, which is every TCP port number except 0.
        /// </summary>
        public static string SqlServer_PortMustBeBetween1And65535 => "Der Port muss zwischen 1 und 65535 liegen.";
        public static string SqlServer_PortAlreadyOccupied => "Der Port ist bereits belegt.";
        public static string PasswordLabel => "Passwort";
        public static string PasswordConfirmationError => "Die Passwörter stimmen nicht überein.";
        /// <summary>
        /// Together with PasswordLength128Error, this states the allowed length: 8 to 128
        /// characters inclusive.
        /// </summary>
        public static string PasswordLength8Error => "Das Passwort muss mindestens 8 Zeichen lang sein.";
        public static string PasswordLength128Error => "Das Passwort darf höchstens 128 Zeichen lang sein.";
        public static string SqlPasswordError => "Das Passwort muss Groß- und Kleinbuchstaben, Ziffern und Sonderzeichen enthalten.";
        public static string SqlInstanceAlreadyExist => "Eine SQL Server-Instanz mit diesem Namen ist bereits vorhanden.";
        public static string SqlInstanceAlreadyExistTitle => "Instanz vorhanden";
        /// <summary>
        /// Unlike SqlServer_PortAlreadyOccupied, this asks whether to go on anyway, so it fits a
        /// yes/no prompt, with PortIsOccupied as its title.
        /// </summary>
        public static string PortIsOccupiedMessage => "Der Port ist bereits belegt. Möchten Sie trotzdem fortfahren?";
        public static string PortIsOccupied => "Port belegt";
    }
}
