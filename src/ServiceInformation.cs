/*
 * Describes one product through two registry locations: its uninstall entry and its Windows
 * service entry. Static lists of base keys are opened once and shared by all instances. The
 * instance properties look up UninstallKey or ServiceKeyname under each base key in turn and read
 * values such as DisplayVersion and ImagePath from the first match. Each lookup opens the registry
 * again, so results reflect its state at the time of the call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace InstallWizard
{
    public class ServiceInformation
    {
        public string SoftwareName { get; set; }
        public string ServiceDisplayname { get; set; }

        public string ServiceKeyname { get; set; }

        public string UninstallDisplayname { get; set; }
        public string UninstallKey { get; set; }

        public string RelativeMsiPathGer { get; set; }
        public string RelativeMsiPathEng { get; set; }

        private static List<RegistryKey> uninstallBaseKeys;
        /// <summary>
        /// Built lazily and cached in a static field; the list is rebuilt only while it is null or
        /// empty. The native Uninstall key comes first and the Wow6432Node copy, where 32-bit
        /// entries appear on 64-bit Windows, second, so the native entry wins when both exist. A
        /// failing open is logged and skipped.
        /// </summary>
        public static List<RegistryKey> UninstallBaseKeys
        {
            get
            {
                if (uninstallBaseKeys == null || uninstallBaseKeys.Count == 0)
                {
                    uninstallBaseKeys = new List<RegistryKey>();

                    try
                    {
                        uninstallBaseKeys.Add(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
                    }
                    catch (Exception ex)
                    {
                        Global.WriteDebugLog(ex);
                    }
                    try
                    {
                        uninstallBaseKeys.Add(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"));
                    }
                    catch (Exception ex)
                    {
                        Global.WriteDebugLog(ex);
                    }
                }
                return uninstallBaseKeys;
            }
        }

        /// <summary>
        /// Returns a subkey named UninstallKey from the first base key that has one. An exception
        /// from one base key is swallowed so the next is still tried, and null results when none
        /// match. Each access opens a new key, which the caller must dispose.
        /// </summary>
        public RegistryKey UninstallRegistryKey
        {
            get
            {
                foreach (var baseKey in UninstallBaseKeys)
                {
                    try
                    {
                        var key = baseKey.OpenSubKey(UninstallKey);

                        if (key != null)
                            return key;
                    }
                    catch (Exception)
                    {
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Each call opens the registry again; the key opened for the check is disposed.
        /// </summary>
        public bool IsInstalled { get { using (var key = UninstallRegistryKey) return key != null; } }

        /// <summary>
        /// Wraps UninstallKey in double quotes and appends fixed switches; for example, a key {A1}
        /// gives "{A1}" /qn /norestart.
        /// </summary>
        public string UninstallString => @"""" + UninstallKey + @"""" + " /qn /norestart";

        /// <summary>
        /// Reads DisplayVersion from the uninstall entry and returns 0.0.0 when that value is
        /// absent.
        /// </summary>
        public string DisplayVersion => (string)UninstallRegistryKey.GetValue(@"DisplayVersion", @"0.0.0");

        private static List<RegistryKey> serviceBaseKeys;
        /// <summary>
        /// Cached the same way as UninstallBaseKeys, with the services branch of the current
        /// control set as its only base key.
        /// </summary>
        public static List<RegistryKey> ServiceBaseKeys
        {
            get
            {
                if (serviceBaseKeys == null || serviceBaseKeys.Count == 0)
                {
                    serviceBaseKeys = new List<RegistryKey>();
                    try
                    {
                        serviceBaseKeys.Add(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"));
                    }
                    catch (Exception ex)
                    {
                        Global.WriteDebugLog(ex);
                    }
                }
                return serviceBaseKeys;
            }
        }

        public RegistryKey ServiceRegistryKey
        {
            get
            {
                foreach (var baseKey in ServiceBaseKeys)
                {
                    try
                    {
                        var key = baseKey.OpenSubKey(ServiceKeyname);

                        if (key != null)
                            return key;
                    }
                    catch (Exception)
                    {
                    }
                }

                return null;
            }
        }

        public string Folder
        {
            get
            {
                string imagePath;
                // The service key is disposed right after ImagePath is read; a missing service or
                // value leaves imagePath null.
                using (var key = ServiceRegistryKey)
                    imagePath = (string)key?.GetValue(@"ImagePath", null);
                // The text up to and including the last backslash of ImagePath is taken as the
                // folder. For example, C:\App\svc.exe gives C:\App\. With no backslash, the result
                // is an empty string. A quoted path is taken without its quotes and arguments.
                if (imagePath?.StartsWith("\"") ?? false)
                    imagePath = imagePath.Split('"')[1];
                if (!string.IsNullOrWhiteSpace(imagePath))
                    return imagePath.Substring(0, imagePath.LastIndexOf('\\') + 1);

                return null;
            }
        }

        public ServiceInformation() { }
    }
}
