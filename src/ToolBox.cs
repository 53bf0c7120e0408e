using InstallWizard.Controls;
using InstallWizard.Settings;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using static System.Environment;

namespace InstallWizard
{
	public static class ToolBox
	{
		public static Version OsVersion = GetOsVer();

		/// <summary>
		/// True for Windows versions up to 6.1. A null OsVersion from a failed WMI query throws
		/// here.
		/// </summary>
		public static bool IsOldOs => OsVersion.Major < 6 || (OsVersion.Major == 6 && OsVersion.Minor <= 1);

		private static ManagementObject GetMngObj(string className)
		{
			try
			{
				var mclass = new ManagementClass(className);
				foreach (var inst in mclass.GetInstances())
				{
					var mo = (ManagementObject)inst;
					if (mo != null) return mo;
				}
				return null;
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog(ex);
				return null;
			}
		}

		public static Version GetOsVer()
		{
			try
			{
				var mo = GetMngObj("Win32_OperatingSystem");
				if (mo == null) return null;
				var verstr = mo["Version"] as string;
				if (verstr != null)
				{
					Version ver = null;
					if (!System.Version.TryParse(verstr, out ver)) return null;
					return ver;
				}
				else return null;
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog(ex);
				return null;
			}
		}

		public static int DefaultIndent = 30;

		public static bool Is32BitProcess => IntPtr.Size == 4;

