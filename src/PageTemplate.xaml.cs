/*
 * Hosts one wizard step: a page with a headline above a content grid, linked to neighbouring
 * steps. The constructor shows the control's Headline, gives the control a back-reference to this
 * container and places its visual in the grid. PreviousPage and NextPage use an explicitly set
 * neighbour first, otherwise the surrounding section.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace InstallWizard
{
    /// <summary>
    /// Interaction logic for PageTemplate.xaml
    /// </summary>
    public partial class PageTemplate : Page, IPageContainer
    {
        public Page ThisPage => this;

        public IPageSection PageSection { get; set; }
        public IPageControl PageControl { get; set; }

        /// <summary>
        /// An explicitly set page wins; otherwise the previous section's last page is used, and
        /// null results when there is no section or no previous section.
        /// </summary>
        public IPageContainer PreviousPage
        {
            get => _previousPage ?? PageSection?.PreviousSection?.LastPage;
            set => _previousPage = value;
        }

        public IPageContainer NextPage
        {
            // The lookup order is explicit page, then the next section's first page, then the
            // section's NextPageFallback.
            get => _nextPage ?? PageSection?.NextSection?.FirstPage ?? PageSection?.NextPageFallback;
            set => _nextPage = value;
        }

        public SolidColorBrush HeadlineForeground
        {
            get => _headlineForeground;
            set
            {
                _headlineForeground = value;
                TbHeadline.Foreground = value;
            }
        }

        private IPageContainer _previousPage;
        private IPageContainer _nextPage;
        private SolidColorBrush _headlineForeground;

        public PageTemplate(IPageControl pageControl, IPageSection pageSection = null)
        {
            // InitializeComponent must run first, because TbHeadline and ContentGrid only exist
            // after it.
            InitializeComponent();

            TbHeadline.Text = pageControl.Headline;

            PageSection = pageSection;

            pageControl.PageContainer = this;
            PageControl = pageControl;
            ContentGrid.Children.Add(pageControl.ThisControl);
        }

        public void SetHeadline(string headline)
        {
            TbHeadline.Text = headline;
        }

        public override string ToString()
        {
            return PageControl?.Title ?? PageControl?.Headline ?? Title;
        }
    }
}
