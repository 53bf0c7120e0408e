/*
 * Builds the wizard page where the user picks which services to install or add, then rewires the
 * pages that follow from that choice. Activate fills the SpItems panel once per instance from
 * Global.AvailableServices. It leaves out installed services unless only the update path runs, and
 * it uses the license and Global.ServicesToInstall to decide whether each entry is shown, checked
 * or locked. DoYourThing reads the checked entries back from SpItems, stores them in
 * Global.ServicesToInstall and links in web client settings, close and database backup pages as
 * needed. Activate must run before DoYourThing, because the selection is read only from the panel
 * Activate fills.
 */
using InstallWizard.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for ChooseServicesControl.xaml
    /// </summary>
    public partial class ChooseServicesControl : UserControl, IPageControl
    {
        #region Properties
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;
        public string Title => Headline;

        /// <summary>
        /// With two installed services this yields "Upgrade your services"; with none it yields
        /// "Install your services".
        /// </summary>
        public string Headline => (Global.InstalledServices.Count > 0 ? "Upgrade" : "Install") + " your services";

        /// <summary>
        /// Holds the page that follows this one when the web client is selected; the second
        /// constructor sets it.
        /// </summary>
        public IPageContainer WebClientSettingsPage { get; set; }
        public IPageContainer WebClientUserPage { get; set; }
        #endregion

        #region Constructors
        public ChooseServicesControl()
        {
            activated = false;
            InitializeComponent();
        }

        /// <summary>
        /// Wraps the given web client settings control in its own PageTemplate so DoYourThing can
        /// link it in as the next page; the parameterless constructor leaves WebClientSettingsPage
        /// null unless it is set from outside.
        /// </summary>
        public ChooseServicesControl(WebClientSettingsControl webClientSettingsControl, IPageSection pageSection = null)
        {
            activated = false;
            InitializeComponent();
            WebClientSettingsPage =
                new PageTemplate(webClientSettingsControl, pageSection);
            
        }
        #endregion
        /// <summary>
        /// Guards Activate so the list is built only on the first call; later calls keep the
        /// existing entries and their check states when the user navigates back and forth.
        /// </summary>
        public bool activated;
        public void Activate()
        {
            if (activated)
                return;
            if (PageContainer is PageTemplate)
            {
                // In update-path-only mode the list is reused to ask for services the license
                // expects but that are not installed, so the headline and explanatory text change.
                if (Global.UpdatepathOnly)
                {
                    ((PageTemplate)PageContainer).SetHeadline("Select missing services");
                    TbText.Text = "The installed services do not match the license. Please select the missing services again.";
                    
                }
            }
            // There is no Back target when only the update path runs or nothing is installed;
            // otherwise Back leads to the section's update page, and if the section has none, a
            // new one is created that returns here.
            if (Global.UpdatepathOnly || (Global.InstalledServices?.Count ?? 0) == 0)
                PageContainer.PreviousPage = null;
            else if (PageContainer.PageSection is InstallServiceSection section)
            {
                PageContainer.PreviousPage = section.UpdateServicePage ??
                                                 new PageTemplate(new UpdateServicesControl(), null)
                                                 { NextPage = PageContainer, PageSection = section };
            }


            try
            {
                SpItems.Children.Clear();

                // Previously chosen services, used to restore check marks; an empty list when
                // nothing has been chosen yet.
                List<SoftwareInformation> selected = Global.ServicesToInstall ?? new List<SoftwareInformation>();

                // The update path offers every available service; otherwise installed services are
                // filtered out with Contains, which relies on SoftwareInformation equality.
                IEnumerable<ServiceEntryControl> AvailableControls = Global.UpdatepathOnly
                    ? Global.AvailableServices.Select(x => new ServiceEntryControl(x))
                    : Global.AvailableServices.Where(x => !Global.InstalledServices.Contains(x))
                        .Select(x => new ServiceEntryControl(x));
                if (AvailableControls != null && AvailableControls.Count() > 0)
                {
                    // Messaging, when available, is added to the panel first.
                    ServiceEntryControl Messaging = AvailableControls.FirstOrDefault(x => x.ServiceSoftwareInformation.IsMessaging);
                    if (Messaging != null)
                    {
                        try
                        {
                            if (selected.Contains(Messaging.ServiceSoftwareInformation))
                                Messaging.IsChecked = true;
                            else if(Global.UpdatepathOnly)
                                Messaging.IsChecked = false;
                            // The state left on the control comes from the license: a null or
                            // false LicenseIsReplikation checks messaging, and true unchecks it.
                            Messaging.IsChecked = !Global.LicenseIsReplikation ?? true;
                        }
                        catch (Exception e)
                        {
                            Global.WriteErrorLog(e);
                        }
                        SpItems.Children.Add(Messaging);
                    }

                    ServiceEntryControl Replikation = AvailableControls.FirstOrDefault(x => x.ServiceSoftwareInformation.IsReplication);
                    if (Replikation != null)
                    {
                        try
                        {
                            if (selected.Contains(Replikation.ServiceSoftwareInformation))
                                Replikation.IsChecked = true;
                            // A replication license forces replication to be checked and disabled
                            // so the user cannot deselect it.
                            if (Global.LicenseIsReplikation ?? false)
                            {
                                Replikation.IsChecked = true;
                                Replikation.IsEnabled = false;
                            }
                        }
                        catch (Exception e)
                        {
                            Global.WriteErrorLog(e);
                        }
                        SpItems.Children.Add(Replikation);
                    }

                    // With a replication license only the index service is added after
                    // replication; the other services and the web client are not offered.
                    if (Global.LicenseIsReplikation ?? false)
                    {
                        ServiceEntryControl Index = AvailableControls.FirstOrDefault(x => x.ServiceSoftwareInformation.IsIndex);
                        if (Index != null)
                            SpItems.Children.Add(Index);
                    }
                    else
                    {
                        // The remaining services, excluding messaging, replication and web client,
                        // are sorted by display name so they appear in a stable order.
                        foreach (var item in AvailableControls.Where(x => !x.ServiceSoftwareInformation.IsMessaging && !x.ServiceSoftwareInformation.IsReplication && !x.ServiceSoftwareInformation.IsWebclient).OrderBy(x => x.ServiceSoftwareInformation.DisplayName))
                        {
                            try
                            {
                                if (selected.Contains(item.ServiceSoftwareInformation))
                                    item.IsChecked = true;
                            }
                            catch (Exception e)
                            {
                                Global.WriteDebugLog("Software does not exist");
                                Global.WriteErrorLog(e);
                            }
                            if (SpItems.Children.Contains(item)) return;
                            try
                            {
                                // Licensed-user gates: mobile and IsCalCardDav services need
                                // mobile users, IsEcs needs IMAP users and IsDms needs email
                                // archive users, while IsSync and all other services are added
                                // without a check. For example, UsersMobile = 0 hides both
                                // mobile-gated entries and only writes a debug log line for each.
                                if (item.ServiceSoftwareInformation?.IsMobile ?? false)
                                {
                                    if (Global.ChosenLicense.UsersMobile > 0)
                                    {
                                        SpItems.Children.Add(item);
                                    }
                                    else
                                        Global.WriteDebugLog("User are not greater 0");
                                }
                                else if (item.ServiceSoftwareInformation?.IsCalCardDav ?? false)
                                {
                                    if (Global.ChosenLicense.UsersMobile > 0)
                                        SpItems.Children.Add(item);
                                    else
                                        Global.WriteDebugLog("User are not greater 0");
                                }
                                else if (item.ServiceSoftwareInformation?.IsEcs ?? false)
                                {
                                    if (Global.ChosenLicense.UsersImap > 0)
                                        SpItems.Children.Add(item);
                                    else
                                        Global.WriteDebugLog("User are not greater 0");
                                }
                                else if (item.ServiceSoftwareInformation?.IsSync ?? false)
                                {
                                    SpItems.Children.Add(item);
                                }
                                else if (item.ServiceSoftwareInformation?.IsDms ?? false)
                                {
                                    if (Global.ChosenLicense.UsersEmailArchive > 0)
                                        SpItems.Children.Add(item);
                                    else
                                        Global.WriteDebugLog("User are not greater 0");
                                }
                                else
                                {
                                    SpItems.Children.Add(item);
                                }
                            } catch(Exception e)
                            {
                                Global.WriteDebugLog("Error by adding UserControl");
                                Global.WriteErrorLog(e);
                            }
                        }
                        // The web client comes last and appears only when no existing web client
                        // site is set for update and the license has web client users.
                        ServiceEntryControl Web = AvailableControls.FirstOrDefault(x => x.ServiceSoftwareInformation.IsWebclient);
                        if (Web != null && WebClientSettings.SiteToUpdte == null)
                            if (Global.ChosenLicense.UsersWebclient > 0)
                            {
                                if (selected.Contains(Web.ServiceSoftwareInformation))
                                    Web.IsChecked = true;
                                SpItems.Children.Add(Web);
                            }
                    }
                }
                else
                    Global.WriteDebugLog("No serviced found");
            }
            catch (Exception e)
            {
                Global.WriteErrorLog(e);
            }
            // This is set even after a caught exception, so a failed build is not retried on the
            // next Activate.
            activated = true;
        }

        #region Events
        private void MessagingService_OnChecked(object sender, System.EventArgs e)
        {
            if (!(sender is ServiceEntryControl serviceEntryControl)) return;
        }

        private void MessagingService_OnUnChecked(object sender, System.EventArgs e)
        {
            if (!(sender is ServiceEntryControl serviceEntryControl)) return;
        }
        #endregion
        #region Methods
        public bool CheckInput()
        {
            return true;
        }

        public async Task<bool> DoYourThing()
        {
            try
            {
                // Both web client flags are reset up front; nothing later in this method sets them
                // back to true.
                WebClientSettings.InstallWebClient = Global.InstallWebClient = false;

                // IgnoreAllChecks skips selection and page wiring and leaves
                // Global.ServicesToInstall unchanged.
                if (Global.IgnoreAllChecks)
                    return true;

                List<SoftwareInformation> selectedSoftware = new List<SoftwareInformation>();
                // Only checked ServiceEntryControl children count; checked but disabled entries,
                // such as forced replication, are included.
                foreach (var control in this.SpItems.Children)
                    if (control is ServiceEntryControl s)
                    {
                        if (s.IsChecked)
                            selectedSoftware.Add(s.ServiceSoftwareInformation);
                    }

                // Tracks the page after which optional pages get inserted, and moves forward as
                // each page is linked.
                var currentPageContainer = PageContainer;
                // add webclient settings
                if (selectedSoftware.Any( x => x.IsWebclient ) && !Global.UpdatepathOnly)
                {
                    PageContainer.NextPage = WebClientSettingsPage;
                    currentPageContainer = WebClientSettingsPage.NextPage;
                }
                else
                    PageContainer.NextPage = null;

                // The close page is needed only when existing user sessions are found and no new
                // SQL Server or database is being set up; a close page already sitting next in the
                // chain is reused instead of adding another.
                if(!Settings.SqlServerInstallSettings.InstallSqlServer && !Settings.CreateDbSettings.CreateDatabase && !Global.UpdatepathOnly && (UserSessionDetails.Select()?.Count ?? 0) > 0)
                {
                    if (!(currentPageContainer.NextPage?.PageControl is CloseZenrerexControl))
                    {
                        // Splices the close page between currentPageContainer and its old next
                        // page and copies the section so the close page belongs to the same wizard
                        // section.
                        var closeZenrerex = new PageTemplate(new CloseZenrerexControl(), null);
                        closeZenrerex.NextPage = currentPageContainer.NextPage;
                        currentPageContainer.NextPage = closeZenrerex;
                        closeZenrerex.PreviousPage = currentPageContainer;

                        if (currentPageContainer?.PageSection != null)
                            closeZenrerex.PageSection = currentPageContainer.PageSection;

                        currentPageContainer = closeZenrerex;
                    }
                    else
                        currentPageContainer = currentPageContainer.NextPage;
                }
                else
                    currentPageContainer.NextPage = null;

                // A backup page is inserted when an existing database is reported old and no
                // backup was made in this run. If the preceding page is the close page, Back from
                // the backup skips it and goes to the page before.
                if (!Settings.CreateDbSettings.CreateDatabase && !Settings.SqlServerInstallSettings.InstallSqlServer && (BackupDbSettings.CheckIfDbIsOld() ?? false) && !BackupDbSettings.BackupCreated)
                {
                    if (!(currentPageContainer.NextPage?.PageControl is BackupDatabaseControl))
                    {
                        var backupDatabase = new PageTemplate(new BackupDatabaseControl(), null);

                        if (currentPageContainer.PageControl is CloseZenrerexControl)
                            backupDatabase.PreviousPage = currentPageContainer.PreviousPage;
                        else
                            backupDatabase.PreviousPage = currentPageContainer;

                        backupDatabase.NextPage = currentPageContainer.NextPage;

                        currentPageContainer.NextPage = backupDatabase;
                    }
                }
                else
                    currentPageContainer.NextPage = null;

                // The selection is stored only after the page chain was built without an
                // exception; on error, false is returned and the previous selection remains.
                Global.ServicesToInstall = selectedSoftware;

                return true;
            }
            catch (Exception e)
            {
                Global.WriteErrorLog("Error by adding services");
                Global.WriteErrorLog(e);
                return false;
            }
        }
        #endregion
    }
}
