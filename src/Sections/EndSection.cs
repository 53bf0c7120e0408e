/*
 * Builds the closing section of the wizard as a chain of page templates, in one of two shapes. The
 * success shape links a confirmation page to the page of the given setup control. From there it
 * goes either to a supplied end control or to the shared Global.PageEnd page, which it claims for
 * this section. The failure shape is a single error page that marks the section completed.
 */
using InstallWizard.Controls;
using System.Windows;
using System.Windows.Media;

namespace InstallWizard.Sections {
    public class EndSection : IPageSection {
        public string SectionName { get; set; }
        public IPageContainer FirstPage { get; set; }
        public IPageContainer ContinuePage { get; set; }
        public IPageContainer LastPage { get; set; }
        public IPageSection NextSection { get; set; }
        public IPageContainer NextPageFallback { get; set; }
        public IPageSection PreviousSection { get; set; }
        public bool SectionCompleted { get; set; }

        /// <summary>
        /// Shared by both public constructors; it only links the section to its neighbours and
        /// leaves the page properties for them to set.
        /// </summary>
        private EndSection(IPageSection nextSection = null, IPageSection previousSection = null) {
            NextSection = nextSection;
            PreviousSection = previousSection;
        }

        public EndSection(SetupControl setupControl, EndControl endControl = null, IPageSection nextSection = null, IPageSection previousSection = null) : this(nextSection, previousSection) {
            PageTemplate confirmationPage = new PageTemplate(new ConfirmationControl(), this);
            FirstPage = confirmationPage;
            // ContinuePage is the same object as FirstPage, so the NextPage assignment below also
            // links the confirmation page.
            ContinuePage = confirmationPage;
            PageTemplate setupPage = new PageTemplate(setupControl, this);
            ContinuePage.NextPage = setupPage;
            if (endControl == null) {
                setupPage.NextPage = Global.PageEnd;
                // Global.PageEnd is one shared page, so pointing its PageSection here takes it
                // over from any section that set it earlier.
                Global.PageEnd.PageSection = this;
                LastPage = Global.PageEnd;
            } else {
                PageTemplate endPage = new PageTemplate(endControl, this) {
                    HeadlineForeground = Application.Current.Resources["ColAmtFgSuccess"] as SolidColorBrush
                };

                setupPage.NextPage = endPage;
                LastPage = endPage;
            }
            SectionName = "InsSection";
        }

        public EndSection(ErrorControl errorControl, IPageSection nextSection = null, IPageSection previousSection = null) : this(nextSection, previousSection) {
            // Set to true at construction, while the success constructor leaves it at the default
            // of false.
            SectionCompleted = true;
            // All three page properties reference the same template, so this section has only the
            // error page to show.
            FirstPage = ContinuePage = LastPage = new PageTemplate(errorControl, this) {
                HeadlineForeground = Application.Current.Resources["ColAmtFgFailed"] as SolidColorBrush
            };
            SectionName = "InsSection";
        }
    }
}
