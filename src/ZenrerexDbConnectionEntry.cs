using Microsoft.Win32;

namespace InstallWizard
{
    /// <summary>
    /// The database connection stored in a registry key, read from the values that
    /// ToolBox.CheckDbEntryForZenrerexConnection checks.
    /// </summary>
    public class ZenrerexDbConnectionEntry
    {
        public string Database { get; }
        public string Hostname { get; }
        public string Username { get; }
        public string Password { get; }
        public int TrustedConnection { get; }

        public ZenrerexDbConnectionEntry(RegistryKey key)
        {
            Database = (string)key.GetValue("Database", null);
            Hostname = (string)key.GetValue("Hostname", null);
            Username = (string)key.GetValue("Username", null);
            Password = (string)key.GetValue("Password", null);
            TrustedConnection = key.GetValue("TrustedConnection", null) as int? ?? 0;
        }
    }
}
