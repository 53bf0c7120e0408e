// Plain stand-in for the maker's product SDK (database layer, licence import, SDK settings,
// users). The real SDK works on a SQL Server database, which is not here: the database calls
// throw NotSupportedException, and License.Import refuses, like the licence server.
using System;

namespace AMTANGEE
{
    public static class DB
    {
        private static NotSupportedException NoDatabase() =>
            new NotSupportedException("The product SDK's database layer is a stand-in in this build.");

        public static void Open(string connectionString) => throw NoDatabase();
        public static void Open(string server, string database) => throw NoDatabase();
        public static void Open(string server, string database, string user, string password) => throw NoDatabase();
        public static void Close() { }
        public static void Create(string server, string database, SDK.IProgressForm progress) => throw NoDatabase();
        public static void Create(string server, string database, string user, string password, SDK.IProgressForm progress) => throw NoDatabase();
        public static string EncryptPassword(string plain) => throw NoDatabase();
    }
}

namespace AMTANGEE.SDK
{
    public interface IProgressForm
    {
        string Text { get; set; }
        string Caption { get; set; }
        int Minimum { get; set; }
        int Maximum { get; set; }
        int Position { get; set; }
        void Hide();
        void Show();
        void ShowAlways();
    }

    public static class License
    {
        /// <summary>Refuses every licence file.</summary>
        public static bool Import(byte[] licenseFile) => false;
    }

    public static class Global
    {
        public enum LogLevels { Debug }

        public static string LogDirectory { get; set; }
        public static LogLevels LogLevel { get; set; }
        public static bool DoNotCheckRights { get; set; }
        public static Locations.Location OwnLocation { get; } = new Locations.Location();
    }
}

namespace AMTANGEE.SDK.Locations
{
    public class Location
    {
        public Guid Guid { get; set; }
        public Guid LicenseGuid { get; set; }
    }
}

namespace AMTANGEE.SDK.Users
{
    public class User
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }

        public void Save() => throw new NotSupportedException("The product SDK's database layer is a stand-in in this build.");
    }
}
