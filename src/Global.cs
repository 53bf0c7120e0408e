/*
 * Holds the installer wizard's application-wide state as static members: service clients built
 * lazily from EndpointDefinitions, the chosen license and the service lists derived from it, page
 * sections, temp folders, the certificate store and logging. The service lists depend on one
 * another in a fixed order: AvailableServices returns nothing until ChosenLicense is set,
 * InstalledServices filters AvailableServices, and InstalledServicesOutOfDate filters
 * InstalledServices against UpdatePathSettings.Software. Every log overload ends in the private
 * two-string WriteLog. That method writes under a lock and keeps failed entries in a queue for the
 * next call.
 */
using AMTANGEE.Cloud.SoftwareService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Data.SqlClient;
using System.Reflection;
using InstallWizard.HardcodedData;
using InstallWizard.Settings;
using System.Security.Cryptography.X509Certificates;

namespace InstallWizard
{
    public class Global
    {
        public static MainWindow MainWindow { get; set; }

        public static Guid ApplicationId
        {
            get
            {
                // A new Guid is built on each call, but it always carries the same value.
                return new Guid("7287AFE6-3932-416B-A2C2-821D8C70C123");
            }
        }
        /// <summary>
        /// The local part is one or more of the listed characters. The domain is one or more
        /// dot-separated labels of 1 to 63 characters that start and end with a letter or digit, so
        /// "a@b" matches without a top-level domain.
        /// </summary>
        public static Regex EmailRegexSimple = new Regex(@"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?(?:\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*$");

        private static string _tempPath;
        public static string TempPath
        {
            get
            {
                // The path is cached once set. If Combine succeeds but CreateDirectory throws, the
                // error is logged and the path is still returned, with no further attempt on later
                // calls.
                if (string.IsNullOrWhiteSpace(_tempPath))
                {
                    try
                    {
                        _tempPath = Path.Combine(Path.GetTempPath(), "Mobile4WinInstaller");
                        Directory.CreateDirectory(_tempPath);
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog(ex);
                    }
                }
                return _tempPath;
            }
        }

        private static string _assemblyPath;
        public static string AssemblyPath
        {
            get
            {
                // Builds on TempPath. If TempPath is null, Path.Combine throws, the error is
                // logged and null is returned.
                if (string.IsNullOrWhiteSpace(_assemblyPath))
                {
                    try
                    {
                        _assemblyPath = Path.Combine(TempPath, "Assemblies");
                        Directory.CreateDirectory(_assemblyPath);
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog(ex);
                    }
                }
                return _assemblyPath;
            }
        }

        public static bool IgnoreAllChecks { get; set; }
        public static bool LicenseOnly { get; set; }
        public static string LicenseOnlyAssemblyLocation { get; set; }
        public static bool DebugMode { get; set; }
        public static bool UpdatepathOnly { get; set; }
        public static char DefaultPasswordChar = '•';
        public static string WindowTitle => "Installationsassistent";
        /// <summary>
        /// Sub-folder of the update path in which the database loader leaves update-failure.txt.
        /// </summary>
        public static string Upd_v1002_Folder = "Upd_v1002";

        public const string STR_WEB_CLIENT_SETTINGS = "Web client settings";
        /// <summary>
        /// Matches a non-digit: such a character typed into the port box is rejected.
        /// </summary>
        public const string STR_REGEX_VALIDATE = "[^0-9]";
        public const string STR_TARGETPATH_EMPTY = "Please enter a target path.";
        public const string STR_TARGETPATH_NEW_NOT_CREATED = "The target path does not exist and could not be created.";
        public const string STR_WEBSITE_EMPTY = "Please enter a website name.";
        public const string STR_APP_POOL_EMPTY = "Please enter an application pool.";
        public const string STR_APP_POOL_ALREADY_EXISTS = "The application pool already exists.";
        public const string STR_PORT_INVALID = "Please enter a valid port.";
        public const string STR_HTTP_PORT = "80";
        public const string STR_HTTPS_PORT = "443";

