// Plain stand-in for the maker's product SDK (database layer, licence import, SDK settings,
// users). Its database calls do their plain work with Microsoft.Data.SqlClient against the SQL
// Server the wizard names: Create makes an empty database (the product's own tables cannot be
// had), Open keeps one connection until Close. EncryptPassword protects the password for the
// current Windows user with DPAPI; the product's own clients cannot read it. License.Import
// refuses, like the licence server.
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace AMTANGEE
{
    public static class DB
    {
        private static SqlConnection _connection;

        public static void Open(string connectionString)
        {
            var connection = new SqlConnection(connectionString);
            connection.Open();
            Close();
            _connection = connection;
        }
        public static void Open(string server, string database) => Open(ConnectionString(server, database, null, null));
        public static void Open(string server, string database, string user, string password) => Open(ConnectionString(server, database, user, password));

        public static void Close()
        {
            _connection?.Dispose();
            _connection = null;
        }

        public static void Create(string server, string database, SDK.IProgressForm progress) => Create(server, database, null, null, progress);

        public static void Create(string server, string database, string user, string password, SDK.IProgressForm progress)
        {
            progress.Maximum = 2;
            using (var connection = new SqlConnection(ConnectionString(server, "master", user, password)))
            {
                connection.Open();
                progress.Position = 1;
                using (var command = new SqlCommand("DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name); EXEC (@sql);", connection))
                {
                    command.Parameters.AddWithValue("@name", database);
                    command.ExecuteNonQuery();
                }
            }
            progress.Position = 2;
        }

        public static string EncryptPassword(string plain) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

        /// <summary>Windows authentication when no user is given, else the SQL login.</summary>
        private static string ConnectionString(string server, string database, string user, string password)
        {
            var builder = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, Encrypt = false };
            if (string.IsNullOrEmpty(user))
                builder.IntegratedSecurity = true;
            else
                (builder.UserID, builder.Password) = (user, password);
            return builder.ConnectionString;
        }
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
