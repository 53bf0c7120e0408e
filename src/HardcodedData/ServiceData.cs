/*
 * Describes a fixed set of Windows services and reads each one's registration from the local
 * machine registry. A static list of parent keys under the WOW6432Node services path is opened on
 * first use and shared. Each ServiceData in the static Data list opens its own subkey from that
 * list during construction to capture the install folder. The indexer maps a product display name
 * to one Data entry, while RegistryKey and Installed reopen the subkey on every access.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallWizard.HardcodedData
{
    public class ServiceData
    {
        /// <summary>
        /// Cached parent keys, built on first access to RegistryKeys and shared by every instance.
        /// </summary>
        private static List<RegistryKey> registryKeys;

        private readonly string folder;

        public static List<RegistryKey> RegistryKeys
        {
            get
            {
                // If opening failed, the list is left empty and is rebuilt on the next access, so
                // a failure is retried rather than cached. If the path does not exist, OpenSubKey
                // yields null and the list holds one null entry, which is not empty and so stays
                // cached.
                if (registryKeys == null || registryKeys.Count == 0)
                {
                    registryKeys = new List<RegistryKey>();

                    try
                    {
                        registryKeys.Add(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\ZENREREX\Services"));
                    }
                    catch (Exception ex)
                    {
                        Global.WriteDebugLog(ex);
                    }
                }

                return registryKeys;
            }
        }

        /// <summary>
        /// Each construction below reads the registry while the type initializes, so Folder
        /// reflects the registry at the class's first use.
        /// </summary>
        public static List<ServiceData> Data = new List<ServiceData>()
        {
            new ServiceData("ZENREREX.Services.Messaging","ZENREREX Messaging-Service"),
            new ServiceData("ZENREREX.Services.LicenseManagementService","ZENREREX License-Management"),
            new ServiceData("ZENREREX.Services.Web","ZENREREX Web-Service"),
            new ServiceData("ZENREREX.Services.Indexer","ZENREREX Indexer-Service"),
            new ServiceData("ZENREREX.Services.Archive","ZENREREX Web-Archive"),
            new ServiceData("ZENREREX.Services.Import","ZENREREX Import-Manager"),
            new ServiceData("ZENREREX.Services.IMSMailboxService","ZENREREX IMS-Service"),
            new ServiceData("ZENREREX.Services.MemberSync","ZENREREX MemberSync service"),
            new ServiceData("ZENREREX.Services.AzureAD.Integration","ZENREREX AzureAD-Integration"),
            new ServiceData("ZENREREX.Services.Additional","ZENREREX Additional-Service")
        };

        public ServiceData this[SoftwareInformation softwareInformation]
        {
            get
            {
                // Only the "ZENREREX " prefix is removed. The remaining text must match a case
                // exactly, including letter case.
                switch (softwareInformation.DisplayName.Replace("ZENREREX ", ""))
                {
                    // Example: "ZENREREX IMS-Service" becomes "IMS-Service" and returns the
                    // ZENREREX.Services.Import entry. Several names share one entry. An unlisted
                    // name or a missing entry yields null, and a null DisplayName throws on
                    // Replace.
                    case "Messaging-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Messaging");

                    case "Import-Client":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Web");

                    case "Import-Manager":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Web");

                    case "License-Management":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Indexer");

                    case "Policy-Management":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Archive");

                    case "Policy-Management-v18.2 and older":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Archive");

                    case "IMS-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Import");

                    case "Monitoring-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Import");

                    case "Mail-Indexer-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.IMSMailboxService");

                    case "Import-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.MemberSync");

                    case "IMS-Configuration":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.AzureAD.Integration");

                    case "Integration-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.AzureAD.Integration");

                    case "Additional-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.Additional");

                    case "License-Service":
                        return Data.FirstOrDefault(x => x.KeyName == "ZENREREX.Services.LicenseManagementService");

                    default:
                        return null;
                }
            }
        }

        private ServiceData(string keyName, string displayName)
        {
            KeyName = keyName;
            DisplayName = displayName;

            string regFilepath;
            // RegistryKey opens a new handle on each call, and the using block closes it once
            // FilePath is read.
            using (var key = RegistryKey)
                regFilepath = key?.GetValue("FilePath", null) as string;

            // folder keeps the path up to and including the last backslash, so
            // "C:\Svc\Msg\svc.exe" gives "C:\Svc\Msg\". With no backslash, LastIndexOf returns -1
            // and the result is empty. With no value, folder stays null.
            if (!string.IsNullOrWhiteSpace(regFilepath))
                folder = regFilepath.Substring(0, regFilepath.LastIndexOf('\\') + 1);
        }

        public string KeyName { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Returns a fresh handle to the first parent that has a KeyName subkey. The caller owns
        /// that handle and must dispose it.
        /// </summary>
        public RegistryKey RegistryKey
        {
            get
            {
                foreach (var item in RegistryKeys)
                {
                    try
                    {
                        // Any error here, including one from a null parent entry, is swallowed so
                        // the next parent is tried.
                        var output = item.OpenSubKey(KeyName);

                        if (output != null)
                            return output;
                    }
                    catch (Exception)
                    {
                    }
                }

                return null;
            }
        }

        public string Folder => folder;

        /// <summary>
        /// Opens and immediately closes the subkey, returning true only when it exists and could be
        /// opened.
        /// </summary>
        public bool Installed { get { using (var key = RegistryKey) return key != null; } }
    }
}