        private static EndpointDefinitions _endpointDefinitions;
        /// <summary>
        /// Assigning new definitions does not reach clients already created, because each client
        /// below caches the paths it was built with on first access.
        /// </summary>
        public static EndpointDefinitions EndpointDefinitions
        {
            get
            {
                return _endpointDefinitions ?? (_endpointDefinitions = new EndpointDefinitions());
            }
            set
            {
                _endpointDefinitions = value;
            }
        }
        private static AMTANGEE.Cloud.IdentityModel.Client _identityModelClient;
        public static AMTANGEE.Cloud.IdentityModel.Client IdentityModelClient
        {
            get
            {
                // Built once on first use from the identity auth base path. The license and
                // identity service clients both take this instance, so first touching either of
                // them also creates it.
                return _identityModelClient ?? (_identityModelClient =
                        new AMTANGEE.Cloud.IdentityModel.Client(
                            EndpointDefinitions.IdentitiyServiceAuth.BasePath,
                            "EyfcL2wvnbncOKpdYGNVkM73hIySowM3TBuTdpoh",
                            "Mobile4Win Installer",
                            "\xD6\x08+ba^p\xBE\xFF\x98\xDBމw_\x18\f")
                        );
            }
        }
        private static AMTANGEE.Cloud.LicenseService.Client _licenseServiceClient;
        public static AMTANGEE.Cloud.LicenseService.Client LicenseServiceClient
        {
            get
            {
                return _licenseServiceClient
                       ?? (_licenseServiceClient =
                            new AMTANGEE.Cloud.LicenseService.Client(IdentityModelClient, EndpointDefinitions.LicenseService.BasePath, EndpointDefinitions.LicenseService.SubPath));
            }
        }
        private static AMTANGEE.Cloud.SoftwareService.Client _softwareServiceClient;
        public static AMTANGEE.Cloud.SoftwareService.Client SoftwareServiceClient
        {
            get
            {
                // Unlike the license and identity clients, this one is built without the identity
                // model client, from base path and sub-path only.
                return _softwareServiceClient ?? (_softwareServiceClient =
                            new AMTANGEE.Cloud.SoftwareService.Client(EndpointDefinitions.SoftwareService.BasePath, EndpointDefinitions.SoftwareService.SubPath));
            }
        }

        private static AMTANGEE.Cloud.IdentityService.Client _identityServiceClient;
        public static AMTANGEE.Cloud.IdentityService.Client IdentityServiceClient
        {
            get
            {
                return _identityServiceClient
                       ?? (_identityServiceClient =
                            new AMTANGEE.Cloud.IdentityService.Client(IdentityModelClient, EndpointDefinitions.IdentitiyService.BasePath, EndpointDefinitions.IdentitiyService.SubPath));
            }
        }

        public static IPageSection LoginRegisterSection { get; set; }
        public static IPageSection SqlSection { get; set; }
        public static IPageSection LicenseSection { get; set; }
        public static IPageSection UpdatepathSection { get; set; }
        public static IPageSection InstallServiceSection { get; set; }
        public static PageTemplate PageEnd { get; set; }
        
        public static AMTANGEE.Cloud.LicenseService.Models.License ChosenLicense { get; set; }

        /// <summary>
        /// if nothing is chosen, null is the return value
        /// </summary>
        public static bool? LicenseIsReplikation
        {
            get
            {
                // A chosen license with a blank Product counts as no choice, the same as a null
                // license.
                if (string.IsNullOrWhiteSpace(ChosenLicense?.Product))
                    return null;

                // True only for the two notebook product types. Any other product with a non-blank
                // Product gives false.
                return ChosenLicense.ProductType == AMTANGEE.Cloud.LicenseService.Models.Products.MobileForNotebooksPro || ChosenLicense.ProductType == AMTANGEE.Cloud.LicenseService.Models.Products.MobileForNotebooksStd;
            }
        }
       
        public static byte[] ChosenLicenseFile { get; set; }
        public static SqlConnection SqlConnection { get; set; }



