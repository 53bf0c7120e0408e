/*
 * Provides a one-page section for choosing the update path location, with that page serving as
 * first, continue and last page.
 */
using InstallWizard.Controls;

namespace InstallWizard.Sections
{
    public class UpdatePathSection : IPageSection
    {
        /// <summary>
        /// The name comes from localizing the key when the section is constructed and can be
        /// replaced later through the setter.
        /// </summary>
        public string SectionName { get; set;} = "UpdateTenantSection".Localize();
        public IPageContainer FirstPage { get; set; }
        public IPageContainer ContinuePage { get; set; }
        public IPageContainer LastPage { get; set; }
        public IPageSection NextSection { get; set; }
        public IPageContainer NextPageFallback { get; set; }
        public IPageSection PreviousSection { get; set; }
        public bool SectionCompleted { get; set; }
        /// <summary>
        /// Only the constructor assigns this page; callers can read it but not replace it.
        /// </summary>
        public IPageContainer UpdatePathLocationPage { get; private set; }
        public UpdatePathSection(UpdatePathLocationControl updatePathLocationControl = null, IPageSection nextSection = null, IPageSection previousSection = null)
        {
            NextSection = nextSection;
            PreviousSection = previousSection;

            updatePathLocationControl = updatePathLocationControl ?? new UpdatePathLocationControl();
            ContinuePage = FirstPage = LastPage = UpdatePathLocationPage = new PageTemplate(updatePathLocationControl, this);
        }
    }
}
