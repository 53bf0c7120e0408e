/*
 * Holds the SQL Server choices of the wizard in static properties and turns them into a labelled
 * summary. It also runs a background check of whether the chosen server's files are already in the
 * SqlServer subfolder of the update path. The check task is created unstarted in the static
 * constructor; StartFileCheck starts it, and CheckFolder stores the result in
 * SqlServerAlreadyDownloaded. ChosenSqlServer and UpdatePathSettings.UpdatePathLocation are read
 * when the task runs, not when it is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace InstallWizard.Settings {
    public class SqlServerInstallSettings {
        public static bool InstallSqlServer { get; set; }
        public static bool SqlServerAlreadyDownloaded { get; set; }

        internal static SoftwareInformation ChosenSqlServer { get; set; }

        public static string ImagePath { get; set; }

        public static string InstanceName { get; set; }

        internal static string SaPassword { get; set; }

        public static int Port { get; set; }

        internal static Task<bool> FileCheckTask;

        static SqlServerInstallSettings() {
            // Created but not started, so CheckFolder runs only after StartFileCheck is called. A
            // Task runs at most once, so a later change of the chosen server is not checked again.
            FileCheckTask = new Task<bool>(CheckFolder);
        }

        public static Dictionary<string, string> ToDict() {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("SqlServer", ChosenSqlServer.DisplayName);
            d.Add("Instance Name", InstanceName);
            d.Add("Login Type", "Mixed Windows/Sql");
            // ChosenSqlServer and SaPassword must be set before this runs. The password appears as
            // a run of Global.DefaultPasswordChar of equal length, so an 8-character password
            // gives 8 mask characters.
            d.Add("Password", "".PadLeft(SaPassword.Length, Global.DefaultPasswordChar));
            d.Add("Port", Port.ToString());
            return d;
        }

        public override string ToString() {
            Dictionary<string, string> d = ToDict();

            return string.Join(Environment.NewLine, "SQL Server Configuration:", ToolBox.GetString(d));
        }

        /// <summary>
        /// A second call while the check is queued, running or after it has succeeded does nothing. A
        /// faulted or canceled task is not skipped, and Start then throws.
        /// </summary>
        internal static void StartFileCheck() {
            if (FileCheckTask.Status == TaskStatus.WaitingToRun || FileCheckTask.Status == TaskStatus.Running || FileCheckTask.Status == TaskStatus.RanToCompletion) {
                return;
            }
            FileCheckTask.Start();
        }




        internal static bool CheckFolder() {
            bool ret = false;
            // With no chosen server, or with a Files list that is null or empty, the check reports
            // false without looking at the disk.
            if (ChosenSqlServer == null || !((ChosenSqlServer.Files?.Count ?? 0) > 0)) {
                ret = false;
            } else {
                ret = FileInformation.CheckFolder(ChosenSqlServer, Path.Combine(UpdatePathSettings.UpdatePathLocation, "SqlServer"));
            }

            // The result is also written to the shared flag, so readers of
            // SqlServerAlreadyDownloaded see it once the task has finished.
            SqlServerAlreadyDownloaded = ret;
            return ret;
        }



    }
}
