/*
 * Wizard page that collects SQL Server connection details, verifies them and stores them in the
 * shared settings for later pages. Activate starts a background search for server instances, which
 * fills a static list that the server drop-down binds to once the search ends. Opening the
 * database drop-down connects with the current input and lists the user databases. CheckInput
 * validates the fields, and DoYourThing then opens Global.SqlConnection. That connection checks
 * the database version, reads the root location and can import a license.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
	/// <summary>
	/// Interaction logic for SqlConnectionControl.xaml
	/// </summary>
	public partial class SqlConnectionControl : UserControl, IPageControl
	{
        #region Property

        /// <summary>
        /// Backing field for PageContainer; DoYourThing uses it to set the page section's continue
        /// page.
        /// </summary>
        private IPageContainer _pageContainer;

        public IPageContainer PageContainer
        {
            get => _pageContainer;
            set => _pageContainer = value;
        }

        public UserControl ThisControl => this;

        public string Title => "Verbindung";

		public string Headline => Title;

		private bool _isInitialized;
		/// <summary>
		/// Set when the user opens the server drop-down while the search is still running, so
		/// sqlServerSearch_Completed reopens it.
		/// </summary>
		private bool _triedToOpen;
		/// <summary>
		/// Static, so every instance of this page shares the instances found by one search.
		/// </summary>
		private static readonly List<string> _sqlInstances = new List<string>();
		/// <summary>
		/// Static and set only once by StartSearch, so the search runs at most once while this
		/// field is non-null.
		/// </summary>
		public static Task SearchTask;
		/// <summary>
		/// Per-instance flag set by SearchInstances after the list is built; it is not set if the
		/// search throws.
		/// </summary>
		private bool isCompleted;
		/// <summary>
		/// True only while CbDataBase_DropDownOpened runs; BuildConnectionString reads it to choose
		/// a short timeout.
		/// </summary>
		private bool _dropDownOpening;

        #endregion


        #region Logic

        public SqlConnectionControl()
		{
			_triedToOpen = false;
			isCompleted = false;
			_dropDownOpening = false;

			this.InitializeComponent();

            // Set after InitializeComponent so RbUseWinAuth_Checked does nothing while the XAML is
            // still loading.
            _isInitialized = true;
        }

		public void Activate()
		{
			// Starts the instance search before the fields are prefilled; it does nothing if a
			// search already exists.
			this.StartSearch();
			CbServerName.Focus();
			if (SqlServerInstallSettings.InstallSqlServer)
			{
				if (!string.IsNullOrWhiteSpace(SqlServerInstallSettings.SaPassword))
				{
					TbSqlPassword.Password = SqlServerInstallSettings.SaPassword ?? "";

					RbUseSqlAuth.IsChecked = true;
				}

				// With the server installed by this wizard, the name is the local machine plus the
				// optional instance, e.g. machine PC1 and instance SQLEXPRESS give PC1\SQLEXPRESS.
				CbServerName.Text = Environment.MachineName + (string.IsNullOrWhiteSpace(SqlServerInstallSettings.InstanceName) ? "" : @"\" + SqlServerInstallSettings.InstanceName);
			}

			// When a new database will be created, no existing database is chosen, so the database
			// label and combo box are hidden.
			LbDataBase.Visibility = CbDataBase.Visibility = (CreateDbSettings.CreateDatabase ? Visibility.Collapsed : Visibility.Visible);
		}		

		public void StartSearch()
		{
			if (!isCompleted && SearchTask == null)
			{
				SearchTask = new Task(() => SearchInstances());
				SearchTask.Start();
			}
        }

        public bool CheckInput()
        {
			if (Global.IgnoreAllChecks)
				return true;

			// Collects every failed check, so the user sees all problems in one message box.
			var errorMsgs = new List<string>();

            if (string.IsNullOrEmpty(CbServerName.Text))
                errorMsgs.Add("Bitte wählen Sie einen Server aus!");

			// A null IsChecked counts as SQL authentication here, so user name and password are
			// then required.
			if (RbUseWinAuth.IsChecked != true)
			{
                if (string.IsNullOrEmpty(TbSqlUsername.Text))
                	errorMsgs.Add("Bitte geben Sie einen SQL-Benutzernamen an!");

                if (string.IsNullOrEmpty(TbSqlPassword.Password))
                	errorMsgs.Add("Bitte geben Sie ein SQL-Passwort an!");
            }

            if (!CreateDbSettings.CreateDatabase)
            {
                if (string.IsNullOrEmpty(CbDataBase.Text))
                    errorMsgs.Add("Bitte wählen Sie eine Datenbank aus!");
            }

            if (errorMsgs.Count > 0)
            {
                ToolBox.ShowCheckInputMessageBox(errorMsgs.ToArray());
                return false;
            }

            return true;
        }

		public async Task<bool> DoYourThing()
		{
			if (Global.IgnoreAllChecks)
				return true;
			// Sets the continue page before the connection attempt, whether or not it succeeds.
			if (PageContainer?.PageSection != null)
				PageContainer.PageSection.ContinuePage = PageContainer;

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = CbServerName.Text;
            builder.Encrypt = false;
            // The settings are written as the builder is filled, so they keep the entered values
            // even when the connection fails below.
            SqlConnectionSettings.DataSource = CbServerName.Text;

            if (RbUseWinAuth.IsChecked != true)
            {
                builder.UserID = SqlConnectionSettings.UserName = TbSqlUsername.Text;
                builder.Password = SqlConnectionSettings.Password = TbSqlPassword.Password;
                
            }
            else
            {
                builder.IntegratedSecurity = SqlConnectionSettings.IntegratedSecurity = true;
            }

            if (!CreateDbSettings.CreateDatabase)
                builder.InitialCatalog = SqlConnectionSettings.InitialCatalog = CbDataBase.Text;

            Global.SqlConnection = new SqlConnection(builder.ConnectionString);
            try
            {
                // Opens synchronously; any failure in this block falls through to the outer catch,
                // which shows a connection error and returns false.
                Global.SqlConnection.Open();

                if (!CreateDbSettings.CreateDatabase)
                {
                    // A null version stops the page, because the minimum version check cannot run
                    // without it.
                    string version = BackupDbSettings.CurrentDbVersion();

                    if (version == null)
                    {
                        ToolBox.ShowErrorMessageBox("Die aktuelle Version der Datenbank konnte nicht bestimmt werden!", "Unbekannte Datenbankversion!");
                        return false;
                    }

                    // Only the last dotted segment is compared, e.g. 1.18.21.1576 gives 1576,
                    // which passes, while 1.18.20.1500 gives 1500 and fails. A segment that is not
                    // an integer skips the check.
                    version = version.Split('.').Last();

                    int dotVersion = 0;

                    if (int.TryParse(version, out dotVersion) && dotVersion < 1576)
                    {
                        ToolBox.ShowErrorMessageBox("Die mindestversion der Datenbank muss 1.18.21.1576 sein!", "Unpassende Datenbankversion!");
                        return false;
                    }
                }

                if (CreateDbSettings.CreateDatabase)
                    SqlConnectionSettings.OwnLocation = Guid.Empty;
                else
                {
                    try
                    {
                        // Takes the oldest location with no parent as the own location. A null
                        // result makes the Guid cast throw, and the inner catch then stores
                        // Guid.Empty.
                        using (SqlCommand command = new SqlCommand("SELECT [Id] FROM [dbo].[Location] WHERE [ParentId] IS NULL ORDER BY DateCreated", Global.SqlConnection))
                            SqlConnectionSettings.OwnLocation = (Guid)command.ExecuteScalar();
                    }
                    catch (Exception ex) 
                    { 
                        Global.WriteErrorLog(ex);
                        SqlConnectionSettings.OwnLocation = Guid.Empty;
                    }
                }

				if (Global.LicenseOnly)
				{
					// License import failures are only logged inside InsertLicense and do not
					// change the true result.
					InsertLicense(builder.ConnectionString);
				}
				return true;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);

                ToolBox.ShowErrorMessageBox("Die Verbindung zur Datenbank konnte nicht hergestellt werden! "
                    + $"\nBitte überprüfen Sie Ihr(e) Passwort/Benutzername.", "Verbindung fehlgeschlagen!");
                return false;
            }
        }

        /// <summary>
        /// Opens the database through the library's own DB layer with the same connection string,
        /// then imports Global.ChosenLicenseFile. An open failure skips the import, and failures of
        /// either step are logged rather than shown.
        /// </summary>
        private void InsertLicense(String connectionString)
        {
            Global.WriteDebugLog($"Try to open database");
            try
            {
                AMTANGEE.DB.Open(connectionString);
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog($"Open failed");
                Global.WriteErrorLog(ex);
                return;
            }
            Global.WriteDebugLog($"Open OK");
            try
            {
                AMTANGEE.SDK.License.Import(Global.ChosenLicenseFile);
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog($"Import failed");
                Global.WriteErrorLog(ex);
            }
        }

        #endregion


        #region Events

        private void RbUseWinAuth_Checked(object sender, RoutedEventArgs e)
		{
			if (_isInitialized)
				TbSqlPassword.IsEnabled = TbSqlUsername.IsEnabled = !RbUseWinAuth.IsChecked.GetValueOrDefault();
		}
		public void SearchInstances()
		{
			try
			{
				// The static list is filled only once per process; a later call returns as soon as
				// it holds entries.
				if (_sqlInstances == null || _sqlInstances.Count > 0) return;

				SqlDataSourceEnumerator instance = SqlDataSourceEnumerator.Instance;
				DataTable dataSources = instance.GetDataSources();

				if (dataSources.Rows.Count > 0)
				{
					foreach (DataRow row in dataSources.Rows)
					{
						// Column 0 holds the server name and column 1 the instance name; e.g.
						// SRV01 and SQLEXPRESS become SRV01\SQLEXPRESS, and an empty instance
						// keeps just SRV01.
						var serverName = row[0].ToString();

						try
						{
							if (row[1].ToString() != "")
								serverName += @"\" + row[1].ToString();
						}
						catch { }

						_sqlInstances.Add(serverName);
					}
				}
				else
					_sqlInstances.Add("Keine Server gefunden");

				// Local instances go to the front unless the list already names them as the
				// machine name or (local). A null name stands for the default instance and adds
				// the bare machine name only if no placeholder is present.
				foreach (string instanceName in ToolBox.GetLocalSqlServerInstances())
					if (instanceName == null && !_sqlInstances.Contains("Keine Server gefunden") && !_sqlInstances.Contains("(local)") && !_sqlInstances.Contains(Environment.MachineName))
						_sqlInstances.Insert(0, Environment.MachineName + (instanceName == null ? "" : @"\" + instanceName));
					else if (instanceName != null && !_sqlInstances.Contains(@"(local)\" + instanceName) && !_sqlInstances.Contains(Environment.MachineName + @"\" + instanceName))
						_sqlInstances.Insert(0, Environment.MachineName + @"\" + instanceName);

				isCompleted = true;

                // The search runs on a pool thread, so the UI update is marshalled to the
                // dispatcher thread.
                Dispatcher.Invoke(() => sqlServerSearch_Completed());
			}
			catch (Exception ex)
			{
				// On failure, isCompleted stays false and the completion handler does not run.
				Global.WriteErrorLog(ex);
			}
		}

		private void sqlServerSearch_Completed()
		{
			ProgressRing.Visibility = Visibility.Collapsed;

			if (_triedToOpen)
			{
				CbServerName.IsDropDownOpen = true;
				_triedToOpen = false;
			}
		}

		private void CbServerName_DropDownOpened(object sender, EventArgs eventArgs)
		{
			// While the search is still running, the drop-down is closed again and _triedToOpen
			// marks it for reopening when the search completes.
			if (SearchTask != null && !isCompleted && SearchTask.Status != TaskStatus.RanToCompletion)
			{
				ProgressRing.Visibility = Visibility.Visible;
				_triedToOpen = true;

				CbServerName.IsDropDownOpen = false;
			}
			else if (_sqlInstances != null && _sqlInstances.Count > 0)
			{
				CbServerName.ItemsSource = _sqlInstances;

                // A single entry, such as the not-found placeholder, is also copied into the text.
                if (_sqlInstances.Count == 1)
                    CbServerName.Text = _sqlInstances[0];
            }
		}

        /// <summary>
        /// Builds the connection string used to list databases; it returns null for an empty server
        /// name, which makes the caller skip the query.
        /// </summary>
        private string BuildConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

            if (CbServerName.Text.Length == 0)
            {
                return null;
            }

            builder.DataSource = CbServerName.Text;
            builder.Encrypt = false;
			if (RbUseSqlAuth.IsChecked.GetValueOrDefault())
			{
				builder.UserID = TbSqlUsername.Text;
				builder.Password = TbSqlPassword.Password;
			}
			else
			{
				builder.IntegratedSecurity = true;
			}

			// During the database drop-down, a 3-second timeout applies and no initial catalog is
			// set, so the connection opens the login's default database.
			if (_dropDownOpening)
				builder.ConnectTimeout = 3;
			else if(CbDataBase.Text.Length > 0)
				builder.InitialCatalog = CbDataBase.Text;

			return builder.ConnectionString;
        }

        /// <summary>
        /// Runs synchronously on the UI thread; the wait cursor and progress ring are reset at the
        /// end on every path, because errors are caught inside.
        /// </summary>
        private void CbDataBase_DropDownOpened(object sender, EventArgs e)
        {
            _dropDownOpening = true;
            this.ProgressRingDataBase.Visibility = Visibility.Visible;
            this.Cursor = Cursors.Wait;

            try
            {
                this.CbDataBase.ItemsSource = null;
            }
            catch { }
			CbDataBase.ItemsSource = null;

			string connectionString = BuildConnectionString();

			if (!string.IsNullOrWhiteSpace(connectionString))
			{
				using (var connection = new SqlConnection(connectionString))
				{
					try
					{
						connection.Open();

						var items = new List<string>();

						// Lists every database except the four system databases master, model,
						// msdb and tempdb.
						using (SqlDataAdapter adapter = new SqlDataAdapter("SELECT name FROM master.dbo.sysdatabases where name != 'master' and name != 'model' and name != 'msdb' and name != 'tempdb'", connection))
						{
							DataTable dt = new DataTable();
							adapter.Fill(dt);

							foreach (DataRow row in dt.Rows)
								items.Add(row[0].ToString());
						}

						items.Sort();

						CbDataBase.ItemsSource = items;
                        // When only one database exists, it is selected and the drop-down closed,
                        // so the user does not have to pick it.
                        if (CbDataBase.Items.Count == 1)
                        {
                            CbDataBase.SelectedIndex = 0;
                            CbDataBase.IsDropDownOpen = false;
                        }
                    }
					catch (SqlException ex)
					{
						// Connection and query errors are shown as raw messages, leaving the list
						// empty.
						MessageBox.Show(ex.Message);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}

            _dropDownOpening = false;
            this.ProgressRingDataBase.Visibility = Visibility.Collapsed;
            this.Cursor = Cursors.Arrow;
        }

        #endregion
    }
}