		private static List<SoftwareInformation> availableServices;
		public static List<SoftwareInformation> AvailableServices
		{
			get
			{
                // The list is fetched again on every get while it is null or empty and a license
                // is chosen. A non-empty result stays cached even if ChosenLicense changes later.
                if ((availableServices == null || availableServices.Count == 0) && ChosenLicense != null)
                {
					// A two-character license version gets a dot after its first character, e.g.
					// "12" becomes "1.2"; other lengths pass through unchanged. Each display name
					// maps to a list, and only its first entry becomes a SoftwareInformation.
					availableServices = SoftwareServiceClient.GetHighestVersionForEachDisplayname(SoftwareCategories.Services, (ChosenLicense.Version.Length == 2) ? ChosenLicense.Version.Insert(1, ".") : ChosenLicense.Version).Select(x => new SoftwareInformation(x.Value.FirstOrDefault(), null)).ToList();
                }
				return availableServices;
			}
		}

		private static List<SoftwareInformation> installedServices;
		public static List<SoftwareInformation> InstalledServices
		{
			get
			{
				if (ChosenLicense != null && AvailableServices != null && AvailableServices.Count > 0)
				{
					// Recomputed on every get. A service counts as installed when UninstallData
					// reports Installed; missing uninstall data counts as not installed.
					installedServices = AvailableServices.Where(x => UninstallData.Get(x)?.Installed ?? false).ToList();
						SoftwareInformation webinterfaceSoftware = AvailableServices.FirstOrDefault(x => x.IsWebclient);
                        if (webinterfaceSoftware != null)
                        {
                            // The web client is counted as installed only when exactly one
                            // installed web client IIS site is found. Zero or several sites leave
                            // it out.
                            if (WebclientIisSite.SelectInstalledWebclients().Count == 1)
                                installedServices.Add(webinterfaceSoftware);
                        }
				}
				// With no license or no available services, the previously computed list is
				// returned, or a new empty list if none was ever computed.
				return installedServices ?? new List<SoftwareInformation>();
			}
		}

        public static List<SoftwareInformation> ServicesToUpdate = new List<SoftwareInformation>();
        public static List<SoftwareInformation> ServicesToInstall;

		private static List<SoftwareInformation> installedServicesOutOfDate;
		public static List<SoftwareInformation> InstalledServicesOutOfDate
		{
			get
			{
				// Computed only once: after the first successful run the list stays cached and is
				// not refreshed when InstalledServices or the update path software changes.
				if (installedServicesOutOfDate == null && InstalledServices != null && InstalledServices.Count > 0 && UpdatePathSettings.Software != null)
				{
					// The web client is left out here because it can reach InstalledServices
					// through the IIS check alone, with no uninstall data to read a version from.
					// The other entries passed the UninstallData check, so Get returns data for
					// them.
					var allInstalled = InstalledServices.Where(x => !x.IsWebclient).ToDictionary(x => x, x => UninstallData.Get(x).DisplayVersion.CompareVersions(UpdatePathSettings.Software.Version));
					// Only services whose installed version compares as -1 against the update path
					// software version are kept.
					installedServicesOutOfDate = allInstalled.Where(x => x.Value == -1).Select(x => x.Key).ToList();
					
					SoftwareInformation webinterfaceSoftware = InstalledServices.FirstOrDefault(x => x.IsWebclient);
					// The web client is added here whenever exactly one IIS site exists, without
					// any version comparison.
					if (webinterfaceSoftware != null && WebclientIisSite.SelectInstalledWebclients().Count == 1)
						installedServicesOutOfDate.Add(webinterfaceSoftware);
				}
				return installedServicesOutOfDate ?? new List<SoftwareInformation>();
			}
		}

        public static bool InstallWebClient;

