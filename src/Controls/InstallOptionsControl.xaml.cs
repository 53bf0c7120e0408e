using InstallWizard.Settings;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Threading.Tasks;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaktionslogik für InstallOptionsControl.xaml
    /// </summary>
    public partial class InstallOptionsControl : UserControl, IPageControl
    {
        #region Members

        private IPageContainer pageContainer;

        #endregion


        #region Properties

        /// <inheritdoc/>
        public IPageContainer PageContainer
        {
            get => pageContainer;
            set
            {
                pageContainer = value;
                // The three pages are always assigned in the constructor, so these branches run
                // whenever the setter is called after construction. The sub-pages share this
                // page's section and return to it as their previous page.
                if (SqlServerInstallSettingsPage != null)
                {
                    SqlServerInstallSettingsPage.PreviousPage = PageContainer;
                    // A null value throws here while any sub-page exists.
                    SqlServerInstallSettingsPage.PageSection = value.PageSection;
                }
                if (SqlConnectionPage != null)
                {
                    SqlConnectionPage.PreviousPage = PageContainer;
                    SqlConnectionPage.PageSection = value.PageSection;
                }
                if (CreateDbSettingsPage != null)
                {
                    CreateDbSettingsPage.PreviousPage = PageContainer;
                    CreateDbSettingsPage.PageSection = value.PageSection;
                }
            }
        }

        /// <inheritdoc/>
        public UserControl ThisControl => this;

        /// <inheritdoc/>
        public string Title => "This software relies on a database.";

        /// <inheritdoc/>
        public string Headline => Title;

        /// <summary>
        /// Gets or sets the page containing the SqlServerInstallSettingsControl 
        /// </summary>
        public PageTemplate SqlServerInstallSettingsPage { get; set; }

        /// <summary>
        /// Gets or sets the page containing the SqlConnectionControl 
        /// </summary>
        public PageTemplate SqlConnectionPage { get; set; }

        /// <summary>
        /// Gets or sets the page containing the CreateDbSettingsControl
        /// </summary>
        public PageTemplate CreateDbSettingsPage { get; set; }

        #endregion


        #region Konstruktors

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallOptionsControl"/> class.
        /// </summary>
        /// <param name="sqlServerInstallSettingsControl">The sql server install settings control.</param>
        /// <param name="sqlConnectionControl">The control for sql connection menu.</param>
        /// <param name="createDbSettingsControl">The control for sql createDbSettings.</param>
        public InstallOptionsControl(SqlServerInstallSettingsControl sqlServerInstallSettingsControl = null, SqlConnectionControl sqlConnectionControl = null, CreateDbSettingsControl createDbSettingsControl = null)
        {
            InitializeComponent();
            SqlServerInstallSettingsPage = new PageTemplate(sqlServerInstallSettingsControl ?? new SqlServerInstallSettingsControl());
            // The control is kept in a local so the search can be started on it below.
            sqlConnectionControl = sqlConnectionControl ?? new SqlConnectionControl();
            SqlConnectionPage = new PageTemplate(sqlConnectionControl);
            CreateDbSettingsPage = new PageTemplate(createDbSettingsControl ?? new CreateDbSettingsControl());
            // The search starts when the control is constructed, not when the page is activated,
            // so results can be ready before the connection page is shown.
            sqlConnectionControl.StartSearch();
        }

        #endregion


        #region IPage implementation

        /// <inheritdoc/>
        public void Activate()
        {
            // `!x.IsChecked == true` reads as `(!x.IsChecked) == true`, so a null state never
            // passes. Defaults are only applied when all three buttons are explicitly unchecked,
            // which keeps the user's choice when they navigate back to this page.
            if (!RbCreateDatabase.IsChecked == true && !RbInstallSql.IsChecked == true && !RbUseExisting.IsChecked == true)
            {
                if (ToolBox.GetLocalSqlServerInstances().Count > 0)
                {
                    TbFoundLocalSql.Visibility = System.Windows.Visibility.Visible;
                    RbCreateDatabase.IsChecked = true;
                }
                // This check runs after the local server check. The buttons share one group, so a
                // found connection overrides the "create database" preselection. With both found,
                // "use existing" is what stays checked.
                if (ToolBox.HasZenrerexDbConnectionInRegistry())
                {
                    TbFoundDbConnection.Visibility = System.Windows.Visibility.Visible;
                    RbUseExisting.IsChecked = true;
                }
                // Fall back to installing a server only when neither detection preselected an
                // option.
                if (!RbCreateDatabase.IsChecked == true && !RbUseExisting.IsChecked == true) RbInstallSql.IsChecked = true;
            }
        }

        /// <inheritdoc/>
        public bool CheckInput() => true;

        /// <inheritdoc/>
        public async Task<bool> DoYourThing()
        {
            // If no button is checked, nothing below runs, and the routing from an earlier call
            // stays in place.
            if (RbInstallSql.IsChecked == true)
            {
                SqlServerInstallSettings.InstallSqlServer = true;
                CreateDbSettings.CreateDatabase = true;
                // The chained assignment sets both the section's continue target and this page's
                // next page to the same settings page.
                PageContainer.PageSection.ContinuePage = PageContainer.NextPage = SqlServerInstallSettingsPage;
                // Installing a server always continues to database creation, so both setup pages
                // are visited.
                SqlServerInstallSettingsPage.NextPage = CreateDbSettingsPage;
                PageContainer.PageSection.LastPage = CreateDbSettingsPage;
            }
            else if (RbCreateDatabase.IsChecked == true)
            {
                SqlServerInstallSettings.InstallSqlServer = false;
                CreateDbSettings.CreateDatabase = true;
                PageContainer.PageSection.ContinuePage = PageContainer.NextPage = SqlConnectionPage;
                SqlConnectionPage.NextPage = CreateDbSettingsPage;
                PageContainer.PageSection.LastPage = CreateDbSettingsPage;
            }
            else if (RbUseExisting.IsChecked == true)
            {
                // Reusing a connection creates no database, so the connection page becomes the end
                // of the section.
                SqlServerInstallSettings.InstallSqlServer = false;
                CreateDbSettings.CreateDatabase = false;
                PageContainer.PageSection.ContinuePage = PageContainer.NextPage = SqlConnectionPage;
                PageContainer.PageSection.LastPage = SqlConnectionPage;
                // Clearing NextPage stops navigation at the connection page. Without this, an
                // earlier "create" choice would still lead on to the database page.
                SqlConnectionPage.NextPage = null;
            }
            return true;
        }

        #endregion


        #region UI reaction

        /// <summary>
        /// Handles the MouseLeftButtonUp event of the InstallSql control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void InstallSql_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Lets a click on the label text select the radio button, like a label bound to it.
            if (!RbInstallSql.IsChecked == true) RbInstallSql.IsChecked = true;
        }

        /// <summary>
        /// Handles the MouseLeftButtonUp event of the CreateDatabase control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void CreateDatabase_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!RbCreateDatabase.IsChecked == true) RbCreateDatabase.IsChecked = true;
        }

        /// <summary>
        /// Handles the MouseLeftButtonUp event of the UseExisting control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void UseExisting_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!RbUseExisting.IsChecked == true) RbUseExisting.IsChecked = true;
        }

        /// <summary>
        /// Handles the Click event of the HlSqlExpress control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void HlSqlExpress_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the page in the system's default browser through the shell.
            Process.Start("https://www.microsoft.com/en-us/sql-server/sql-server-editions-express");
        }

        #endregion
    }
}
