/*
 * Collects the name of a new database and the login for its new user, checks them, and stores them
 * in the shared settings. CheckInput gathers every problem into one list and shows them together.
 * DoYourThing, which is expected to run after CheckInput succeeds, copies the values into
 * CreateDbSettings and SqlConnectionSettings.
 */
using InstallWizard.Settings;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for CreateDbSettingsControl.xaml
    /// </summary>
    public partial class CreateDbSettingsControl : UserControl, IPageControl
    {
        #region Properties
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;
        public string Title => "Define database name";
        public string Headline => Title;

        private bool _init;
        #endregion

        public CreateDbSettingsControl()
        {
            InitializeComponent();
            _init = true;
        }
        #region public methods
        public void Activate()
        {
            TbDatabaseName.Focus();
        }

        public bool CheckInput()
        {
            if (Global.IgnoreAllChecks) return true;
            List<string> msgs = new List<string>();

            if (string.IsNullOrWhiteSpace(TbDatabaseName.Text))
                msgs.Add("Please enter the name for the database!");
            else
            {
                // The name clash check queries the existing server only when SQL Server is not
                // being installed and a connection exists; the parameterized count from
                // sys.databases is parsed, and a null result counts as zero.
                if(!Settings.SqlServerInstallSettings.InstallSqlServer)
                if (Global.SqlConnection != null)
                {
                    var existSQL = "select count(*) from sys.databases where name = @name";
                    // The shared connection is opened only if it is not already open, and it is
                    // closed again after the query.
                    if (Global.SqlConnection.State != System.Data.ConnectionState.Open)
                        Global.SqlConnection.Open();
                    using (var existCommand = new Microsoft.Data.SqlClient.SqlCommand(existSQL, Global.SqlConnection))
                    {
                        existCommand.Parameters.AddWithValue("@name", TbDatabaseName.Text);
                        var exist = existCommand.ExecuteScalar();
                        int count = 0;
                        if (exist != null)
                            int.TryParse(exist.ToString(), out count);
                        Global.SqlConnection.Close();

                        if (count > 0)
                            msgs.Add("There is already a database with that name!\r\nPlease select another one!");
                    }
                }
            }

            // The user name is checked for emptiness first, then against ToolBox's SQL user name
            // rule, so only one user name message appears.
            if (string.IsNullOrWhiteSpace(TbUsername.Text))
                msgs.Add("Please enter the name for the database's new user!");
            else if (!ToolBox.SqlUsernameIsValid(TbUsername.Text))
                msgs.Add("The user name contains illegal characters. Please try again!");

            // Password rules are checked in order and only the first failing one is reported:
            // empty, then a mismatch with the confirmation box, then strength.
            if (string.IsNullOrWhiteSpace(TbPassword.Password))
                msgs.Add("Please enter a password for the database's new user!");
            else if (TbPassword.Password != TbPasswordConfirm.Password)
                msgs.Add("The confirmation of the password is not the same!");
            else if (!ToolBox.SqlPasswordIsValid(TbPassword.Password, null))
                msgs.Add(
                    "Password too weak.\r\nPlease use at least 7 characters and of at least 3 of the following categories:\r\n - uppercase (A-Z)\r\n - lowercase (a-z)\r\n - numbers (0-9)\r\n - special characters");
            // Shows all collected messages at once and returns false, which keeps the user on this
            // page.
            if (msgs.Count > 0)
            {
                ToolBox.ShowCheckInputMessageBox(msgs.ToArray());
                return false;
            }
            return true;
        }

        public async Task<bool> DoYourThing()
        {
            if (Global.IgnoreAllChecks)
                return true;

            // Registers this page as its section's continue page.
            if (PageContainer?.PageSection != null)
                PageContainer.PageSection.ContinuePage = PageContainer;

            var dbName = TbDatabaseName.Text;
            CreateDbSettings.DesiredDatabaseName = dbName;
            // The chosen name also becomes the connection's initial catalog, so later connections
            // target the new database.
            SqlConnectionSettings.InitialCatalog = dbName;
            CreateDbSettings.CreateUserForDatabase = true;
            CreateDbSettings.DbUserUsername = TbUsername.Text;
            CreateDbSettings.DbUserPassword = TbPassword.Password;

            return true;
        }
        #endregion

        #region methods
        private void ChkBCreateUser_Checked(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region events
        private void TbPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            // The password hint is visible only while the box holds some text, and it collapses
            // again once the box is cleared.
            AlertBox.Visibility = TbPassword.Password.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
    }
}
