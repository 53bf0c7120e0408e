using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for CloseZenrerexControl.xaml
    /// </summary>
    public partial class CloseZenrerexControl : UserControl, IPageControl, IDelayedContinue
    {
        #region Fields / Properties

        /// <summary>
        /// Seconds between automatic refreshes of the session list. The timer counts down from this
        /// value one tick per second.
        /// </summary>
        public int RefreshEverySeconds;

        private System.Windows.Threading.DispatcherTimer _dispatcherTimer;

        public IPageContainer PageContainer { get; set; }

        public UserControl ThisControl => this;

        #region Title

        public string Title { get => Headline; }

        public string Headline => Properties.Resources.CloseZenrerexControl_HeadLine;

        #endregion


        /// <summary>
        /// Invoked if this control can or cant continue
        /// </summary>
        public event EventHandler.CanContinueEventHandler OnCanContinue;

        /// <summary>
        /// Seconds left until the next automatic refresh. It is reset to RefreshEverySeconds after
        /// each successful load.
        /// </summary>
        private int _currentTimer;

        #endregion

        #region Constructor
        public CloseZenrerexControl()
        {
            // Interval in s
            RefreshEverySeconds = 30;
            _currentTimer = 0;

            InitializeComponent();

            _dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            _dispatcherTimer.Tick += DispatcherTimer_Tick;
            // One-second ticks drive the visible countdown rather than firing the refresh
            // directly.
            _dispatcherTimer.Interval = new System.TimeSpan(0, 0, 1);
        }
        #endregion


        #region Public Methods

        /// <summary>
        /// This Method will always get called when this Control was seleceted in the previous Control
        /// and is shown now in the PageContainer.
        /// </summary>
        public void Activate()
        {
            Refresh();
        }


        /// <summary>
        /// Will be called every second
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            _currentTimer--;

            // Reaching zero reloads the list. Refresh stops the timer and starts it again with a
            // fresh count, so ticks do not pile up.
            if (_currentTimer == 0)
            {
                Refresh();
            }
            else
            {
                Dispatcher?.Invoke(() => TbSeconds.Text = _currentTimer.ToString());
            }
        }

        /// <summary>
        /// Resolve the User Sessions and show them
        /// </summary>
        public void Refresh()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    // The timer is stopped before the slow query, so no tick can start a second
                    // refresh while this one runs.
                    TbRefresh.Visibility = Visibility.Collapsed;
                    _dispatcherTimer.Stop();
                });


                List<UserSessionDetails> sessions = UserSessionDetails.Select();


                if (sessions == null)
                {
                    // error fetching sessions
                    Dispatcher?.Invoke(() => DgUserSessions.ItemsSource = null);

                    MessageBox.Show($"{Properties.Resources.CloseZenrerexControl_GetSessionFailed_Body}", $"{Properties.Resources.CloseZenrerexControl_GetSessionFailed_Header}", MessageBoxButton.OK, MessageBoxImage.Stop);

                    // When the sessions cannot be read, the wizard is allowed to continue and the
                    // countdown is not restarted.
                    OnCanContinue?.Invoke(this, true);
                }
                else
                {
                    Dispatcher?.Invoke(() =>
                    {
                        DgUserSessions.ItemsSource = sessions;

                        // The wizard may continue only when the list is empty; any open session
                        // blocks it.
                        if (sessions.Count == 0)
                        {
                            OnCanContinue?.Invoke(this, true);
                        }
                        else
                        {
                            OnCanContinue?.Invoke(this, false);
                        }

                        // Restarts the countdown and shows its start value at the same moment.
                        TbSeconds.Text = (_currentTimer = RefreshEverySeconds).ToString();
                        TbRefresh.Visibility = Visibility.Visible;
                        _dispatcherTimer.Start();
                    });
                }
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }
        }

        /// <summary>
        /// Final check that user is done
        /// </summary>
        public bool CheckInput()
        {
            List<UserSessionDetails> sessions = UserSessionDetails.Select();
            // A failed lookup (null) counts as zero sessions, so CheckInput does not block on an
            // error, matching the behaviour of Refresh.
            if ((sessions != null ? sessions.Count : 0) > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Will be called, after the CheckInput ran through. If the DoYourThing was true,
        /// the wizard will jump to the next control
        /// </summary>
        /// <returns></returns>
        public async Task<bool> DoYourThing()
        {
            try
            {

                return true;
            }
            catch (Exception ex)
            {
                Global.WriteDebugLog("CreateNewApplicationUser Failed [Outer]");
                Global.WriteErrorLog(ex);
                return false;
            }
        }

        #endregion

        #region Private Methods

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        #endregion

    }
}
