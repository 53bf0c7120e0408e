/*
 * Holds a fixed table of uninstallable entries, each pairing a registry subkey name with a display
 * name, and resolves them against the machine's Uninstall registry keys. The static RegistryKeys
 * list opens the WOW6432Node and native Uninstall keys under HKLM once and keeps them for reuse.
 * Each entry's RegistryKey probes those roots in that order for a subkey named by Id, and
 * Installed and DisplayVersion are built on that lookup. Get and the indexer match a
 * SoftwareInformation to an entry by the end of its DisplayName, and Get prefers an entry that is
 * installed. ServiceData maps each Id to a ServiceData record by key name.
 */
#pragma warning disable 1591
namespace InstallWizard.HardcodedData
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// One entry of the table; instances are only created by the static constructor.
    /// </summary>
    public class UninstallData
    {
        #region Static constructor
        /// <summary>
        /// Runs once before first use. Entries that share an Id resolve to the same registry
        /// subkey, so Installed is equal for both, and only display-name matching tells them apart.
        /// </summary>
        static UninstallData()
        {
            // Order matters, because every lookup takes the first match with FirstOrDefault.
            Data = new List<UninstallData>
            {
                new UninstallData("SoftwareMonitoring", "ZENREREX SoftwareMonitoring"),

                new UninstallData("{B167B769-31EA-4592-B649-47427E25D45D}", "ZENREREX CoreWin x86"),
                new UninstallData("{B167B769-31EA-4592-B649-47427E25D45D}", "ZENREREX CoreWin x64"),

                new UninstallData("{4729965E-1342-42A5-91BD-4E3615054CF4}", "ZENREREX Workspace 6.3 x86"),

                new UninstallData("{AFF10BFF-DD17-43EB-BEF1-8A79568509FD}", "ZENREREX Workspace 6.3 x64"),
                new UninstallData("{AFF10BFF-DD17-43EB-BEF1-8A79568509FD}", "ZENREREX Workspace 6.4 x86"),

                new UninstallData("{FB3423A4-7668-41F5-8575-723C1B58E85E}", "ZENREREX Workspace 6.4 x64"),
                new UninstallData("{FB3423A4-7668-41F5-8575-723C1B58E85E}", "ZENREREX CoreAdmin x86"),

                new UninstallData("{047C121D-EC5C-42F5-8A33-D9C0779BF2AC}", "ZENREREX CoreAdmin x64"),

                new UninstallData("{A648F7C3-E0B2-413E-97E3-CD2947E589F4}", "ZENREREX DW7/DW8Agent x86"),

                new UninstallData("{31CCD92C-FC4A-4A40-A19B-7B7E4F6D9C65}", "ZENREREX DW7/DW8Agent x64"),
                new UninstallData("{31CCD92C-FC4A-4A40-A19B-7B7E4F6D9C65}", "ZENREREX CoreAgent x86"),

                new UninstallData("{9D6BD728-C1ED-4230-B966-1CB5DB0FC91F}", "ZENREREX CoreAgent x64"),

                new UninstallData("{E27A2332-FD71-4E87-B420-40954704F1E2}", "ZENREREX CoreLogonUI x86"),
                new UninstallData("CoreLogonUI", "ZENREREX CoreLogonUI x86"),
            };
        }
        #endregion

        #region Public static properties
        /// <summary>
        /// Shared roots for all RegistryKey lookups; the order of the two adds decides which hive
        /// is searched first.
        /// </summary>
        public static List<RegistryKey> RegistryKeys
        {
            get
            {
                // The list is rebuilt only while it is null or empty. Once either attempt adds an
                // entry, the list is cached. If both attempts throw, it stays empty and the next
                // read retries.
                if (registryKeys == null || registryKeys.Count == 0)
                {
                    registryKeys = new List<RegistryKey>();

                    try
                    {
                        registryKeys.Add(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"));
                    }
                    catch (System.Exception e)
                    {
                        // The failure is logged and the native key is still tried.
                        Global.WriteDebugLog(e);
                    }

                    try
                    {
                        registryKeys.Add(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
                    }
                    catch (System.Exception e)
                    {
                        Global.WriteDebugLog(e);
                    }
                }
                return registryKeys;
            }
        }
        #endregion

        #region Public indexers
        /// <summary>
        /// Uses only the static Data, not this instance, and returns the first entry whose
        /// DisplayName ends with the given name, for example "CoreWin x64" matching "ZENREREX
        /// CoreWin x64". It returns null when none match, and unlike Get it ignores install state.
        /// </summary>
        public UninstallData this[SoftwareInformation softwareInformation] => Data.FirstOrDefault(x => x.DisplayName.EndsWith(softwareInformation.DisplayName));
        #endregion

        #region Private constructor
        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="UninstallData"/> Klasse.
        /// </summary>
        /// <param name="id">Die Id.</param>
        /// <param name="displayName">Der anzuzeigende Name.</param>
        private UninstallData(string id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Ruft die Id ab oder legt diese fest.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Ruft den anzuzeigenden Namen ab oder legt diesen fest.
        /// </summary>
        public string DisplayName { get; set; }

                
        /// <summary>
        /// Ruft den passenden <see cref="RegistryKey"/> ab.
        /// </summary>
        public RegistryKey RegistryKey
        {
            get
            {
                // Roots are tried in list order, and any exception for a root is swallowed so the
                // next root is still tried.
                foreach (var key in RegistryKeys)
                {
                    try
                    {
                        // Every read opens a new key, so the caller owns the result and should
                        // dispose it, as Installed does.
                        var registryKey = key.OpenSubKey(Id);
                        if (registryKey != null)
                            return registryKey;
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // No root contains a subkey named Id.
                return null;
            }
        }

        /// <summary>
        /// Ruft den Uninstall-String ab.
        /// </summary>
        public string UninstallString => $"/q /uninstall /x {Id}";

        private string displayVersion;
        
        /// <summary>
        /// Ruft ab, ob diese Version bereits installiert wurde.
        /// </summary>
        public bool Installed { get { using (var key = RegistryKey) return key != null; } }

        /// <summary>
        /// Ruft die angezeigte Version ab.
        /// </summary>
        public string DisplayVersion => displayVersion ?? (displayVersion = (string)RegistryKey?.GetValue("DisplayVersion", "1.0.0.0"));
        
        /// <summary>
        /// Ruft das passende <see cref="ServiceData"/> ab.
        /// </summary>
        public ServiceData ServiceData
        {
            get
            {
                // Each case takes the first ServiceData whose KeyName matches, or null if none
                // does. Several Ids share one service, and any Id not listed returns null.
                switch (Id)
                {
                    case "SoftwareMonitoring":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "SoftwareMonitoringService");
                    case "{B167B769-31EA-4592-B649-47427E25D45D}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "CoreService");
                    case "{4729965E-1342-42A5-91BD-4E3615054CF4}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "FenrotoHostService");
                    case "{AFF10BFF-DD17-43EB-BEF1-8A79568509FD}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "FenrotoHostService");
                    case "{FB3423A4-7668-41F5-8575-723C1B58E85E}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "FenrotoHostService");
                    case "{047C121D-EC5C-42F5-8A33-D9C0779BF2AC}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "CoreAgentService");
                    case "{E27A2332-FD71-4E87-B420-40954704F1E2}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "CoreAgentService");
                    case "CoreLogonUI":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "CoreAgentService");
                    case "{A648F7C3-E0B2-413E-97E3-CD2947E589F4}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "DigitalWiseAgentService");
                    case "{31CCD92C-FC4A-4A40-A19B-7B7E4F6D9C65}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "DigitalWiseAgentService");
                    case "{9D6BD728-C1ED-4230-B966-1CB5DB0FC91F}":
                        return ServiceData.Data.FirstOrDefault(x => x.KeyName == "CoreAgentService");
                    default:
                        return null;
                }
            }
        }

        #endregion
        
        /// <summary>
        /// List of registry keys
        /// </summary>
        private static List<RegistryKey> registryKeys;

        /// <summary>
        /// Diese Liste stellt alle in dieser Software vorhandenen Installationsmöglichkeiten da.
        /// </summary>
        public static List<UninstallData> Data;

        /// <summary>
        /// The &amp;&amp; short-circuits, so the registry is only probed for entries whose name
        /// already matches. Example: "CoreLogonUI x86" matches both the GUID entry and the
        /// "CoreLogonUI" entry. If only the "CoreLogonUI" subkey exists, Get returns that second
        /// entry, while the indexer returns the first. With no installed match it falls back to the
        /// first name match, or null.
        /// </summary>
        public static UninstallData Get(SoftwareInformation software)
        {
            return Data.FirstOrDefault(x => x.DisplayName.EndsWith(software.DisplayName) && x.Installed) ?? Data.FirstOrDefault(x => x.DisplayName.EndsWith(software.DisplayName));
        }
    }
}