		private static X509Store sslCertStore;
		public static X509Store SslCertStore
		{
			get
			{
				// The store is created and cached on first access. If opening it read-write throws
				// a CryptographicException, the unopened store is still returned and cached.
				if (sslCertStore == null)
				{
					sslCertStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
					try
					{
						sslCertStore.Open(OpenFlags.ReadWrite);
					}
					catch (System.Security.Cryptography.CryptographicException) { }
				}
				return sslCertStore;
			}
		}


		public static string GetMethodWithParams(MethodBase method, params object[] values)
		{
			ParameterInfo[] parameters = method.GetParameters();
			// Each parameter takes two format slots, its name and its value. Parameters beyond the
			// supplied values keep a null value, which formats as empty text.
			object[] args = new object[2 * parameters.Length];
			string retVal = method.Name + "(";
			try
			{
				List<string> formatString = new List<string>();
				for (int i = 0, j = 0; i < parameters.Length; i++, j += 2)
				{
					// E.g. Foo(int a, string b) with values 1 and "x" gives the format "[{0} =
					// {1}], [{2} = {3}]" with args a, 1, b, x, and the result "Foo([a = 1], [b =
					// x])".
					formatString.Add("[{" + j.ToString() + "} = {" + (j + 1).ToString() + "}]");
					args[j] = parameters[i].Name;
					if (i < values.Length)
						args[j + 1] = values[i];
				}
				// If formatting throws, the exception is swallowed and only "Foo(" plus the
				// closing parenthesis is returned.
				retVal += string.Format(string.Join(", ", formatString.ToArray()), args);
			}
			catch (Exception)
			{

			}
			retVal += ")";
			return retVal;
		}

		public static void WriteErrorLog(Exception ex)
		{
			// Walks the InnerException chain, writing one ERROR entry per exception, outermost
			// first. A null argument writes nothing.
			while (ex != null)
			{
				WriteErrorLog(string.Join(Environment.NewLine, new[] {
						ex.GetType().ToString() + ": " + ex.Message,
						ex.StackTrace,
					})
					);
				ex = ex.InnerException;
			}
		}

		public static void WriteErrorLog(Exception ex, string text)
		{
			WriteErrorLog(string.Join(Environment.NewLine, new[] {
					text,
					ex.GetType().ToString() + ": " + ex.Message,
					ex.StackTrace,
				})
				);
			// The inner chain is logged through the loop overload, which handles a null inner
			// exception by writing nothing.
			WriteErrorLog(ex.InnerException);
		}
		public static void WriteErrorLog(Exception ex, MethodBase method, params object[] values)
		{
			// Passing null as text selects the four-argument overload in its normal form, so the
			// method and values are not folded into the params array.
			WriteErrorLog(ex, null, method, values);
		}
		public static void WriteErrorLog(Exception ex, string text, MethodBase method, params object[] values)
		{

			// The first line names the method with its arguments and the exception type and
			// message. Optional text goes just before the stack trace.
			string exceptionFirstLine = "Exception caught in method ###. " + GetMethodWithParams(method, values) + Environment.NewLine +
			ex.GetType().ToString() + ": " + ex.Message;

			string exceptionSecondLine = (string.IsNullOrWhiteSpace(text) ? "" : text + Environment.NewLine) +
					ex.StackTrace;

			string exception = exceptionFirstLine + Environment.NewLine + exceptionSecondLine;
			WriteErrorLog(exception);
			WriteErrorLog(ex.InnerException);
		}

		public static void WriteErrorLog(string text, params string[] additionalLines)
		{
			// A null additionalLines array is treated as empty, so the entry is just the text.
			WriteLog(string.Join(Environment.NewLine, new[] { text }.Concat(additionalLines ?? new string[0])), "\r\nERROR: ");
		}

		public static void WriteErrorLog(string text)
		{
			WriteLog(text, "\r\nERROR: ");
		}

