/*
 * Lists the installed services that are out of date as checkable entries and turns the user's
 * choices into the update list. Activate fills SpItems from Global.InstalledServicesOutOfDate in a
 * fixed order, and raises the force-continue event when there is nothing to update. DoYourThing
 * later reads the checked entries back from SpItems into Global.ServicesToUpdate and picks the web
 * client site. The activated flag keeps a second Activate call from rebuilding the list and
 * throwing away the user's checkbox changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
    public partial class UpdateServicesControl : UserControl, IPageControl, IForceContinue
    {
        private IPageContainer _pageContainer;
        /// <summary>
        /// Backing delegate for OnForceContinue; Activate invokes it directly.
        /// </summary>
        private event EventHandler.ForceContinueEventHandler _forceContinue;

        /// <summary>
        /// Set only after Activate finishes without an exception, so a failed run is tried again on
        /// the next call.
        /// </summary>
        private bool activated;

        public UpdateServicesControl() : base()
        {

            activated = false;

            InitializeComponent();

        }

        #region IPageControl

        public IPageContainer PageContainer { get { return _pageContainer; } set { _pageContainer = value; } }

        public UserControl ThisControl
        {
            get
            {
                return this;
            }
        }

        public string Title { get { return Headline; } }
        public string Headline { get { return "Verfügbare Updates"; } }

        public event EventHandler.ForceContinueEventHandler OnForceContinue
        {
            add
            {
                _forceContinue += value;
            }

            remove
            {
                _forceContinue -= value;
            }
        }

        #endregion

        /// <summary>
        /// Activates the control. Collects all registry entries for outdated services and creates a checkbox entry for each.
        /// </summary>
        public void Activate()
        {
            if (activated)
                return;
            try
            {
                SpItems.Children.Clear();


                // For an empty list the wizard is told to skip this page, and the code below still
                // runs and only writes the debug log.
                if (Global.InstalledServicesOutOfDate == null || Global.InstalledServicesOutOfDate.Count == 0)
                    _forceContinue(this, true);

                // This query is deferred, so every FirstOrDefault, Count and foreach below creates
                // new ServiceEntryControl objects; each control added to SpItems is the same
                // instance whose IsChecked was set just before it.
                IEnumerable<ServiceEntryControl> serviceEntries = Global.InstalledServicesOutOfDate.Select(x => new ServiceEntryControl(x));
                //create an CheckBox for each service found in the registry
                if (serviceEntries != null && serviceEntries.Count() > 0)
                {
                    var messaging = serviceEntries.FirstOrDefault(x => x.ServiceSoftwareInformation.IsMessaging);
                    //add messaging
                    if (messaging != null)
                    {
                        messaging.IsChecked = true;
                        SpItems.Children.Add(messaging);

                    }
                    //add replication
                    var replication = serviceEntries.FirstOrDefault(x => x.ServiceSoftwareInformation.IsReplication);
                    if (replication != null)
                    {
                        replication.IsChecked = true;
                        SpItems.Children.Add(replication);
                    }
                    //add other services
                    foreach (var entry in serviceEntries
                        .Where(x => !x.ServiceSoftwareInformation.IsMessaging 
                            && !x.ServiceSoftwareInformation.IsReplication 
                            && !x.ServiceSoftwareInformation.IsWebclient)
                        .OrderBy(x => x.ServiceSoftwareInformation.DisplayName))
                    {
                        entry.IsChecked = true;
                        if (entry.ServiceSoftwareInformation?.IsMobile == true)
                        {
                            //add mobile access only with lincense for mobile access
                            if (Global.ChosenLicense.UsersMobile > 0)
                                SpItems.Children.Add(entry);
                        }
                        else if (entry.ServiceSoftwareInformation?.IsSync == true)
                        {
                            SpItems.Children.Add(entry); //Add sync clients
                        }
                        else
                            SpItems.Children.Add(entry);

                    }
                    //add in Box
                    var webclient = serviceEntries.FirstOrDefault(x => x.ServiceSoftwareInformation.IsWebclient);
                    if (webclient != null) SpItems.Children.Add(webclient);

                }
                else
                    Global.WriteDebugLog("Es wurden keine Dienste zum Update gefunden.");

                activated = true;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }
        }

        /// <summary>
        /// Always reports valid input, since the page has no fields to check.
        /// </summary>
        public bool CheckInput()
        {
            return true;
        }

        /// <summary>
        /// Fills Global.ServicesToUpdate and sets WebClientSettings.SiteToUpdte if needed
        /// </summary>
        public async Task<bool> DoYourThing()
        {
            List<SoftwareInformation> serviceToUpdate = new List<SoftwareInformation>();
            // Only checked ServiceEntryControl children count, and the list keeps the SpItems
            // order, so messaging and replication come first.
            foreach (var item in SpItems.Children)
            {
                if (item is ServiceEntryControl srv)
                    if (srv.IsChecked)
                        serviceToUpdate.Add(srv.ServiceSoftwareInformation);
            }
            Global.ServicesToUpdate = serviceToUpdate;

            if (serviceToUpdate.Any(x => x.IsWebclient))
            {
                // A site is picked only when exactly one web client is installed; with none or
                // several, SiteToUpdte keeps its previous value.
                List<WebclientIisSite> iisSites = WebclientIisSite.SelectInstalledWebclients();
                if (iisSites.Count == 1)
                    WebClientSettings.SiteToUpdte = iisSites.First();

            }
            else
                WebClientSettings.SiteToUpdte = null;
            return true;
        }

    }
}
