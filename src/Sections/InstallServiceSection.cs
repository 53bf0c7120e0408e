/*
 * Assembles the service-installation part of the wizard as linked pages: an update page for
 * installed services, a choose page, then web client settings and user pages. The constructor
 * creates any missing controls, wraps each in a PageTemplate owned by this section and wires
 * next/previous links, while FirstPage picks the entry page from Global state on each read.
 */
using InstallWizard.Controls;

namespace InstallWizard.Sections
{
    public class InstallServiceSection : IPageSection
    {
        public string SectionName { get; set; }
        public IPageContainer FirstPage {
            // With UpdatepathOnly false and at least one installed service (e.g. Count 2),
            // navigation starts on the update page. A null InstalledServices counts as 0 and falls
            // through to the choose page. The setter discards any value.
            get { return Global.UpdatepathOnly == false &&  (Global.InstalledServices?.Count ?? 0) > 0 ? UpdateServicePage : ChooseServicePage; }
            set { }
        }
        public IPageContainer ContinuePage { get; set; }
        public IPageContainer LastPage { get; set; }
        public IPageSection NextSection { get; set; }
        public IPageContainer NextPageFallback { get; set; }
        public IPageSection PreviousSection { get; set; }
        public bool SectionCompleted { get; set; }

        public IPageContainer UpdateServicePage { get; set; }
        public IPageContainer ChooseServicePage { get; set; }
        public IPageContainer WebClientSettingsPage { get; set; }
        public IPageContainer WebClientUserPage { get; set; }
        public InstallServiceSection(UpdateServicesControl updateServicesControl = null,
                                     ChooseServicesControl chooseServicesControl = null,
                                     WebClientSettingsControl webClientSettingsControl = null,
                                     WebClientUserControl webClientUserControl =null,
                                     IPageSection nextSection = null,
                                     IPageSection previousSection = null
            )
        {
            NextSection = nextSection;
            PreviousSection = previousSection;

            // The settings control must exist before the choose control is built, because it is
            // passed to that control's constructor.
            webClientSettingsControl = webClientSettingsControl ?? new WebClientSettingsControl();
            webClientUserControl = webClientUserControl ?? new WebClientUserControl();

            chooseServicesControl = chooseServicesControl ?? new ChooseServicesControl(webClientSettingsControl, this);
            updateServicesControl = updateServicesControl ?? new UpdateServicesControl();

            UpdateServicePage =  new PageTemplate(updateServicesControl, this);

            // The update page leads forward to the choose page, which is also this section's
            // LastPage.
            UpdateServicePage.NextPage = this.ChooseServicePage =  this.LastPage = new PageTemplate(chooseServicesControl, this);
            this.WebClientSettingsPage = chooseServicesControl.WebClientSettingsPage ?? new PageTemplate(webClientSettingsControl, this);
            this.WebClientUserPage = chooseServicesControl.WebClientUserPage ?? new PageTemplate(webClientUserControl, this);
            // Writes the newly built settings page back so the choose control and this section
            // share one page object; the user page gets no such write-back.
            if (chooseServicesControl.WebClientSettingsPage == null)
                chooseServicesControl.WebClientSettingsPage = WebClientSettingsPage;
            this.ChooseServicePage.NextPage = this.WebClientSettingsPage;
            this.WebClientSettingsPage.PreviousPage = this.ChooseServicePage;
            this.WebClientSettingsPage.NextPage = this.WebClientUserPage;
            this.WebClientUserPage.PreviousPage = this.WebClientSettingsPage;
        }
    }
}
