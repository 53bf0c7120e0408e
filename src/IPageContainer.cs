using System.Windows.Controls;

namespace InstallWizard
{
    /// <summary>
    /// A wizard page that hosts one page control and links to its neighbours.
    /// </summary>
    public interface IPageContainer
    {
        Page ThisPage { get; }
        IPageSection PageSection { get; set; }
        IPageControl PageControl { get; set; }
        IPageContainer PreviousPage { get; set; }
        IPageContainer NextPage { get; set; }
    }
}
