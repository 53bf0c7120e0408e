using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;
using System.Data;

namespace InstallWizard.Settings
{
    /// <summary>
    /// Builds the final summary of the chosen settings as nested dictionaries, HTML, plain text or
    /// XML.
    /// </summary>
    class AllSettings
    {
        /// <summary>
        /// Saves a summary of all settings to an HTML table in the specified path.
        /// </summary>
        /// <param name="fileName">Where to save the finished HTML file.</param>
        /// <returns>Whether it worked</returns>
        public static bool ToHtml(string fileName)
        {
            // Null or empty output means the summary could not be built, and no file is written.
            var output = ToHtml();
            if (output == null || output.Length == 0)
                return false;
            try
            {
                File.WriteAllText(fileName, output);
                return true;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error saving summary to HTML file");
                Global.WriteErrorLog(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates a summary of all settings in the form of an HTML table.
        /// </summary>
        public static string ToHtml()
        {
            try
            {
                var dict = ToDict();
                if (dict == null || dict.Count == 0)
                    return null;
                // Any missing or empty template aborts the whole summary with null rather than
                // producing partial HTML.
                var mainTemplate = ToolBox.ReadResource("Templates/HtmlSummaryWhite.html");
                if (mainTemplate == null || mainTemplate.Length == 0)
                    return null;
                var headerTemplate = ToolBox.ReadResource("Templates/HtmlSummaryTableHeader.html");
                if (headerTemplate == null || headerTemplate.Length == 0)
                    return null;
                var valueTemplate = ToolBox.ReadResource("Templates/HtmlSummaryValuePositive.html");
                if (valueTemplate == null || valueTemplate.Length == 0)
                    return null;
                var noValueTemplate = ToolBox.ReadResource("Templates/HtmlSummaryValueNegative.html");
                if (noValueTemplate == null || noValueTemplate.Length == 0)
                    return null;
                var valueRowTemplate = ToolBox.ReadResource("Templates/HtmlSummaryValueRow.html");
                if (valueRowTemplate == null || valueRowTemplate.Length == 0)
                    return null;
                List<string> parts = new List<string>();
                foreach (var pair in dict)
                {
                    string currentHeader;
                    string valueSource;
                    if (pair.Value == null || pair.Value.Count == 0)
                        continue;
                    // Sections whose values are all blank, such as the service lists built by
                    // GetServiceDict, take the positive value template as their wrapper and the
                    // row template for each entry. Any section with at least one non-blank value
                    // takes the table header template, with the negative template for each row.
                    if (pair.Value.Values.All(x => string.IsNullOrWhiteSpace(x)))
                    {
                        currentHeader = valueTemplate;
                        valueSource = valueRowTemplate;
                    }
                    else
                    {
                        currentHeader = headerTemplate;
                        valueSource = noValueTemplate;
                    }
                    // Rows within a section are joined by newlines, and a null value prints as
                    // empty.
                    parts.Add(currentHeader
                        .Replace("%HEADER%", pair.Key)
                        .Replace("%VALUES%", string.Join(Environment.NewLine, pair.Value.Select(x => valueSource.Replace("%HEADER%", x.Key).Replace("%VALUE%", x.Value ?? "")).ToArray()))
                        );
                }
                // If every section was skipped, nothing is rendered, and ToHtml(fileName) then
                // returns false without writing a file.
                if (parts.Count == 0)
                    return null;
                // The status shows local time, e.g. at 14:05 it reads "14:05 Uhr und somit
                // erfolgreich beendet". Sections are separated by an empty dummy table row.
                return mainTemplate
                    .Replace("%STATUSMESSAGE%", DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture) + " Uhr und somit erfolgreich beendet")
                    .Replace("%CONTENT%", string.Join(Environment.NewLine + "<tr class=\"dummy\"><td></td><td></td></tr>" + Environment.NewLine, parts.ToArray()));
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error creating HTML summary");
                Global.WriteErrorLog(ex);
                return null;
            }
        }

        /// <summary>
        /// Saves all settings to a dictionary and returns the result
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> ToDict()
        {
            // Keys must be unique, because Add throws on a duplicate. Installed services skip
            // those already listed for update, so no component appears in both sections. The
            // backup section needs a full run, no new database, a pending update and an enabled
            // backup.
            Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>();
            //Datenbank erstellen
            if (CreateDbSettings.CreateDatabase)
                dict.Add("Datenbank erstellen", CreateDbSettings.ToDict());
            //Pfadupdates
            dict.Add("Updatepath", UpdatePathSettings.ToDict());
            //SQL Server installieren
            if (SqlServerInstallSettings.InstallSqlServer)
                dict.Add("SQL Server neu installieren", SqlServerInstallSettings.ToDict());
            else if (!Global.UpdatepathOnly && Global.SqlConnection != null)
                dict.Add("SQL-Verbindung", SqlConnectionSettings.ToDict());
            //Backup erstellen, wenn notwendig (Pfadupdatepaketinstallation ausgenommen)
            if (!Global.UpdatepathOnly && !CreateDbSettings.CreateDatabase && BackupDbSettings.NeedsDbUpdate && BackupDbSettings.CreateBackup)
                dict.Add("Backup", BackupDbSettings.ToDict());
            //Zu aktualisierende Softwarekomponenten (Pfadupdatepaketinstallation ausgenommen)
            if (!Global.UpdatepathOnly && Global.ServicesToUpdate != null && Global.ServicesToUpdate.Count > 0)
                dict.Add("Software, die aktualisiert wird", GetServiceDict(Global.ServicesToUpdate));
            //Installierte Softwarekomponenten
            if (Global.ServicesToInstall != null && Global.ServicesToInstall.Count > 0)
                dict.Add(Global.UpdatepathOnly ? "Software, deren Programmdateien hinzugefügt werden" : "Software, die neu installiert wird", GetServiceDict(Global.ServicesToInstall.Where(x => !(Global.ServicesToUpdate?.Contains(x) ?? false))));
            //Web-Client installieren (Pfadupdatepaketinstallation ausgenommen)
            if (!Global.UpdatepathOnly && WebClientSettings.InstallWebClient)
                dict.Add("Web-Client", WebClientSettings.ToDict());
            return dict;
        }

        private static Dictionary<string, string> GetServiceDict(IEnumerable<SoftwareInformation> softwareInformation)
        {
            var dict = new Dictionary<string, string>();
            // Count() enumerates the sequence once before the loop, so a deferred Where filter
            // runs twice. Add throws on a duplicate or null DisplayName; ToHtml() catches that and
            // returns null.
            if (softwareInformation == null || softwareInformation.Count() <= 0)
                return dict;
            foreach (var item in softwareInformation)
                dict.Add(item.DisplayName, "");
            return dict;
        }

        /// <summary>
        /// Returns a string summarizing all set settings in a text file.
        /// </summary>
        public override string ToString()
        {
            // string.Join calls ToString on each component object, and a blank line separates the
            // sections.
            List<object> components = new List<object>();
            components.Add(new UpdatePathSettings());
            if (CreateDbSettings.CreateDatabase)
                components.Add(new CreateDbSettings());
            if (SqlServerInstallSettings.InstallSqlServer)
                components.Add(new SqlServerInstallSettings());
            else if (!Global.UpdatepathOnly)
                components.Add(new SqlConnectionSettings());
            if (!Global.UpdatepathOnly && !CreateDbSettings.CreateDatabase && BackupDbSettings.NeedsDbUpdate && BackupDbSettings.CreateBackup)
                components.Add(new BackupDbSettings());
            if (!Global.UpdatepathOnly && (Global.ServicesToUpdate?.Count ?? 0) > 0)
                components.Add(ServicesToUpdate());
            if ((Global.ServicesToInstall?.Count ?? 0) > 0)
                components.Add(ServicesToInstall());
            if (WebClientSettings.InstallWebClient)
                components.Add(new WebClientSettings());
            return string.Join(Environment.NewLine + Environment.NewLine, components);
        }

        public static string ServicesToUpdate()
        {
            // Heading first, then one tab-indented name per line, e.g. "Software, die aktualisiert
            // wird", newline, tab, "A", newline, tab, "B". Global.ServicesToUpdate must be
            // non-null here.
            var parts = new List<string> { "Software, die aktualisiert wird" };
            parts.AddRange(Global.ServicesToUpdate.Select(x => x.DisplayName));
            return string.Join(Environment.NewLine + "\t", parts);
        }
        public static string ServicesToInstall()
        {
            // Same layout as ServicesToUpdate. The heading depends on UpdatepathOnly, and
            // Global.ServicesToInstall must be non-null.
            var parts = new List<string>() { Global.UpdatepathOnly ? "Software, deren Programmdateien hinzugefügt werden" : "Software, die neu installiert wird" };
            parts.AddRange(Global.ServicesToInstall.Select(x => x.DisplayName));
            return string.Join(Environment.NewLine + "\t", parts);
        }

        ///<summary>
        /// Writes all settings as a configuration string to a file.
        /// </summary>
        /// <param name="path">Where to save file.</param>
        /// <returns>Boolean if setup files has been written to the file successfully.</returns>
        public static bool ToTxt(string path = "InstallSettings.txt")
        {
            try
            {
                // The default relative path resolves against the process's current directory.
                var output = (new AllSettings()).ToString();
                if (output.Length <= 0)
                    return false;
                File.WriteAllText(path, output);
                return true;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error saving summary to text file");
                Global.WriteErrorLog(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes all settings as a configuration string to a file.
        /// </summary>
        /// <param name="path">Where to save file.</param>
        /// <returns>Boolean if setup files has been written to the file successfully.</returns>
        public bool ToXml(string path = "InstallSettings.xml")
        {
            try
            {
                // The whole text summary is serialized as one string element, not as structured
                // settings.
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(string));
                TextWriter writer = new StreamWriter(path);
                x.Serialize(writer, ToString());
                writer.Close();
                return true;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error saving summary to XML file");
                Global.WriteErrorLog(ex);
                return false;
            }
        }

    }
    public class BackupDbSettings
    {
        /// <summary>
        /// Starts true so a backup stays possible until CheckIfDbIsOld has run and decided
        /// otherwise.
        /// </summary>
        internal static bool NeedsDbUpdate = true;

        private static bool createBackup;
        /// <summary>
        /// Whether database backup should be made prior to updating
        /// </summary>
        public static bool CreateBackup { get { return createBackup; } set { createBackup = value; } }

        /// <summary>
        /// File path where the backup should be made
        /// </summary>
        public static string BackupLocation { get; set; }

        /// <summary>
        /// Shows whether a backup was already created (if it fails, you can just skip all steps up to then and try again)
        /// </summary>
        public static bool BackupCreated { get; set; } = false;

        /// <summary>
        /// Shows whether there had already been a backup of this step before (in which case it's skipped in retries)
        /// </summary>
        public static bool AlreadyBackedUp { get; set; } = false;

        /// <summary>
        /// Saves all settings to a dictionary and returns the result
        /// </summary>
        public static Dictionary<string, string> ToDict()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("Backup erstellt", BackupCreated ? "Ja" : "Nein");
            // The path is shown only for a backup made in this run. "Already present" appears only
            // when no backup was made now.
            if (BackupCreated)
                dict.Add("Pfad zum Backup", BackupLocation);
            else if (AlreadyBackedUp)
                dict.Add("Backup bereits vorhanden", "Ja");
            return dict;
        }

        public override string ToString()
        {
            var dict = ToDict();
            return string.Join(Environment.NewLine, new string[] { "Backup", ToolBox.GetString(dict) });
        }

        public static string CurrentDbVersion()
        {
            try
            {
                Global.WriteDebugLog("CurrentDbVersion");
                // Reuses the shared connection unless it is missing or closed. A newly opened
                // connection replaces Global.SqlConnection for later callers.
                if (Global.SqlConnection == null || Global.SqlConnection.State == ConnectionState.Closed)
                {
                    try
                    {
                        Global.SqlConnection = new SqlConnection(ToolBox.BuildConnectionString());
                        Global.SqlConnection.Open();
                    }
                    catch (Exception ex) // If named database doesn't exist, user doesn't have access to it or isn't user, or server doesn't exist (because previous steps failed)
                    {
                        Global.WriteDebugLog("Datenbankverbindung konnte nicht hergestellt werden");
                        Global.WriteErrorLog(ex);
                        return null;
                    }
                }
                var cmd = new SqlCommand("SELECT TOP 1 [Version] FROM [DatabaseVersion]", Global.SqlConnection);
                var result = cmd.ExecuteScalar();
                Global.WriteDebugLog("Db-Version: " + result?.ToString());
                // ExecuteScalar gives null when there are no rows and DBNull for a NULL column.
                // Both, and any non-string column type, end up as null.
                if (result is string)
                    return (string)result;
                return null;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("Error getting current database version.");
                Global.WriteErrorLog(ex);
                return null;
            }
        }


        public static bool? CheckIfDbIsOld()
        {
            // A new database or a fresh SQL Server install has nothing to update, so the flag is
            // cleared and false is returned. The assignment expression yields the value just
            // stored.
            if (CreateDbSettings.CreateDatabase || SqlServerInstallSettings.InstallSqlServer)
                return NeedsDbUpdate = false;
            string currentDbVersion = CurrentDbVersion();
            // An unreadable version also clears NeedsDbUpdate, so no backup is planned. It returns
            // null so callers can tell "unknown" from "up to date".
            if (currentDbVersion == null)
            {
                NeedsDbUpdate = false;
                return null;
            }
            // NeedsDbUpdate becomes true only when CompareVersions returns exactly 1 for the
            // package version against the database version.
            int comparison = Extensions.CompareVersions(UpdatePathSettings.Software.Version, currentDbVersion);
            return NeedsDbUpdate = (comparison == 1);
        }
    }

    public class CreateDbSettings
    {
        /// <summary>
        /// Whether a new database should be created.
        /// </summary>
        public static bool CreateDatabase { get; set; }
        /// <summary>
        /// What name should be used for the new database
        /// </summary>
        public static string DesiredDatabaseName { get; set; }
        /// <summary>
        /// Whether a user should be created that only has db_owner rights to this database.
        /// </summary>
        public static bool CreateUserForDatabase { get; set; }
        /// <summary>
        /// Name for the new User
        /// </summary>
        public static string DbUserUsername { get; set; }
        /// <summary>
        /// Password for the new User
        /// </summary>
        public static string DbUserPassword { get; set; }
        /// <summary>
        /// Informations about the skripts for the new Database.
        /// </summary>
        public static SoftwareInformation Skripts { get; set; }

        /// <summary>
        /// Saves all settings to a dictionary and returns the result
        /// </summary>
        public static Dictionary<string, string> ToDict()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("Datenbankname", DesiredDatabaseName);
            dict.Add("Neuen Benutzer für die Datenbank erstellen", CreateUserForDatabase ? "Ja" : "Nein");
            if (CreateUserForDatabase)
            {
                dict.Add("Benutzername des neuen Benutzers", DbUserUsername);
                // The mask matches the password length, e.g. an 8-character password shows 8
                // DefaultPasswordChar. DbUserPassword must be non-null whenever
                // CreateUserForDatabase is set.
                dict.Add("Passwort", "".PadLeft(DbUserPassword.Length, Global.DefaultPasswordChar));
            }
            return dict;
        }

        public override string ToString()
        {
            if (!CreateDatabase)
                return "";
            var dict = ToDict();
            return string.Join(Environment.NewLine, new string[] { "Datenbank erstellen", ToolBox.GetString(dict) });
        }
    }

    public class RegisterLoginSettings
    {
        /// <summary>
        /// To force a specific registration key
        /// </summary>
        public static string RegistrationKey { get; set; }
        /// <summary>
        /// To force a specific username
        /// </summary>
        public static string Username { get; set; }
    }

    public class SqlConnectionSettings
    {
        /// <summary>
        /// What server the database is on.
        /// </summary>
        public static string DataSource { get; set; }
        /// <summary>
        /// What database should be used on that server
        /// </summary>
        public static string InitialCatalog { get; set; }
        /// <summary>
        /// What user should be used for the connection. Not required if IntegratedSecurity is set to true.
        /// </summary>
        public static string UserName { get; set; } = "sa";
        /// <summary>
        /// What password should be used for the connection. Not required if IntegratedSecurity is set to true.
        /// </summary>
        public static string Password { get; set; }
        /// <summary>
        /// Whether the current user of this process should be able to connect.
        /// </summary>
        public static bool IntegratedSecurity { get; set; } = false;
        /// <summary>
        /// Internal GUID generated from the others, to be able to determine if other current-version services are installed
        /// </summary>
        internal static Guid OwnLocation { get; set; }

        public static void SetInRegistry()
        {
            // Without both server and database there is nothing usable to store, so the registry
            // stays untouched.
            if (string.IsNullOrWhiteSpace(DataSource) || string.IsNullOrWhiteSpace(InitialCatalog))
                return;
            // The same values go to both the current-user and the machine-wide hive, and
            // CreateSubKey opens the key if it already exists. Writing under LocalMachine normally
            // needs administrative rights.
            var keys = new RegistryKey[] {
                Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENREREX AG"),
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENREREX AG")
            };
            foreach (var key in keys)
            using (key)
            {
                //Current release
                key.SetValue(@"InitialCatalog", InitialCatalog, RegistryValueKind.String);
                key.SetValue(@"DataSource", DataSource, RegistryValueKind.String);
                // RegistryKey.SetValue rejects null, so Password and UserName must be set even
                // with integrated security.
                key.SetValue(@"Password", Password, RegistryValueKind.String);
                key.SetValue(@"UserName", UserName, RegistryValueKind.String);
                //Compatibility
                key.SetValue(@"IntegratedSecurity", IntegratedSecurity ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Saves all settings to a dictionary and returns the result
        /// </summary>
        public static Dictionary<string, string> ToDict()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("Server", DataSource);
            dict.Add("Datenbankname", InitialCatalog);
            if (IntegratedSecurity)
                dict.Add("Anmeldung", "Windows-Authentifizierung");
            else
            {
                dict.Add("Anmeldung", "Benutzername und Passwort");
                dict.Add("Benutzername", UserName);
                // The mask matches the password length. Password must be non-null whenever
                // integrated security is off.
                dict.Add("Passwort", "".PadLeft(Password.Length, Global.DefaultPasswordChar));
            }

            return dict;
        }

        public override string ToString()
        {
            var dict = ToDict();
            return string.Join(Environment.NewLine, new string[] { "SQL-Verbindung", ToolBox.GetString(dict) });
        }
    }
}
