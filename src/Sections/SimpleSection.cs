/*
 * Builds a section from any list of page controls, wrapping each in a PageTemplate and chaining
 * them into a doubly linked run of pages.
 */
using System.Linq;

namespace InstallWizard.Sections
{
    public class SimpleSection : IPageSection
    {
        public string SectionName { get; set; }
        public IPageContainer FirstPage { get; set; }
        public IPageContainer ContinuePage { get; set; }
        public IPageContainer LastPage { get; set; }
        public IPageSection NextSection { get; set; }
        public IPageContainer NextPageFallback { get; set; }
        public IPageSection PreviousSection { get; set; }
        public bool SectionCompleted { get; set; }
        public SimpleSection(IPageControl firstPageControl, string name = null,
                IPageSection nextSection = null, IPageSection previousSection = null, params IPageControl[] pageControls)
        {
            SectionName = name;
            NextSection = nextSection;
            PreviousSection = previousSection;
            ContinuePage = FirstPage = new PageTemplate(firstPageControl, this);
            IPageContainer last = FirstPage;
            // The first control is skipped by reference so it never appears twice; e.g. first A
            // with controls [A, B, C] gives A <-> B <-> C and LastPage C.
            foreach (var pageControl in pageControls.Where(x => x != firstPageControl))
            {
                var page = new PageTemplate(pageControl, this);
                last.NextPage = page;
                page.PreviousPage = last;
                last = page;
            }

            // With no other controls, LastPage is the first page.
            LastPage = last;
        }
    }
}
