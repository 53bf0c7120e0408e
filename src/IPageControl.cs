using System.Threading.Tasks;
using System.Windows.Controls;

namespace InstallWizard
{
    /// <summary>
    /// The content of one wizard page.
    /// </summary>
    public interface IPageControl
    {
        IPageContainer PageContainer { get; set; }
        UserControl ThisControl { get; }
        string Title { get; }
        string Headline { get; }
        void Activate();
        /// <summary>true when the input is valid</summary>
        bool CheckInput();
        /// <summary>true when the wizard may go on to the next page</summary>
        Task<bool> DoYourThing();
    }
}
