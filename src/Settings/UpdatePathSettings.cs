/*
 * Holds the update path choices in static properties and produces a labelled summary of them. It
 * also checks in the background whether the chosen software's files are already in
 * UpdatePathLocation. The check task is created unstarted in the static constructor and is started
 * through StartFileCheck. CheckFolder then sets DownloadUpdatepath to the opposite of what it
 * found.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InstallWizard.Settings {
    public class UpdatePathSettings {
        public static bool DownloadUpdatepath { get; set; }

        internal static SoftwareInformation Software { get; set; }

        public static string UpdatePathLocation { get; set; }

        public static bool CreateShare { get; set; }

        public static bool BackupOldData { get; set; }

        public static string ShareName { get; set; }


        internal static Task<bool> FileCheckTask;

        static UpdatePathSettings() {
            FileCheckTask = new Task<bool>(CheckFolder);
        }

        /// <summary>
        /// Software must be set before this runs, since its DisplayName is read for the first
        /// entry.
        /// </summary>
        public static Dictionary<string, string> ToDict() {
            Dictionary<string, string> d = new Dictionary<string, string>() {
                {"SqlServer", Software.DisplayName },
                {"Path", UpdatePathLocation },
                {"Create Share", CreateShare ? "Yes" : "No" }
            };
            // The share entry is added only when a share is requested. For example, ShareName
            // "Updates" gives "Updates on ", then the name from ToolBox.GetFQDN, then "/Updates/".
            if (CreateShare)
                d.Add("Share URL", ShareName + " on " + ToolBox.GetFQDN() + "/" + ShareName + "/");
            return d;
        }

        public override string ToString() {
            Dictionary<string, string> d = ToDict();

            return string.Join(Environment.NewLine, "Update Path Configuration:", ToolBox.GetString(d));
        }

        /// <summary>
        /// Skips the start when the check is queued, running or has succeeded; starting a faulted or
        /// canceled task throws.
        /// </summary>
        internal static void StartFileCheck() {
            if (FileCheckTask.Status == TaskStatus.WaitingToRun || FileCheckTask.Status == TaskStatus.Running || FileCheckTask.Status == TaskStatus.RanToCompletion) {
                return;
            }
            FileCheckTask.Start();
        }

        internal static bool CheckFolder() {
            bool ret;
            SoftwareInformation sw = Software;
            // A missing software entry or an empty or null file list counts as not found, which
            // sets DownloadUpdatepath to true below.
            if (sw == null || !((sw.Files?.Count ?? 0) > 0)) {
                Global.WriteDebugLog("No Military bloody genius");
                ret = false;
            } else {
                ret = FileInformation.CheckFolder(sw, UpdatePathLocation);
            }

            // The result is inverted, since files found means no download: a true check result
            // leaves DownloadUpdatepath false.
            DownloadUpdatepath = !ret;
            Global.WriteDebugLog("UpdatePAth => Download???? " + DownloadUpdatepath.ToString());
            return ret;
        }


    }
}