		public static void WriteDebugLog(Exception ex)
		{
			while (ex != null)
			{
				// AggregateException.Handle calls the lambda once per inner exception, and each
				// call overwrites ex. The loop then continues with the last inner exception and
				// its chain.
				if (ex is AggregateException)
				{
					(ex as AggregateException).Handle(x =>
					{
						ex = x;
						return true;
					});
				}
				else
				{
					WriteDebugLog(string.Join(Environment.NewLine, new[] {
						ex.GetType().ToString() + ": " + ex.Message,
						ex.StackTrace,
					})
					);
					ex = ex.InnerException;
				}
			}
		}
		public static void WriteDebugLog(Exception ex, string text)
		{
			WriteDebugLog(string.Join(Environment.NewLine, new[] {
					ex.GetType().ToString() + ": " + ex.Message,
					ex.StackTrace,
				})
				);
			WriteDebugLog(ex.InnerException);
		}
		public static void WriteDebugLog(MethodBase method, params object[] values)
		{
			WriteDebugLog(null, method, values);
		}
		/// <summary>
		/// This goes straight to WriteLog, so DebugMode does not gate it.
		/// </summary>
		public static void WriteDebugLog(string text, MethodBase method, params object[] values)
		{
			WriteLog(GetMethodWithParams(method, values) + (string.IsNullOrWhiteSpace(text) ? "" : Environment.NewLine + text),
				  "\r\nDEBUG: ");
		}
		public static void WriteDebugLog(string text, params string[] additionalLines)
		{
			WriteLog(string.Join(Environment.NewLine, new[] { text }.Concat(additionalLines ?? new string[0])), "\r\nDEBUG: ");
		}

		public static void WriteDebugLog(string text)
		{
			// Only this debug overload checks DebugMode; with it off, the text is dropped.
			if (DebugMode)
				WriteLog(text, "\r\nDEBUG: ");
		}
		public static void WriteInfoLog(string text)
		{
			WriteLog(text, "\r\nINFO: ");
		}

		/// <summary>
		/// A call with exactly two strings binds to the non-params overload below, so this one only
		/// runs when extra lines are passed and does not call itself.
		/// </summary>
		private static void WriteLog(string text, string prefix, params string[] additionalLines)
		{
			WriteLog(string.Join(Environment.NewLine, new[] { text }.Concat(additionalLines ?? new string[0])), prefix);
		}
        private static Logging _mainLog = new Logging(@"InstallWizard.log");
        /// <summary>
        /// Holds (text, prefix) pairs whose write failed, in order. It also serves as the lock
        /// object for WriteLog.
        /// </summary>
        private static Queue<Tuple<string, string>> LogQueue = new Queue<Tuple<string, string>>();

        private static void WriteLog(string text, string prefix)
        {
            // Blank text is ignored before locking, so it neither writes nor flushes queued
            // entries.
            if (String.IsNullOrWhiteSpace(text)) return;
            // Downloads log from several threads at once; one writer at a time keeps entries whole.
            lock (LogQueue)
            try
            {
                // Earlier failed entries are written before the new text, so the log keeps its
                // original order once writing works again.
                while (LogQueue.Count > 0)
                {
                    Tuple<string, string> entry = LogQueue.Peek();
                    _mainLog.Write(entry.Item1, entry.Item2);
                    LogQueue.Dequeue();
                }
                _mainLog.Write(text, prefix);
                while (LogQueue.Count > 0)
                {
                    Tuple<string, string> entry = LogQueue.Peek();
                    _mainLog.Write(entry.Item1, entry.Item2);
                    LogQueue.Dequeue();
                }
            }
            catch (IOException)
            {
                // The entry is kept for the next write instead of being lost. A queued entry is
                // taken off the queue only once written, so a failure partway through keeps it
                // ahead of the current text.
                LogQueue.Enqueue(new Tuple<string, string>(text, prefix));
            }
            catch (Exception ex)
            {
                // A non-IO failure is queued as an error entry for the next write; logging it
                // through this same method would fail again without end.
                LogQueue.Enqueue(new Tuple<string, string>(ex.GetType().ToString() + ": " + ex.Message + Environment.NewLine + ex.StackTrace, "\r\nERROR: "));
            }
        }
    }
}