		public static void ShowErrorMessageBox(string text, string title)
		{
			MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public static MessageBoxResult ShowCheckInputMessageBox(params string[] errors)
		{
			return MessageBox.Show($"Please provide all necessary data{Environment.NewLine}{string.Join(Environment.NewLine, errors)}", "Empty input", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public static PageTemplate CreateErrorPage(string text)
		{
			return new PageTemplate(new ErrorControl(text))
			{
				HeadlineForeground = (SolidColorBrush)new BrushConverter()
					.ConvertFrom("#FFBE1919")
			};
		}

		public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);

			if (!dir.Exists)
			{
				throw new DirectoryNotFoundException(
					"Source directory does not exist or could not be found: "
					+ sourceDirName);
			}

			DirectoryInfo[] dirs = dir.GetDirectories();

			// If the destination directory doesn't exist, create it.
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			FileInfo configFile;
			// On an update (SiteToUpdte set), the first web.config in each directory is left out
			// of the copy so the existing site configuration is not overwritten. This runs at
			// every recursion level.
			if (Settings.WebClientSettings.SiteToUpdte != null && (configFile = files.FirstOrDefault(x => x.FullName.ToLower().EndsWith("web.config"))) != null)
				files = files.Where(x => x.FullName != configFile.FullName).ToArray();

			foreach (FileInfo file in files)
			{
				string temppath = Path.Combine(destDirName, file.Name);
				// Existing files at the destination are overwritten.
				file.CopyTo(temppath, true);
			}

			// If copying subdirectories, copy them and their contents to new location.
			if (copySubDirs)
			{
				foreach (DirectoryInfo subdir in dirs)
				{
					string temppath = Path.Combine(destDirName, subdir.Name);
					DirectoryCopy(subdir.FullName, temppath, copySubDirs);
				}
			}
		}

		/// <summary>
		/// For a path without a trailing separator, the check reports the created parent, so it can
		/// return true while the path itself still does not exist. Any creation error gives false.
		/// </summary>
		public static bool DirectoryExistsOrIsCreated(string path)
		{
			if (Directory.Exists(path)) return true;
			else
			{
				try
				{
					var dir = CreateDirectory(path);
					return dir != null && dir.Exists;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Creates the parent of the given path, not the path itself: "C:\a\b\file.txt" creates
		/// "C:\a\b". A path ending in a separator, such as "C:\a\b\", creates "C:\a\b".
		/// </summary>
		public static DirectoryInfo CreateDirectory(string path)
		{
			path = Path.GetDirectoryName(path);
			return Directory.CreateDirectory(path);
		}

		public static void CreateShortcut(string target, string linkName, string description = null)
		{
			// The .lnk is placed on the desktop folder as given by the shell. Any file already
			// there with that name is overwritten.
			if (!linkName.EndsWith(".lnk")) linkName += ".lnk";
			object WshDesktop = "Desktop";
			var shell = (IWshRuntimeLibrary.WshShell)Activator
				.CreateInstance(Marshal.GetTypeFromCLSID(
					new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
			var linkPath = (string)shell.SpecialFolders.Item(ref WshDesktop) + "\\" + linkName;
			IWshRuntimeLibrary.IWshShortcut shortcut =
				(IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(linkPath);
			if (!string.IsNullOrWhiteSpace(description))
				shortcut.Description = description;
			shortcut.TargetPath = target;
			shortcut.Save();
		}

		public static string GetString(this Dictionary<string, string> dict)
		{
			if (dict == null || dict.Count <= 0) return "";
			// Each pair goes on its own line with one leading space, and the key padded to
			// DefaultIndent columns. Example: with 30, the values line up in column 32.
			return string.Join(NewLine, dict.Select(x => " " + x.Key.PadRight(DefaultIndent, ' ') + x.Value));
		}

		public static string RemoveInvalidChars(this string filename) => string.Concat(filename.Split(Path.GetInvalidFileNameChars()));
		public static string ReplaceInvalidChars(this string filename, string replaceWith = "_") => String.Join(replaceWith, filename.Split(Path.GetInvalidFileNameChars()));

		public static string GetFQDN()
		{
			string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
			string hostName = Dns.GetHostName();

			if (domainName.Length > 0)
			{
				// The domain is appended only if the host name does not already end with it. The
				// result is uppercased.
				if (!hostName.EndsWith(domainName))
				{
					hostName += "." + domainName;
				}
			}

			return hostName.ToUpper();
		}

		/// <summary>
		/// Builds the connection string for Microsof Sql Server with System.Data.Sql.SqlConnectionStringBuilder
		/// Depends on the state of the wizard.
		/// </summary>
		/// <returns>The built connection string</returns>
		public static string BuildConnectionString()
		{
			// determine database source
			// and specified database for app
			string dataSource = SqlConnectionSettings.DataSource;
			string initialCatalog;
			bool integratedSecurity = false;
			string username = "";
			string password = "";

			if (SqlConnectionSettings.IntegratedSecurity)
			{
				integratedSecurity = true;
			}
			else
			{
				username = SqlConnectionSettings.UserName;
				password = SqlConnectionSettings.Password;
			}

			if (CreateDbSettings.CreateDatabase)
			{
				initialCatalog = CreateDbSettings.DesiredDatabaseName;
				// The credentials of the database user to be created replace the server login,
				// even when integrated security is on. In that case they are not written into the
				// string below.
				if (CreateDbSettings.CreateUserForDatabase)
				{
					username = CreateDbSettings.DbUserUsername;
					password = CreateDbSettings.DbUserPassword;
				}
			}
			else
			{
				initialCatalog = SqlConnectionSettings.InitialCatalog;
			}

			// Null means the data is incomplete: no data source, or SQL authentication without
			// both username and password. Integrated security needs neither.
			if (string.IsNullOrWhiteSpace(dataSource) || (!integratedSecurity && (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)))) return null;
			var sb = new SqlConnectionStringBuilder();
			sb.DataSource = dataSource;
			sb.Encrypt = false;
			sb.InitialCatalog = initialCatalog;
			// Assigns and tests in one step: user ID and password are set only when integrated
			// security is off.
			if (!(sb.IntegratedSecurity = integratedSecurity))
			{
				sb.UserID = username;
				sb.Password = password;
			}
			return sb.ConnectionString;
		}

		/// <summary>
		/// Creates a Windows user via System.DirectoryServices.DirectoryEntry
		/// </summary>
		/// <param name="username">the username of the new Windows user</param>
		/// <param name="password">the password for the new Windows user</param>
		/// <returns>true if the user was created, else false</returns>
		public static bool CreateWindowsUser(string username, string password)
		{
			// An existing user gives false, the same result as a failed creation, so callers
			// cannot tell the two cases apart by the return value.
			if (CheckIfWindowsUserExists(username))
				return false;

			try
			{
				var AD = new DirectoryEntry($"WinNT://{ Environment.MachineName},computer");
				var NewUser = AD.Children.Add(username, "user");
				NewUser.Invoke("SetPassword", new object[] { password });
				NewUser.Invoke("Put", new object[] { "Description", "ZenreRex Windows Service user." });
				NewUser.CommitChanges();

				return true;
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Error while creating windows user:");
				Global.WriteErrorLog(ex);
				return false;
			}
		}

		/// <summary>
		/// Checks if the windows user exists with System.DirectoryServices.DirectoryEntry
		/// </summary>
		/// <param name="username">the username of the Windows user</param>
		/// <returns>true if the user exists, else false</returns>
		public static bool CheckIfWindowsUserExists(string username)
		{
			DirectoryEntry AD;

			try
			{
				AD = new DirectoryEntry($"WinNT://{ Environment.MachineName},computer");
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Error while creating DirectoryEntry to validate user:");
				Global.WriteErrorLog(ex);
				throw;
			}

			try
			{
				// Any failure of the lookup itself counts as "user does not exist". Only a failure
				// to open the machine entry is rethrown.
				return AD.Children.Find(username, "user") != null;
			}
			catch (COMException ex)
			{
				// The message text is compared exactly, with the HRESULT formatted as uppercase
				// hex ("80005006"). Every COM error from the lookup ends as "does not exist"
				// (false), not only this one.
				if (ex.Message == $"Unknown name. (Exception from HRESULT: 0x{Convert.ToString( unchecked((int)0x80005006), 16 ).ToUpper()})")
					Global.WriteDebugLog("Windows user does not exist.");
				else
				{
					Global.WriteDebugLog("Unknown name while validating the windows user.");
					Global.WriteDebugLog(ex);
				}
				return false;
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Unknown error while validating the windows user.");
				Global.WriteErrorLog(ex);
				return false;
			}
		}

		/// <summary>
		/// Validates the credentials of a windows user on the local machine or in the domain
		/// </summary>
		/// <param name="username">the username of the Windows user</param>
		/// <param name="password">the password of the Windows user</param>
		/// <param name="domain">the domain to validate against</param>
		/// <returns>true if the credentials are valid, else false</returns>
		public static bool CheckWindowsLogin(string username, string password, string domain = null)
		{
			// With no domain given, the local machine account store is tried first, then the
			// machine's own DNS domain. A machine without a domain name gives false after the
			// local check fails.
			if (domain == null)
			{
				using (var ctx = new PrincipalContext(ContextType.Machine))
				{
					if (ctx.ValidateCredentials(username, password)) return true;
				}

				domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

				if ((domain?.Length ?? 0) <= 0) return false;
			}

			using (var ctx = new PrincipalContext(ContextType.Domain, domain))
			{
				return ctx.ValidateCredentials(username, password);
			}
		}

		/// <summary>
		/// Get the contents of a library resource, identified both by an resource identifier
		/// </summary>
		/// <param name="name">Resource identifier</param>
		/// <returns>The contents of the string</returns>
		public static string ReadResource(string name)
		{
			// Determine path
			var assembly = Assembly.GetExecutingAssembly();
			string resourcePath = name;
			// A name already starting with the assembly namespace is used as a full resource path.
			// Any other name is matched by suffix, and Single throws when zero or several
			// resources end with it.
			if (!name.StartsWith(nameof(InstallWizard) + "."))
			{
				resourcePath = assembly.GetManifestResourceNames().Single(str => str.EndsWith(name));
			}

			using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
			using (StreamReader reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Adds an access rule for a windows user to a directory.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="rights"></param>
		/// <param name="controlType"></param>
		public static bool AddDirectorySecurity(string path, string winUserName, FileSystemRights rights = FileSystemRights.Modify, AccessControlType controlType = AccessControlType.Allow)
		{
			try
			{
				// Create a new DirectoryInfo object.
				DirectoryInfo dInfo = new DirectoryInfo(path);

				// Get a DirectorySecurity object that represents the
				// current security settings.
				DirectorySecurity dSecurity = dInfo.GetAccessControl();

				// Add the FileSystemAccessRule to the security settings. 
				dSecurity.AddAccessRule(new FileSystemAccessRule(winUserName, rights, controlType));

				// Set the new access settings. 
				dInfo.SetAccessControl(dSecurity);

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static List<string> GetSharedFolders()
		{
			List<string> sharedFolders = new List<string>();

			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Share");

			foreach (ManagementObject mo in searcher.Get())
			{
				string type = mo["Type"].ToString();

				// Win32_Share type 0 is a disk drive share. Administrative and IPC shares use
				// other types and are left out. Only the share names are returned.
				if (type == "0")
				{
					string description = mo["Description"].ToString();
					string name = mo["Name"].ToString();
					string path = mo["Path"].ToString();
					sharedFolders.Add(name);
				}
			}

			return sharedFolders;
		}

		/// <summary>
		/// Creates a new database user with the desired sql server login/user(sQL Auth) and grants permissions
		/// iof they don't exist. If database of the name does not exist, nothing happens.
		/// </summary>
		/// <param name="username">the login and user property in the database</param>
		/// <param name="password">the password of the new login</param>
		/// <param name="databasename">name of the database</param>
		/// <returns></returns>
		public static bool CreateDatabaseUserSqlAuth(string username, string password, string databaseName, bool showMessageBoxes = false, bool changeToCreatedUser = true)
				=> CreateDatabaseUser(username, password, databaseName, LoginType.SqlLogin, showMessageBoxes, changeToCreatedUser);

		/// <summary>
		/// Creates a new database user with the desired windows login/user (win Auth) and grants permissions
		/// iof they don't exist. If database of the name does not exist, nothing happens.
		/// </summary>
		/// <param name="username">the login and user property in the database</param>
		/// <param name="password">the password of the new login</param>
		/// <param name="databasename">name of the database</param>
		/// <returns></returns>
		public static bool CreateDatabaseUserWinAuth(string winUsername, string password, string databaseName, bool showMessageBoxes = false)
				=> CreateDatabaseUser(winUsername, password, databaseName, LoginType.WindowsUser, showMessageBoxes);

		/// <summary>
		/// Creates a new database user with the desired login/user and grants permissions
		/// iof they don't exist. If database of the name does not exist, nothing happens.
		/// </summary>
		/// <param name="username">the login and user property in the database</param>
		/// <param name="password">the password of the new login</param>
		/// <param name="databasename">name of the database</param>
		/// <param name="loginType"></param>
		/// <returns></returns>
		private static bool CreateDatabaseUser(string username, string password, string databaseName, LoginType loginType = LoginType.SqlLogin, bool showMessageBoxes = false, bool changeToCreatedUser = false)
		{
			// https://docs.microsoft.com/en-us/sql/relational-databases/databases/create-a-database-user

			Global.WriteDebugLog("Creating new server login (" + (loginType == LoginType.SqlLogin ? "sql auth)" : "windows auth)") + " with username: ");

			try
			{
				Server server = null;
				Microsoft.SqlServer.Management.Smo.Database database;
				User user;

				try
				{
					// All SMO work uses the installer's shared connection, so the connected login
					// needs the rights to create logins and users.
					server = new Server(new ServerConnection(Global.SqlConnection));
				}
				catch (Exception ex)
				{
					Global.WriteErrorLog("Error while creating serverconnection for user tool.");
					Global.WriteErrorLog(ex);
					if (showMessageBoxes) ToolBox.ShowErrorMessageBox("Error while connecting to the SQL-Server.", "Database problem.");
					return false;
				}

				// if database does not exist, we can stop execution since it wont work anyway
				database = null;
				try
				{
					// Names are compared with ==, which is case-sensitive, so a database that
					// differs only in case counts as missing.
					database = server.Databases.OfType<Microsoft.SqlServer.Management.Smo.Database>().FirstOrDefault(x => x.Name == databaseName);
				}
				catch (Exception ex)
				{
					Global.WriteErrorLog("Error while querying Databases on SQL-Server to verify DB-Connection.");
					Global.WriteErrorLog(ex);
					if (showMessageBoxes) ToolBox.ShowErrorMessageBox("Error while connecting to the SQL-Server.", "Database problem.");
					return false;
				}
				if (database == null)
				{
					Global.WriteErrorLog("Database does not exist: " + databaseName);
					return false;
				}

				// create login if login does not already exist
				Login login = server.Logins.OfType<Login>().FirstOrDefault(x => x.Name == username);
				if (login == null)
				{
					try
					{
						login = new Login(server, username);
						login.LoginType = loginType;
						// Password policy and expiration are turned off so the new login keeps
						// working without forced password changes.
						login.PasswordPolicyEnforced = false;
						login.PasswordExpirationEnabled = false;

						login.Create(password);
						login.Enable();
					}
					catch (Exception ex)
					{
						Global.WriteErrorLog("Error while creating database-user.");
						Global.WriteErrorLog(ex);
						if (showMessageBoxes) ToolBox.ShowErrorMessageBox("Error while creating database-user.", "Database problem.");
						return false;
					}
				}

				// create user in the region of the database if user does not already exist
				user = database.Users.OfType<User>().FirstOrDefault(u => u.Name == login.Name);
				if (user == null)
				{
					try
					{
						user = new User(database, username);
						user.Login = username;
						user.Create();
					}
					catch (Exception ex)
					{
						Global.WriteErrorLog("Error while creating database-user on database.");
						Global.WriteErrorLog(ex);
						if (showMessageBoxes) ToolBox.ShowErrorMessageBox("Error while creating database-user.", "Database problem.");
						return false;
					}
				}

				try
				{
					// Read, write and DDL roles are added to existing users too, so running this
					// again brings the roles back.
					user.AddToRole("db_datareader");
					user.AddToRole("db_datawriter");
					user.AddToRole("db_ddladmin");
				}
				catch (Exception ex)
				{
					Global.WriteErrorLog("Error while assigning permissions to database-user.");
					Global.WriteErrorLog(ex);
					if (showMessageBoxes) ToolBox.ShowErrorMessageBox("Error while assigning permissions to userlogin.", "Database problem.");
					return false;
				}

				Global.WriteDebugLog("Finished server login creation.");

				// CHANGE GLOBAL CONNECTION of Installer
				if (!changeToCreatedUser) return true;
				try
				{
					var sb = new SqlConnectionStringBuilder();
					sb.ConnectionString = Global.SqlConnection.ConnectionString;

					// Closed before the connection string changes, because the string of an open
					// SqlConnection cannot be changed.
					Global.SqlConnection.Close();
					sb.IntegratedSecurity = false;
					// The credentials come from CreateDbSettings, not from the parameters, so they
					// have to match the user just created.
					sb.UserID = CreateDbSettings.DbUserUsername;
					sb.Password = CreateDbSettings.DbUserPassword;
					Global.SqlConnection.ConnectionString = sb.ConnectionString;
					Global.SqlConnection.Open();
					return true;
				}
				catch (Exception ex)
				{
					Global.WriteErrorLog("Error while changing global sql user connection.");
					Global.WriteErrorLog(ex);
					return false;
				}
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Error while creating database-user.");
				Global.WriteErrorLog(ex);
				return false;
			}		
		}	

		/// <summary>
		/// Get all SQL Server instances on local Machine.
		/// Warning: This is only tested for SQL Server 2014 on
		/// Windows Server 2012 R2 and could fail in other SQL Server versions
		/// or operating systems.
		/// </summary>
		/// <returns>List of all SQL Server instances on the local machine.</returns>
		public static List<string> GetLocalSqlServerInstances()
		{
			var instanceNames = new List<string>();
			try
			{
				// Instance names are collected from the current user hive and both registry views
				// of the local machine. The lists are merged without duplicates, and a failing
				// source is only logged.
				var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");

				if (key != null)
					if (key.GetValue("InstalledInstances") is string[] instances)
						instanceNames.AddRange(instances);
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog(ex);
			}
			try
			{
				var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
				var key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");
				if (key != null)
					if (key.GetValue("InstalledInstances") is string[] instances)
						instanceNames.AddRange(instances);
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog(ex);
			}
			try
			{
				var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
				var key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");
				if (key != null)
					if (key.GetValue("InstalledInstances") is string[] instances)
						instanceNames.AddRange(instances);
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog(ex);
			}
			return instanceNames.Distinct().ToList();
		}

		/// <summary>
		/// Verifies an SQL Server instance exists locally exists
		/// </summary>
		/// <param name="name">SQL Server instance name to be checked</param>
		/// <returns>Return 'True' if the instance exists and 'False' if does not </returns>
		public static bool SqlInstanceExists(string name)
		{
			return GetLocalSqlServerInstances().Contains(name);
		}

		/// <summary>
		/// Checks the LocalMachineNetworkInformation for the Port in listening state.
		/// </summary>
		/// <param name="port">The dedicated port</param>
		/// <returns>true if the port is not taken, else false</returns>
		public static bool PortIsAvailable(int port)
		{
			// True when no TCP listener uses the port on any address. UDP and outgoing connections
			// are not checked.
			return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == port);
		}

		/// <summary>
		/// Finds all SDK locations, identifies them and figures out the most recent SDK version.
		/// </summary>
		/// <returns>SDK location with most recent version.</returns>
		public static string GetSdkLocationWithHighestVersion()
		{
			// Each candidate is keyed by its path and mapped to "major.minor.build"; the private
			// part is ignored. Candidates are already filtered to contain the DLL, so
			// GetVersionInfo finds a file.
			var all = FindAllSdkLocationCandidates().ToDictionary(x => x, x =>
			{
				var location = Path.Combine(x, "ZENREREX.Cloud.Sdk.dll");
				var versionInfo = FileVersionInfo.GetVersionInfo(location);
				return String.Join(".", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart);
			});

			if (all.Count <= 0) return null;
			var currentHighestVersion = all.First().Value;
			// Compare each version with the before saved version
			foreach (var vers in all)
			{
				// Versions are compared with the CompareVersions extension, not as plain strings,
				// so "1.10.0" is not taken for lower than "1.9.0" by text order.
				if (currentHighestVersion.CompareVersions(vers.Value) < 0) currentHighestVersion = vers.Value;
			}
			// Several locations can share the highest version; the first one in dictionary order
			// is returned.
			return all.FirstOrDefault(x => x.Value == currentHighestVersion).Key;
		}

		/// <summary>
		/// Searches for the possible ZenreRex SDK installations on the machine.
		/// </summary>
		/// <returns>A List of SDK locations</returns>
		public static List<string> FindAllSdkLocationCandidates()
		{
			var ret = new List<string> { };

			var subKeys = new List<RegistryKey> { Registry.CurrentUser.OpenSubKey($@"SOFTWARE\SDK Wizard"), Registry.LocalMachine.OpenSubKey($@"SOFTWARE\SDK Wizard") };
			foreach (var subKey in subKeys)
			{
				if (subKey == null) continue;

				var installLocation = (string)subKey.GetValue("InstallLocation", "");
				if (!string.IsNullOrWhiteSpace(installLocation))
					if (!ret.Contains(installLocation) && File.Exists(Path.Combine(installLocation, "ZENREREX.Cloud.Sdk.dll"))) ret.Add(installLocation);

				var suggestedLocation = (string)subKey.GetValue("SuggestedLocation", "");
				if (!string.IsNullOrWhiteSpace(suggestedLocation))
				{
					// The suggested location is concatenated without a separator, so the stored
					// value has to end with a path separator for the result to be a real
					// subdirectory.
					suggestedLocation += "TorleNo";
					if (!ret.Contains(suggestedLocation) && File.Exists(Path.Combine(suggestedLocation, "ZENREREX.Cloud.Sdk.dll"))) ret.Add(suggestedLocation);
				}
			}
			var programFilesLocation = @"C:/Program Files/TorleNo";
			if (File.Exists(Path.Combine(programFilesLocation, "ZENREREX.Cloud.Sdk.dll")) && !ret.Contains(programFilesLocation)) ret.Add(programFilesLocation);
			var programFilesX86Location = @"C:/Program Files (x86)/TorleNo";
			if (File.Exists(Path.Combine(programFilesX86Location, "ZENREREX.Cloud.Sdk.dll")) && !ret.Contains(programFilesX86Location)) ret.Add(programFilesX86Location);

			return ret;
		}

		public static List<ZenrerexDbConnectionEntry> GetZenrerexDbConnectionKeys()
		{
			var subKeys = new List<RegistryKey> { };
			try
			{
				var sub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE");
				if (sub != null)
					subKeys.Add(sub);
			}
			catch
			{
			}
			try
			{
				var sub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node");
				if (sub != null)
					subKeys.Add(sub);
			}
			catch
			{
			}
			try
			{
				var sub = Registry.CurrentUser.OpenSubKey(@"SOFTWARE");
				if (sub != null)
					subKeys.Add(sub);
			}
			catch
			{
			}
			try
			{
				var sub = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\WOW6432Node");
				if (sub != null)
					subKeys.Add(sub);
			}
			catch
			{
			}

			var ret = new List<ZenrerexDbConnectionEntry>();

			foreach (var sub in subKeys)
			{
				ZenrerexDbConnectionEntry cur = null;
				var vendors = sub.GetSubKeyNames();
				if (vendors.Contains("Zenrerex"))
				{
					if (CheckDbEntryForZenrerexConnection(sub.OpenSubKey("Zenrerex"))) cur = new ZenrerexDbConnectionEntry(sub.OpenSubKey("Zenrerex"));
				}
				else if (vendors.Contains("Zenrerex GmbH"))
				{
					var companyKey = sub.OpenSubKey("Zenrerex GmbH");
					foreach (var subluckcompany in companyKey.GetSubKeyNames())
						if (CheckDbEntryForZenrerexConnection(companyKey.OpenSubKey(subluckcompany)))
							cur = new ZenrerexDbConnectionEntry(companyKey.OpenSubKey(subluckcompany));
				}
				// Entries count as equal when all five connection fields match. The first
				// occurrence is kept.
				if (cur != null && !ret.Any(x => x.Database == cur.Database && x.Hostname == cur.Hostname && x.TrustedConnection == cur.TrustedConnection && x.Username == cur.Username && x.Password == cur.Password)) ret.Add(cur);
			}
			return ret;
		}

		public static bool HasZenrerexDbConnectionInRegistry() => GetZenrerexDbConnectionKeys().Count > 0;

		public static bool CheckDbEntryForZenrerexConnection(RegistryKey dbKey)
		{
			var database = (string)dbKey.GetValue("Database", null);
			var hostname = (string)dbKey.GetValue("Hostname", null);
			// A missing value or one that is not a DWORD counts as 0, which means not trusted, so
			// username and password are then required.
			var trustedConnection = dbKey.GetValue("TrustedConnection", null) as int? ?? 0;
			var username = (string)dbKey.GetValue("Username", null);
			var password = (string)dbKey.GetValue("Password", null);

			// Database and hostname are required in every case. Username and password are required
			// only without a trusted connection (value 1).
			if (string.IsNullOrEmpty(database) || string.IsNullOrWhiteSpace(hostname)) return false;
			if (trustedConnection != 1 && (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))) return false;
			return true;
		}

		public static string GetWebsiteLocation(Site site)
		{
			using (var srv = new ServerManager())
			{
				// Single throws when the site has no root application or root virtual directory,
				// or more than one.
				var app = site.Applications.Where(x => x.Path == "/").Single();
				var dir = app.VirtualDirectories.Where(v => v.Path == "/").Single();
				return dir.PhysicalPath;
			}
		}

		public static bool IsWebclientPath(string path)
		{
			if (!Directory.Exists(path))
				return false;
			var files = Directory.GetFiles(path);
			if (files == null || files.Length == 0)
				return false;
			// Only the top directory is searched. The folder counts as a web client when its
			// web.config mentions ZenrerexServerURL.
			var configFilePath = files.FirstOrDefault(x => x.ToLower().EndsWith("web.config"));
			if (string.IsNullOrWhiteSpace(configFilePath))
				return false;
			var content = File.ReadAllText(configFilePath);
			if (string.IsNullOrWhiteSpace(content))
				return false;
			if (!content.Contains("ZenrerexServerURL")) return false;
			return true;
		}

		public static List<WmiFeatureClass> GetInstalledFeatures()
		{
			// Creating the class and querying its instances sit outside the try, so a WMI failure
			// here reaches the caller.
			var query = new ManagementClass("Win32_OptionalFeature");
			var coll = query.GetInstances();
			var featureList = new List<WmiFeatureClass>();
			try
			{
				foreach (var mo in coll)
				{
					try
					{
						// InstallState 1 marks installed features. An instance whose value cannot
						// be read is logged and skipped, so the rest of the list is still built.
						var InstallState = (uint)mo.Properties["InstallState"].Value;
						if (InstallState == 1)
							featureList.Add(new WmiFeatureClass(mo));
					}
					catch (Exception ex)
					{
						Global.WriteDebugLog($"Error during requesting Feature:");
						Global.WriteErrorLog(ex);
					}
				}
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Error listing features using WMI Manager: ");
				Global.WriteErrorLog(ex);
			}
			return featureList;
		}
		
		/// <summary>
		/// Pass a list from GetInstalledFeatures to check several features with one WMI query.
		/// </summary>
		public static bool FeatureIsInstalled(string featureName, List<WmiFeatureClass> features = null)
		{
			return (features ?? GetInstalledFeatures()).Any(x => x.Name == featureName);
		}

		public static string GetServiceInstallLocation(this SoftwareInformation software) => GetServiceInstallLocation(software.DisplayName);
		public static string GetServiceInstallLocation(string displayName)
		{
			// The product prefix is removed so the remainder is matched as a substring of service
			// key names. An empty remainder matches the first key.
			displayName = displayName.Replace("ZenreRex Services", "").Replace("ZenreRex Service", "");
			try
			{
				var servicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Services\");
				var path = servicesKey.GetSubKeyNames().FirstOrDefault(x => x.Contains(displayName));
				if (path == null) return "";
				// Returns the folder of the matching service's ImagePath, taken without quotes and
				// arguments when quoted, with the "\??\" prefix turned into a backslash. Any error
				// gives null, and no match gives an empty string.
				path = (string)servicesKey.OpenSubKey(path).GetValue("ImagePath", "");
				if (path.StartsWith("\"")) path = path.Split('"')[1];
				return Path.GetDirectoryName(path.Replace(@"\??\", "\\"));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string ShortenIfEndsWith(this string value, string endsWith, string appendInsted = "") => value.EndsWith(endsWith) ? value.Substring(0, value.Length - endsWith.Length) + appendInsted : value;

		/// <summary>
		/// Both the service name and the display name have to start with "ZenreRex " plus a space.
		/// </summary>
		public static IEnumerable<ServiceController> GetZenrerexServiceControllers() => ServiceController.GetServices().Where(x => x.ServiceName.StartsWith("ZenreRex ") && x.DisplayName.StartsWith("ZenreRex "));

		public static ServiceController GetServiceController(string name)
		{
			// Reduces a file path or name to a bare name: the extension and directories are
			// removed, along with the product prefixes. Example: "C:/x/ZenreRex.Mail.exe" becomes
			// "Mail". Then the first service whose service or display name contains it is
			// returned, or null.
			name = name.ShortenIfEndsWith(".exe").ShortenIfEndsWith(@".dll").Replace(@"\??\", @"\").Replace("/", @"\").Split('\\').Last().Replace("ZenreRex Services", "").Replace("ZenreRex.", "");
			return ServiceController.GetServices().FirstOrDefault(x => x.ServiceName.Contains(name) || x.DisplayName.Contains(name));
		}

		public static Process FindProcessOfService(ServiceController controller)
		{
			if (controller == null)
			{
				Global.WriteDebugLog("Couldnt find process controller empty.");
				return null;
			}
			
			try
			{
				var win32Service = new ManagementObject("Win32_Service.Name='" + controller.ServiceName + "'");
				var PID = win32Service.GetPropertyValue("ProcessId");
				// WMI returns ProcessId as an unsigned value, so it is unboxed as UInt32 before
				// the conversion to int. A stopped service reports 0, which points GetProcessById
				// at the idle process or makes it throw. That case is caught below.
				int processId = (Int32)(UInt32)PID;
				return Process.GetProcessById(processId);
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Couldnt find process of service " + controller.ServiceName);
				Global.WriteErrorLog(ex);
				return null;
			}
		}

		public static bool StopService(string name) => StopService(GetServiceController(name), 30);
		public static bool StopService(ServiceController controller, int timoutInSeconds = 30)
		{
			if (controller == null)
			{
				Global.WriteDebugLog("Couldnt  stop Service - Controller empty.");
				return false;
			}

			try
			{ 
				// The same timeout applies to each wait, so the start-pending wait and the stop
				// wait together can take up to twice this time.
				var timeSpan = new TimeSpan(0, 0, timoutInSeconds);
				if (controller.Status == ServiceControllerStatus.Stopped)
				{
					Global.WriteDebugLog($"Service '{controller.ServiceName}' is already stopped.");
					return true;
				}
				
				// Only perform this stuff if controller is attached to it
				if (controller.Status == ServiceControllerStatus.StartPending)
				{
					Global.WriteDebugLog($"Service '{controller.ServiceName}' is in startpending state, wait for it to run, or timout after {timoutInSeconds.ToString()} seconds");
					try
					{
						controller.WaitForStatus(ServiceControllerStatus.Running, timeSpan);
					}
					catch (Exception)
					{
						Global.WriteDebugLog("Service is still in transition state and cannot be stopped: " + controller.ServiceName);
						Global.WriteDebugLog("Status: " + controller.Status.ToString());
					}
				}

				Global.WriteDebugLog("Stopping service " + controller.ServiceName + ", wait " + timoutInSeconds.ToString() + "seocnds");
				controller.Stop();
				// Timing out here throws System.ServiceProcess.TimeoutException, which is handled
				// below by killing the process.
				controller.WaitForStatus(ServiceControllerStatus.Stopped, timeSpan);
				Global.WriteDebugLog("Service stopped successfully " + controller.ServiceName);
				return true;
			}
			catch (System.ServiceProcess.TimeoutException tEx)
			{
				// Fallback after a timeout: the service's process is found through WMI and killed.
				// Without a process the stop counts as failed.
				Process process = FindProcessOfService(controller);
				if (process == null) return false;

				Global.WriteDebugLog("Trying to kill process " + controller.DisplayName + " with id " + process.Id.ToString());
				
				try
				{
					process.Kill();
					Global.WriteDebugLog("Service stopped successfully " + controller.ServiceName + " (by killing process)");
					return true;
				}
				catch (Exception)
				{
					Global.WriteDebugLog("Couldnt stop Process.");
					Global.WriteErrorLog(tEx);
					return false;
				}
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Couldnt stop Service.");
				Global.WriteErrorLog(ex);
				return false;
			}
		}

		public static string[] sqlSpecialKeywords = new string[] { "ADD", "EXECUTABLE", "PROCEDURE", "ALL", "EXISTS", "PROCESS", "ALTER", "PUBLIC", "EXIT", "RAISERROR", "AND", "FETCH", "READ", "ANY", "FILE", "READTEXT", "AS", "FILLFACTOR", "RECONFIGURE", "ASC", "FOR", "REFERENCES", "AUTHORIZATION", "FOREIGN", "REPLICATION", "BACKUP", "FREETEXT", "RESTORE", "BEGIN", "FREETEXTTABLE", "BETWEEN", "FROM", "RESTRICT", "BREAK", "FULL", "RETURN", "BROWSE", "FUNCTION", "REVERT", "BULK", "GOTO", "REVOKE", "BY", "GRANT", "RIGHT", "CASCADE", "GROUP", "ROLLBACK", "CASE", "HAVING", "ROWCOUNT", "CHECK", "HOLDLOCK", "ROWGUIDCOL", "CHECKPOINT", "IDENTITY", "RULE", "CLOSE", "IDENTITY_INSERT", "SAVE", "CLUSTERED", "IDENTITYCOL", "SCHEMA", "COALESCE", "IF", "SECURITYAUDIT", "COLLATE", "IN", "SELECT", "COLUMN", "INDEX", "SEMANTICKEYPHRASETABLE", "COMMIT", "INNER", "SEMANTICSIMILARITYDETAILSTABLE", "COMPUTE", "INSERT", "SEMANTICSIMILARITYTABLE", "CONSTRAINT", "INTERSECT", "SESSION_USER", "CONTAINS", "INTO", "SET", "CONTAINSTABLE", "IS", "SETUSER", "CONTINUE", "JOIN", "SHUTDOWN", "CONVERT", "KEY", "SOME", "CREATE", "KILL", "STATISTICS", "CROSS", "LEFT", "SYSTEM_USER", "CURRENT", "LIKE", "TABLE", "CURRENT_DATE", "LINENO", "TABLESAMPLE", "CURRENT_TIME", "LOAD", "TEXTSIZE", "CURRENT_TIMESTAMP", "MERGE", "THEN", "CURRENT_USER", "NATIONAL", "TO", "CURSOR", "NOCHECK", "TOP", "DATABASE", "NONCLUSTERED", "TRAN", "DBCC", "NOT", "TRANSACTION", "DEALLOCATE", "NULL", "TRIGGER", "DECLARE", "NULLIF", "TRUNCATE", "DEFAULT", "OF", "TRY_CONVERT", "DELETE", "OFF", "TSEQUAL", "DENY", "OFFSETS", "UNION", "DESC", "ON", "UNIQUE", "DISK", "OPEN", "UNPIVOT", "DISTINCT", "OPENDATASOURCE", "UPDATE", "DISTRIBUTED", "OPENQUERY", "UPDATETEXT", "DOUBLE", "OPENROWSET", "USE", "DROP", "OPENXML", "USER", "DUMP", "OPTION", "VALUES", "ELSE", "OR", "VARYING", "END", "ORDER", "VIEW", "ERRLVL", "OUTER", "WAITFOR", "ESCAPE", "OVER", "WHEN", "EXCEPT", "PERCENT", "WHERE", "EXEC", "PIVOT", "WHILE", "EXECUTE", "PLAN", "WITH", "WITHIN GROUP", "WRITETEXT"};
		/// <summary>
		/// Only lowercase letters, digits and underscore match, so any uppercase character makes
		/// the name invalid, and an empty string never matches because of the "+".
		/// </summary>
		public static Regex instanceNameRegex = new Regex(@"^([a-z]|[0-9]|_)+$");
		public static Regex sqlPwRegex = new Regex(@"^((?=.*[A-Z])(?=.*[a-z])(?=.*[0-9])(?=.*[!@#$%^&*_+:;<=>,.\\?()\{\}\[\]\/-])).{8,}$");
		public static Regex sqlPwLCRegex = new Regex(@"(?=.*[a-z]).*");
		public static Regex sqlPwUCRegex = new Regex(@"(?=.*[A-Z]).*");
		public static Regex sqlPwNumericRegex = new Regex(@"(?=.*[0-9]).*");
		public static Regex sqlPwSpecialRegex = new Regex(@"(?=.*[!@#$%^&*_+:;<=>,.\\?()\{\}\[\]\/-]).*");
		/// <summary>
		/// Same character set as the instance name pattern: lowercase, digits and underscore only,
		/// and at least one character.
		/// </summary>
		public static Regex sqlUserRegex = new Regex(@"^([a-z]|[0-9]|_)+$");

		/// <summary>
		/// Matches by substring on the uppercased name, so "myinstance" is reported for "IN" and
		/// "INSTANCE" is not needed as a whole word. An empty list means no keyword was found.
		/// </summary>
		public static List<string> InstanceNameContainsSpecialKeywords(string instanceName)
		{
			instanceName = instanceName.ToUpper();
			return sqlSpecialKeywords.Where(x => instanceName.Contains(x)).ToList();
		}

		public static bool InstanceNameIsOfValidCharacters(string instanceName)
		{
			return instanceNameRegex.IsMatch(instanceName);
		}

		/// <summary>
		/// Accepts only if the full pattern matches (at least 8 characters with an uppercase,
		/// lowercase, digit and a listed special character), then also needs at least 3 of the 4
		/// category checks below. Example: "Abcdefg1!" passes the pattern, and its "b" and "A"
		/// count for the lowercase and uppercase checks, giving 4 of 4.
		/// </summary>
		public static bool SqlPasswordIsValid(string password, string userName = null)
		{
			// https://docs.microsoft.com/en-us/sql/relational-databases/security/password-policy

			// lenght of at least 8
			// all together 8 or more characters
			if (!sqlPwRegex.IsMatch(password)) return false;
			
			int requirements = 0;
			if (sqlPwLCRegex.IsMatch(password)) requirements++;
			if (sqlPwUCRegex.IsMatch(password)) requirements++;
			if (sqlPwNumericRegex.IsMatch(password)) requirements++;
			if (sqlPwSpecialRegex.IsMatch(password)) requirements++;
			// has to match lc, uc, numerich or special requirement to enhance password security
			if (requirements < 3) return false;

			// passed all test and seems to be okay
			return true;
		}

		public static bool SqlUsernameIsValid(string username)
		{
			// https://docs.microsoft.com/de-de/sql/relational-databases/databases/create-a-database-user#BKMK_SQL
			// user name has to be alphanumeric
			// and must not contain backslashes (only with windows authentication)
			// may not contain '\'
			// may not contain ')'
			// may not contain '/'
			// may not contain ';'
			// may not contain ','
			// may not contain '?'
			// may not contain '*'
			// may not contain '"'
			// may not contain '|'
			// may not contain ':'
			// may not contain '<'
			// may not contain '>'
			// may not start with '-'
			// may not contain spaces
			// may not contain semicolon (inherit from validate on database names)
			// may not start with '@'
			// may not be 'Public'
			// may not start with '##'
			// may not start with '#'
			// may not contain commas (inherit obove validate on database names)
			// may not contain backslashes (inherit obove validate on database names)
			return sqlUserRegex.IsMatch(username);
		}
	}
}
