/*
 * Wraps a single license-choice control in one page that serves as this section's first, continue
 * and last page, so the section begins and ends on the same page.
 */
using InstallWizard.Controls;

namespace InstallWizard.Sections
{
    public class LicenseSection : IPageSection
    {
        public string SectionName { get; set; }
        public IPageContainer FirstPage { get; set; }
        public IPageContainer ContinuePage { get; set; }
        public IPageContainer LastPage { get; set; }
        public IPageSection NextSection { get; set; }
        public IPageContainer NextPageFallback { get; set; }
        public IPageSection PreviousSection { get; set; }
        public bool SectionCompleted { get; set; }
        public PageTemplate ChooseLicensePage;
        
        public LicenseSection(ChooseLicenseControl chooseLicenseControl = null, IPageSection nextSection = null, IPageSection previousSection = null)
        {
            NextSection = nextSection;
            PreviousSection = previousSection;
            chooseLicenseControl = chooseLicenseControl ?? new ChooseLicenseControl();
            // A default ChooseLicenseControl is used when none is given; no next or previous links
            // are set on this page here.
            ContinuePage = FirstPage = LastPage = ChooseLicensePage = new PageTemplate(chooseLicenseControl, this);
            
        }
    }
}
