/*
 * Creates the application database during installation, opens it and records the connection
 * settings for later use. DoDownload does no work and only reports completion. MainTask runs
 * DoCreate, which closes the shared Global.SqlConnection and creates the database through the SDK
 * while forwarding SDK progress to the progress bar events. It then reopens that connection with
 * retries, optionally adds a database user, writes registry values and a DefaultIni.dat file,
 * opens the database through the SDK and imports the license. The two CreateAmtangeeUser overloads
 * add a user named after the current Windows account, either directly or through reflection on a
 * given SDK assembly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using AMTANGEE.SDK;
using Microsoft.Win32;

namespace InstallWizard.Tasks
{
    class CreateDbTask : IUpdatesProgressBar, ITask
    {
		public string TaskDisplayName { get; set; }
		public ITask NextTask { get; set; }


		/// <summary>
		/// Only this class can set it and none of its members does, so it stays null;
		/// DownloadComplete starts as true instead.
		/// </summary>
		public Task DownloadTask { get; private set; }
		public bool DownloadComplete { get; private set; }
		public bool DownloadRunning { get; private set; }
		public event EventHandler.TaskFinished DownloadFinished;


		/// <summary>
		/// Its result is 0 on success and -1 on failure, matching the flag passed to
		/// MainTaskFinished.
		/// </summary>
		public Task<int> MainTask { get; private set; }
		public bool MainTaskComplete { get; private set; }
		public bool MainTaskRunning { get; private set; }
		public event EventHandler.TaskFinished MainTaskFinished;


		public event EventHandler.SetupProgressBarEventHandler OnSetupProgressBar;
		public event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
		public event EventHandler.HideProgressBarEventHandler OnHideProgressBar;

		/// <summary>
		/// SDK progress sink, built anew in each DoCreate run; it is null before the first run,
		/// which is why the maximum handler falls back to position 0.
		/// </summary>
		private ProgressThing _progressThing;
		/// <summary>
		/// Starts at 54, the same fixed maximum DoCreate shows before the SDK reports its own; any
		/// positive maximum from the SDK replaces it.
		/// </summary>
		private int _progressMasimum;

		public CreateDbTask()
		{
			TaskDisplayName = "CreateDbTask";

			DownloadComplete = true;
			_progressMasimum = 54;

			// Constructing a Task<int> leaves it in the Created state, so DoCreate runs only once
			// the owner calls Start on MainTask.
			MainTask = new Task<int>(DoCreate);
		}

		public void DoDownload()
		{
			DownloadRunning = false;
			DownloadComplete = true;

			// Shows a one-step bar at 0 and then reports success straight away, since nothing is
			// downloaded.
			OnSetupProgressBar?.Invoke(this, "Text.", 1, 0);
			DownloadFinished?.Invoke(this, true, null, null);
		}


        /// <summary>
        /// SDK callback for a new maximum; zero or negative values are ignored. The assignment
        /// inside the call stores the maximum for later position updates. For example, a maximum of
        /// 120 at position 30 redraws the bar as 30 of 120.
        /// </summary>
        public void ProgressThing_OnMaximumChanged(int newValue, int oldValue)
        {
            if (newValue > 0)
            {
                OnSetupProgressBar.Invoke(this, "Text..", _progressMasimum = newValue, _progressThing?.Position ?? 0);
            }
        }


        /// <summary>
        /// Position updates reuse the last stored maximum; a position of 0 is ignored.
        /// </summary>
        public void ProgressThing_OnPositionChanged(int newValue, int oldValue)
        {
            if (newValue > 0)
            {
                OnSetupProgressBar.Invoke(this, "Text..", _progressMasimum, newValue);
            }
        }


        /// <summary>
        /// Each return first clears MainTaskRunning and raises MainTaskFinished with a success flag
        /// that matches the result, 0 or -1.
        /// </summary>
        public int DoCreate()
		{
			MainTaskRunning = true;
			Global.WriteDebugLog("Creating database ...");

			OnSetupProgressBar?.Invoke(this, "Text..", _progressMasimum, 0);

			// A blank or whitespace-only setting falls back to the relative folder Updates\, which
			// SetDefaultIni later uses as its base.
			string updatePath = string.IsNullOrWhiteSpace(InstallWizard.Settings.UpdatePathSettings.UpdatePathLocation) ? @"Updates\" : InstallWizard.Settings.UpdatePathSettings.UpdatePathLocation;
			Thread.Sleep(5000);

			// A failure to close is only logged, and creation goes ahead. The connection is
			// reopened after creation.
			if (Global.SqlConnection != null && Global.SqlConnection.State == ConnectionState.Open)
			{
				try
				{
					Global.WriteDebugLog("Closing open sql connection.");
					Global.SqlConnection.Close();
				}
				catch (Exception e)
				{
					Global.WriteDebugLog("Error while closing open sql connection:");
					Global.WriteDebugLog(e);
				}
			}


            AMTANGEE.SDK.Global.LogDirectory = Global.TempPath;
            AMTANGEE.SDK.Global.LogLevel = AMTANGEE.SDK.Global.LogLevels.Debug;

            // When the wizard installs SQL Server itself, the target is the local named instance,
            // so instance name SQLEXPRESS gives .\SQLEXPRESS. Otherwise the configured data source
            // is used.
            string server = InstallWizard.Settings.SqlServerInstallSettings.InstallSqlServer ?
				@".\" + InstallWizard.Settings.SqlServerInstallSettings.InstanceName :
				InstallWizard.Settings.SqlConnectionSettings.DataSource;

			string database = InstallWizard.Settings.CreateDbSettings.DesiredDatabaseName;

			// Windows authentication is used only for an existing server with integrated security.
			// A freshly installed instance is always reached as sa with the SA password from the
			// settings.
			bool winAuth = !InstallWizard.Settings.SqlServerInstallSettings.InstallSqlServer && InstallWizard.Settings.SqlConnectionSettings.IntegratedSecurity;

			string username = "";
            string password = "";

			if (!winAuth)
			{
				username = InstallWizard.Settings.SqlServerInstallSettings.InstallSqlServer ?
					"sa" :
					InstallWizard.Settings.SqlConnectionSettings.UserName;
					
				password = InstallWizard.Settings.SqlServerInstallSettings.InstallSqlServer ?
					InstallWizard.Settings.SqlServerInstallSettings.SaPassword :
					InstallWizard.Settings.SqlConnectionSettings.Password;
			}

				

			Global.WriteDebugLog("Creating Database AMTANGEE? ...");
			try
			{
				// The 54-step bar stays until the SDK reports positive values through the
				// ProgressThing handlers.
				OnSetupProgressBar.Invoke(this, "Text...", 54, 0);
				_progressThing = new ProgressThing(ProgressThing_OnPositionChanged, ProgressThing_OnMaximumChanged, null, null, null);

                if (winAuth)
					AMTANGEE.DB.Create(server, database, _progressThing);
				else
					AMTANGEE.DB.Create(server, database, username, password, _progressThing);
						
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Something did not work?");
				Global.WriteErrorLog(ex);
				MainTaskRunning = false;
				MainTaskFinished?.Invoke(this, false, null, null);
				return -1;
			}
			Global.WriteDebugLog("But we made it.");

			// Resets the bar to 0 of 0 once creation has returned.
			OnSetupProgressBar?.Invoke(this, "Text", 0, 0);


			// Reopens the connection only if it exists and is closed. Trace: the counter starts at
			// 6 and each failure lowers it, sleeping five seconds before the next try. The sixth
			// failure reaches 0, shows the error box and returns -1. A success sets the counter to
			// 0 to leave the loop.
			if (Global.SqlConnection != null && Global.SqlConnection.State != ConnectionState.Open)
			{
				int counter = 6;
				while (counter > 0)
				{
					try
					{
						Global.SqlConnection.Open();
						counter = 0;
					}
					catch (Exception ex)
					{
						Global.WriteErrorLog(ex);

						//Try a couple of times to give sql time to setup all db files, DDL locks etc.
						counter--;
						if (counter > 0)
							Global.WriteErrorLog("Failed, retrying ...");
						else if (counter == 0)
						{
							Global.WriteErrorLog("Failed last try.");
							Global.WriteErrorLog(ex);
                            ToolBox.ShowErrorMessageBox("Could not open the sql connection!", "This shouldn't happen right after the creation of the database.");
							MainTaskRunning = false;
							MainTaskFinished.Invoke(this, false, null, null);
							return -1;
						}
						Thread.Sleep(5000);
					}
				}
			}


			if (InstallWizard.Settings.CreateDbSettings.CreateUserForDatabase)
			{
				ToolBox.CreateDatabaseUserSqlAuth(InstallWizard.Settings.CreateDbSettings.DbUserUsername, InstallWizard.Settings.CreateDbSettings.DbUserPassword, InstallWizard.Settings.CreateDbSettings.DesiredDatabaseName, false, false);
			}

			// Both calls catch and log their own exceptions, so a failed registry or ini write
			// does not fail the task.
			SetRegistryKey();
			SetDefaultIni(server, database, winAuth, username, password, updatePath);


				

			Global.WriteDebugLog("Opening Database AMTANGEE? ...");

			// A failure here returns -1 even though the database, registry values and ini file are
			// already in place.
			try
			{
				if (winAuth)
					AMTANGEE.DB.Open(server, database);
				else
					AMTANGEE.DB.Open(server, database, username, password);

			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Something did not work?");
				Global.WriteErrorLog(ex);
				MainTaskRunning = false;
				MainTaskFinished?.Invoke(this, false, null, null);
				return -1;
			}
			Global.WriteDebugLog("But we made it.");

			// - - - license - - -
            bool wasErr = false;
			// A false result from Import, or an exception in the license-location call, is only
			// logged, and the task still succeeds. An exception thrown by License.Import itself
			// reaches the outer catch while wasErr is still false, so the task then fails with -1.
			try
			{
				if (License.Import(Global.ChosenLicenseFile))
				{
					try
					{
						Global.WriteDebugLog("Connecting license GUID " + AMTANGEE.SDK.Global.OwnLocation.LicenseGuid.ToString() + " with location " + AMTANGEE.SDK.Global.OwnLocation.Guid.ToString() + ".");
						// Links this location's license GUID to its location GUID through the
						// license service. A false Success is not treated as an error.
						var resp2 = Global.LicenseServiceClient.SetLicenseLocation(AMTANGEE.SDK.Global.OwnLocation.LicenseGuid, AMTANGEE.SDK.Global.OwnLocation.Guid, null);
						if (resp2.Success)
						{
							Global.WriteDebugLog("Success.");
						}
					}
					catch (Exception ex)
					{
						Global.WriteDebugLog("Exception while importing license file.");
						Global.WriteErrorLog(ex);
					}
				}
				else
				{
					Global.WriteDebugLog("License file is null or empty.");
				}
                wasErr = true;
			}
			catch (Exception ex)
			{
                if (wasErr)
                {
                    Global.WriteDebugLog("Importing the license file not sucessfull but we continue.");
                    MainTaskComplete = true;
                    MainTaskRunning = false;
                    MainTaskFinished.Invoke(this, true, null, null);
                    return 0;
                }
                Global.WriteDebugLog("There has been an exception while importing the license file.");
				Global.WriteErrorLog(ex);
				MainTaskRunning = false;
				MainTaskFinished?.Invoke(this, false, null, null);
				return -1;
			}


			MainTaskComplete = true;
			MainTaskRunning = false;
			MainTaskFinished.Invoke(this, true, null, null);
			return 0;
		}

		/// <summary>
		/// Writes DefaultIni.dat to updatePath\Amtangee\Cloud\SDK as key=value lines joined by
		/// newlines. File.WriteAllText does not create folders, so a missing directory throws and
		/// is only logged.
		/// </summary>
		private void SetDefaultIni(string hostname, string database, bool winAuth, string username, string password, string updatePath)
		{
			try
			{
                Global.WriteDebugLog("Creating new DefaultIni.dat ...");

                // A leading dot or backslash is replaced by this machine's name. For ".\" only the
                // dot is replaced, so ".\SQLEXPRESS" becomes MACHINE\SQLEXPRESS.
                if (hostname.StartsWith(@".\"))
					hostname = Environment.MachineName + hostname.Substring(1);
				else if (hostname.StartsWith(@"\"))
					hostname = Environment.MachineName + hostname.Substring(@"\".Length);
				else if (hostname.StartsWith("."))
					hostname = Environment.MachineName + hostname.Substring(1);

				// With Windows authentication the credentials are blanked and PasswordEncryption
				// is Off. With SQL authentication a non-empty password is stored in SDK-encrypted
				// form, and an empty one stays empty.
				if (winAuth)
					username = password = "";

				var lines = new List<string>()
				{
					"[DefaultSqlConnections]",
					$"Hostname={hostname}",
					$"Username={username}",
					$"Password={(password.Length > 0 ? AMTANGEE.DB.EncryptPassword(password) : "")}",
					$"DefaultSqlDatabase={database}",
					$"PasswordEncryption={(winAuth ? "Off" : "On")}",
					"FallBackLanguage=English"
				};
				var saveTo = Path.Combine(updatePath, @"Amtangee\Cloud\SDK", "DefaultIni.dat");
				File.WriteAllText(saveTo, string.Join(Environment.NewLine, lines));

				Global.WriteDebugLog("Success.");
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Could not set default database via default ini.");
				Global.WriteErrorLog(ex);
			}
		}


		public void CreateAmtangeeUser()
		{
			AMTANGEE.SDK.Global.DoNotCheckRights = true;
            var user = new AMTANGEE.SDK.Users.User();
            user.Name = WindowsIdentity.GetCurrent().Name;
			user.DisplayName = "Developer";
			user.Save();
		}

		/// <summary>
		/// Each reflective step has its own try block and returns false at the first failure, after
		/// logging which step failed. It returns true only after both the user and its device are
		/// saved. A type that is not found makes GetType return null, so the next call throws and
		/// is caught by that step.
		/// </summary>
		public bool CreateAmtangeeUser(Assembly sdk)
		{
			try
			{
				var type = sdk.GetType("AMTANGEE.Global");
				// DoNotCheckRights is read as a static property, hence the null target.
				type.GetProperty("DoNotCheckRights").SetValue(null, true);
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not set property 'DoNotCheckRights' in Type 'AMTANGEE.Global'!");
				Global.WriteErrorLog(ex);
				return false;
			}


			MethodInfo save = null;
			try
			{
				var type = sdk.GetType("AMTANGEE.SDK.Users.User");
				save = type.GetMethod("Save");
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not load save via Reflection method of Type 'AMTANGEE.Users.User'!");
				Global.WriteErrorLog(ex);
				return false;
			}

			object user = null;
			try
			{
				// Assembly.CreateInstance returns null for an unknown type name, which then fails
				// in the next step's GetType call.
				user = sdk.CreateInstance("AMTANGEE.SDK.Users.User");
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not create instance of Type 'AMTANGEE.SDK.Users.User'!");
				Global.WriteErrorLog(ex);
				return false;
			}

			try
			{
				PropertyInfo name = user.GetType().GetProperty("Name");
				name.SetValue(user, WindowsIdentity.GetCurrent().Name);
				PropertyInfo displayName = user.GetType().GetProperty("DisplayName");
				displayName.SetValue(user, "Developer");
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not set Name and DisplayName via Reflection for object of Type 'AMTANGEE.SDK.Users.User'!");
				Global.WriteErrorLog(ex);
				return false;
			}

			try
			{
				// The user is saved before its Device is built, because the Device constructor
				// receives the user object.
				save.Invoke(user, new object[] { });
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not execute 'Save' method on/for object of Type 'AMTANGEE.SDK.Users.User'!");
				Global.WriteErrorLog(ex);
				return false;
			}


			object service = null;
			try
			{
				var type = sdk.GetType("AMTANGEE.Global");
				service = type.GetProperty("UserServiceClient").GetValue(null);
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not get UserServiceClient property via Reflection on object of Type 'AMTANGEE.Global'!");
				Global.WriteErrorLog(ex);
				return false;
			}


			object device = null;
			try
			{
				// The + separates the nested type Device from its declaring type User in
				// reflection names. Activator picks the constructor that takes the service client
				// and the user.
				Type type = sdk.GetType("AMTANGEE.SDK.Users.User+Device");
				device = Activator.CreateInstance(type, new object[] { service, user });
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not create instance of Type 'AMTANGEE.Users.User+Device'!");
				Global.WriteErrorLog(ex);
				return false;
			}

			try
			{
				device.GetType().GetMethod("Save").Invoke(device, new object[] { });
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog("Could not execute 'Save' method on/for object of Type 'AMTANGEE.SDK.Users.User+Device'!");
				Global.WriteErrorLog(ex);
				return false;
			}


			return true;
		}

		/// <summary>
		/// Writes the same default connection values into one HKCU key and one HKLM key, whose path
		/// depends on whether the process is 32-bit.
		/// </summary>
		public void SetRegistryKey()
		{
			Global.WriteDebugLog("Trying to set version registry.");

			try
			{
				var softwareKeys = new List<RegistryKey>()
				{
					Registry.CurrentUser.CreateSubKey(@"Software\AMTANGEE\SDKData\Settings", true)
				};

                
				if (ToolBox.Is32BitProcess)
					softwareKeys.Add(Registry.LocalMachine.CreateSubKey(@"Software\Wow6432Node\AMTANGEE\Settings", true));
				else
					softwareKeys.Add(Registry.LocalMachine.CreateSubKey(@"Software\AMTANGEE\SDKData\Settings", true));
				 
				// Username priority: the newly created database user, else blank under integrated
				// security, else the connection's user name. intAuth becomes 1 only when no user
				// is created and integrated security is on.
				string username = InstallWizard.Settings.CreateDbSettings.CreateUserForDatabase ? InstallWizard.Settings.CreateDbSettings.DbUserUsername : (InstallWizard.Settings.SqlConnectionSettings.IntegratedSecurity ? "" : InstallWizard.Settings.SqlConnectionSettings.UserName);
				string encryptedPassword = "";
				int intAuth = 0;
				try
				{
					if (InstallWizard.Settings.CreateDbSettings.CreateUserForDatabase)
						encryptedPassword = AMTANGEE.DB.EncryptPassword(InstallWizard.Settings.CreateDbSettings.DbUserPassword);
					else if (!InstallWizard.Settings.SqlConnectionSettings.IntegratedSecurity)
						encryptedPassword = AMTANGEE.DB.EncryptPassword(InstallWizard.Settings.SqlConnectionSettings.Password);
					else
						intAuth = 1;
				}
				catch (Exception ex)
				{
					// If encryption throws, an empty password is still written below.
					Global.WriteDebugLog("RegSetupRegKeysForAllUsers: Cannot encrypt password.");
					Global.WriteErrorLog(ex);
				}

				// Each key is written independently. An error on one is logged and the next is
				// still tried, and every key is closed either way.
				foreach (RegistryKey key in softwareKeys)
				{
					try
					{
						// Catalog and data source come straight from the connection settings, not
						// from the server and database that DoCreate computed.
						key.SetValue(@"DefaultInitialCatalog", InstallWizard.Settings.SqlConnectionSettings.InitialCatalog, RegistryValueKind.String);
						key.SetValue(@"DefaultDataSource", InstallWizard.Settings.SqlConnectionSettings.DataSource, RegistryValueKind.String);
						key.SetValue(@"DefaultIntegratedSecurity", intAuth, RegistryValueKind.DWord);
						key.SetValue(@"DefaultEncryptedPassword", encryptedPassword, RegistryValueKind.String);
						key.SetValue(@"DefaultUsername", username, RegistryValueKind.String);
					}
					catch (Exception ex)
					{
						Global.WriteDebugLog("Could not set Version in Registry: " + key.Name);
						Global.WriteErrorLog(ex);
					}
					key.Close();
				}
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog("Could not set Version in Registry.");
				Global.WriteErrorLog(ex);
			}
		}
	}
}
