/*
 * Shows an RTF license agreement on a wizard page with accept and decline choices, and tells its
 * container when the user may continue. A caller gets the text, for example through
 * GetLicenseText, passes it to the constructor or SetText, and sets the three label properties.
 * The page raises OnCanContinue when the agreement is scrolled to its end or when Accept is
 * checked.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    public partial class LicenseControl : UserControl, IPageControl, IDelayedContinue
    {
        public IPageContainer PageContainer { get; set; }
        public UserControl ThisControl => this;

        public string Title => Language.LicenseText;
        public string Headline => Title;


        #region IDelayedContinue
        public event InstallWizard.EventHandler.CanContinueEventHandler OnCanContinue;
        #endregion

        public string EulaNameAndArticle
        {
            get => TbEulaNameAndArticle.Text;
            set => TbEulaNameAndArticle.Text = value;
        }

        public string TextAccept
        {
            get => (string)RbAccept.Content;
            set => RbAccept.Content = value;
        }

        public string TextDecline
        {
            get => (string)RbDecline.Content;
            set => RbDecline.Content = value;
        }

        class Language
        {
            static public string LicenseText => InstallWizard.Resources.General_LicenseTextTitle;
        }

        public LicenseControl(string text)
        {
            InitializeComponent();
            SetText(text);
        }

        public void Activate()
        {
        }

        /// <summary>
        /// Encodes the text with Encoding.Default and loads it as RTF into the rich text box's
        /// current selection, then checks Decline so each newly loaded text starts out unaccepted.
        /// </summary>
        public void SetText(string text)
        {
            using (var ms = new MemoryStream(Encoding.Default.GetBytes(text)))
            {
                RtbAgreement.Selection.Load(ms, DataFormats.Rtf);
            }
            RbDecline.IsChecked = true;
        }

        /// <summary>
        /// Any failure is logged together with the URL and returns null, which callers treat as
        /// having no license to show.
        /// </summary>
        public static string GetLicenseText(string eulaUrl)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    return wc.DownloadString(eulaUrl);
                }
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex, MethodBase.GetCurrentMethod(), eulaUrl);
                return null;
            }
        }

        /// <summary>
        /// Nothing is validated here; the result is true whether or not IgnoreAllChecks is set.
        /// </summary>
        public bool CheckInput()
        {
            if (Global.IgnoreAllChecks) return true;

            return true;
        }

        public async Task<bool> DoYourThing()
        {
            if (Global.IgnoreAllChecks) return true;

            return true;
        }

        /// <summary>
        /// The end counts as reached when the vertical offset equals ScrollableHeight, e.g. a text
        /// that fits the view gives 0 and 0. Only true is ever sent from here.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var offsetTop = SvText.VerticalOffset;
            var offsetBottom = SvText.ScrollableHeight;

            if (offsetBottom < 0 || offsetTop == offsetBottom)
            {
                OnCanContinue?.Invoke(this, true);
            }
        }

        private void RbAccept_Checked(object sender, RoutedEventArgs e)
        {
            OnCanContinue?.Invoke(this, RbAccept.IsChecked.GetValueOrDefault());
        }
    }
}
