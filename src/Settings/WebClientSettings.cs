/*
 * Holds the web client install choices in static properties and turns them into a labelled summary
 * for display. ToDict adds the fixed site entries first and then the certificate, if one is
 * chosen. After that it adds a connection part whose entries depend on the flags. ToString puts a
 * heading in front of the result.
 */
using System.Collections.Generic;

namespace InstallWizard.Settings {
    public class WebClientSettings {
        public static bool InstallWebClient { get; set; }

        public static string WebsiteName { get; set; }
        public static string AppPoolName { get; set; }
        public static string TargetPath { get; set; }
        public static int Port { get; set; }
        internal static CertDetails Certificate { get; set; }
        public static bool SkipConnection { get; set; }
        public static bool UseWinAuth { get; set; }
        public static bool CreateWindowsUser { get; set; }
        public static string WinUserName { get; set; }
        public static string WinUserPassword { get; set; }
        internal static WebclientIisSite SiteToUpdte { get; set; }


        public static Dictionary<string, string> ToDict() {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("Websitename", WebsiteName);
            d.Add("AppPool", AppPoolName);
            d.Add("Path", TargetPath);
            d.Add("Port", Port.ToString());
            // Only the FriendlyName of the certificate is shown, so a certificate without one
            // gives an empty or null value here. CertDetails.ToString would show the subject
            // instead.
            if (Certificate != null)
                d.Add("Certificate", Certificate.FriendlyName);
            // SkipConnection comes before UseWinAuth: when it is set, no authentication entries
            // are added even if Windows authentication is on.
            if (SkipConnection) {
                d.Add("Skip Connection settings", "Yes");
            } else if (UseWinAuth) {
                d.Add("Use Windows Authentication", "Yes");
                d.Add("Create WindowsUser", CreateWindowsUser ? "Yes" : "No");
                d.Add("Username", WinUserName);
                // WinUserPassword must not be null on this path, because its length is read to
                // build the string of mask characters.
                d.Add("Password", "".PadLeft(WinUserPassword.Length, Global.DefaultPasswordChar));
            } else {
                d.Add("Use Windows Authentication", "No");
            }
            return d;
        }

        public override string ToString() {
            Dictionary<string, string> d = ToDict();
            return string.Join(System.Environment.NewLine, "Webclient Configuration:", ToolBox.GetString(d));
        }
    }
}
