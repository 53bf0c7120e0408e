/*
 * Runs a step-by-step setup window. The constructor builds a chain of pages and sections linked
 * forward and backward, then shows the welcome page as CurrentPage. The Next handler checks the
 * current page's input, awaits its work, and then either moves to NextPage or shuts the
 * application down; Back moves to PreviousPage. ChangePage swaps the current page and moves the
 * delayed-continue and forced-continue event subscriptions from the old page control to the new
 * one. The CurrentPage setter and ChangePage together set the button states and labels and raise
 * change notifications for bindings.
 */
using System.Windows;

namespace InstallWizard
{
  using System;
  using System.ComponentModel;
  using System.IO;
  using System.Reflection;
  using System.Windows.Media.Imaging;
  using InstallWizard.Sections;


  public partial class MainWindow : Window, INotifyPropertyChanged
  {

    /// <summary>
    /// Stays null in license-only mode, because the constructor returns before any page is
    /// assigned.
    /// </summary>
    private IPageContainer _currentPage;

    /// <summary>
    /// Bindings re-read this whenever CurrentPage changes, because the setter also raises a
    /// notification for "WindowTitle".
    /// </summary>
    public string WindowTitle => Global.WindowTitle;

    public IPageContainer CurrentPage
    {
      get => _currentPage;
      // Back is disabled only when there is no previous page and no previous section either. The
      // value is dereferenced without a check, so assigning null throws.
      set
      {
        _currentPage = value;
        if (_currentPage.PreviousPage == null
            && (_currentPage.PageSection == null || _currentPage.PageSection.PreviousSection == null))
          BtnBack.IsEnabled = false;
        else
          BtnBack.IsEnabled = true;

        // A page with no neighbour in either direction is standalone, so Back and Abort are
        // hidden. Nothing here shows them again for later pages.
        if (_currentPage.PreviousPage == null && _currentPage.NextPage == null)
          (BtnBack.Visibility, BtnAbort.Visibility) = (Visibility.Hidden, Visibility.Hidden);

        OnPropertyChanged("CurrentPage");
        OnPropertyChanged("WindowTitle");
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public MainWindow()
    {
      try
      {
        InitializeComponent();

        // Creates the temp directory before any page object exists, so pages can rely on it.
        if (!Directory.Exists(Global.TempPath))
          Directory.CreateDirectory(Global.TempPath);

        //Pagetemplate erzeugen
        Global.LoginRegisterSection = new LoginRegisterSection();

        // The end page is built before the license-only return, so Global.PageEnd exists in both
        // modes.
        Global.PageEnd = new PageTemplate(new Controls.EndControl());

        // In license-only mode only the image is set before returning: no sections are created or
        // linked and CurrentPage is not set.
        if (Global.LicenseOnly)
        {
          var bmp = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Zenrerex_LOGO_200_229.png", UriKind.RelativeOrAbsolute));
          ImgImage.Source = bmp;
          return;
        }

        Global.SqlSection = new SimpleSection(new Controls.InstallOptionsControl(), "Installation options");

        //weitere Pagecontroler erzeugen und bei der Section eintragen
        Global.LicenseSection = new LicenseSection();
        Global.UpdatepathSection = new UpdatePathSection();
        Global.InstallServiceSection = new InstallServiceSection();
        var endSection = new EndSection(new Controls.SetupControl());
        //Section initialisieren und vernetzen
        var welcome = new PageTemplate(new Controls.WelcomeControl() { });
        // Each link is set in both directions, so Next and Back agree: welcome, login/register,
        // installation options, license, update path, install service, end section.
        welcome.NextPage = Global.LoginRegisterSection.FirstPage;
        Global.LoginRegisterSection.FirstPage.PreviousPage = welcome;
        Global.LoginRegisterSection.NextSection = Global.SqlSection;
        Global.SqlSection.PreviousSection = Global.LoginRegisterSection;
        Global.SqlSection.NextSection = Global.LicenseSection;
        Global.LicenseSection.PreviousSection = Global.SqlSection;
        Global.LicenseSection.NextSection = Global.UpdatepathSection;
        Global.UpdatepathSection.PreviousSection = Global.LicenseSection;
        Global.UpdatepathSection.NextSection = Global.InstallServiceSection;
        Global.InstallServiceSection.PreviousSection = Global.UpdatepathSection;
        Global.InstallServiceSection.NextSection = endSection;
        endSection.PreviousSection = Global.InstallServiceSection;


        // Assigned through the property so the button state and notifications update. This does
        // not go through ChangePage, so no listeners are attached to the welcome control here.
        CurrentPage = welcome;

        Global.WriteDebugLog("main window loaded");
      }
      catch(Exception ex)
      {
        // Errors are logged and swallowed, so the window can open with a partly built page chain.
        Global.WriteErrorLog("Fehler beim laden des Haupfensters");
        Global.WriteErrorLog(ex);
      }
    }

    /// <summary>
    /// Disables the button panel and the page control while validation and the awaited work run, so
    /// a second click cannot start them again. Every path that does not shut down re-enables both.
    /// </summary>
    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (CurrentPage != null)
        {
          this.Dispatcher.Invoke(() => { this.DpButtons.IsEnabled = CurrentPage.PageControl.ThisControl.IsEnabled = false; return false; } );
          // CheckInput returning true means the input is valid; the double negation makes
          // inputInvalid false in that case.
          var inputInvalid = !CurrentPage.PageControl.CheckInput();
          if (!inputInvalid)
          {
            bool nextPageValid;
            // Only a true result from DoYourThing leads to navigation. False leaves the user on
            // the same page with the controls enabled again.
            if (await CurrentPage.PageControl.DoYourThing())
            {
              nextPageValid = true;
            }
            else
            {
              nextPageValid = false;
            }
          
            if (nextPageValid)
            {
              this.Dispatcher.Invoke(() => { this.DpButtons.IsEnabled = CurrentPage.PageControl.ThisControl.IsEnabled = true; return false; });

              // The app closes on the global end page, or on a page of an EndSection that reports
              // SectionCompleted. The cast is skipped for the end page itself.
              var endsection = CurrentPage != Global.PageEnd ? CurrentPage.PageSection as EndSection : null;
              if (Global.PageEnd == CurrentPage || (endsection != null && endsection.SectionCompleted))
                Application.Current.Shutdown();
              else
              {
                // With no next page the app exits with code 0 in license-only mode and -1
                // otherwise.
                if (CurrentPage.NextPage != null)
                  ChangePage(CurrentPage.NextPage);
                else
                {
                  // clean exit for licenseOnly, error exit on failuer
                  Application.Current.Shutdown(Global.LicenseOnly ? 0 : -1);
                }
              }    
            }
            else
            {         
              this.Dispatcher.Invoke(() => { this.DpButtons.IsEnabled = CurrentPage.PageControl.ThisControl.IsEnabled = true; return false; });
            }
          } 
          else
          {
            this.Dispatcher.Invoke(() => { this.DpButtons.IsEnabled = CurrentPage.PageControl.ThisControl.IsEnabled = true; return false; });
          }
        }

      }
      catch (Exception ex)
      {
        // Re-enables the controls before logging and rethrowing, so the UI is not left locked.
        this.Dispatcher.Invoke(() => { this.DpButtons.IsEnabled = CurrentPage.PageControl.ThisControl.IsEnabled = true; return false; });

        Global.WriteErrorLog(ex);
        throw;
      }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
      if (CurrentPage == null) return;

      if (CurrentPage?.PreviousPage != null)
        ChangePage(CurrentPage.PreviousPage);
    }

     

    /// <summary>
    /// The order matters: handlers are removed from the old control before CurrentPage is replaced,
    /// then added to the new one, so the old page stops driving navigation. The button label
    /// depends on the page: "Start" in bold for the welcome title, "Fertigstellen" with Back and
    /// Abort hidden for a last page (no next page, next section or fallback, and not a
    /// ClientInstallControll), and "Weiter" otherwise.
    /// </summary>
    public void ChangePage(IPageContainer nextPage)
    {
      try
      {
        // cleanup listeners
        if (CurrentPage.PageControl is IDelayedContinue delayedPage)
          delayedPage.OnCanContinue -= DelayedContinue_OnCanContinue;

        if (CurrentPage.PageControl is IForceContinue forcePage)
          forcePage.OnForceContinue -= ForceContinue_OnForceContinue;


        CurrentPage = nextPage;

        if (CurrentPage.PageControl is IDelayedContinue nextDelayedPage)
          nextDelayedPage.OnCanContinue += DelayedContinue_OnCanContinue;

        if (CurrentPage.PageControl is IForceContinue nextForcePage)
          nextForcePage.OnForceContinue += ForceContinue_OnForceContinue;


        if (CurrentPage.PageControl.Headline == "Abschluss")
          (BtnBack.Visibility, BtnAbort.Visibility) = (Visibility.Hidden, Visibility.Hidden);

        if (CurrentPage.PageControl.Title == "Herzlich Willkommen")
        {
          BtnNext.Content = "Start";
          BtnNext.FontWeight = FontWeights.Bold;
          BtnBack.IsEnabled = true;
        }
        else if (!(_currentPage.PageControl is Controls.ClientInstallControll) && _currentPage.NextPage == null && 
          (_currentPage.PageSection == null || 
           (_currentPage.PageSection.NextSection == null && _currentPage.PageSection.NextPageFallback == null)
          )
         )
        {
          BtnNext.Content = "Fertigstellen";
          (BtnBack.Visibility, BtnAbort.Visibility) = (Visibility.Hidden, Visibility.Hidden);
        }
        else
        {
          BtnNext.Content = "Weiter";
          BtnNext.FontWeight = FontWeights.Normal;
        }

        // Pages that implement IDelayedContinue start with Next disabled until they raise
        // OnCanContinue with true.
        BtnNext.IsEnabled = !(CurrentPage.PageControl is IDelayedContinue);

        // Activate runs last, after subscriptions and buttons are set, so any event it raises is
        // already handled.
        CurrentPage.PageControl.Activate();
      }
      catch (Exception ex)
      {
        Global.WriteErrorLog(ex);
      }
    }

    /// <summary>
    /// Lets other code subscribe a page that is not current. The handlers still ignore events from
    /// any control other than the current page's.
    /// </summary>
    public void AddListener(IPageContainer pageContainer)
    {
      AddListener(pageContainer.PageControl);
    }

    private void AddListener(IPageControl pageControl)
    {
      if (pageControl is IDelayedContinue delayedPage)
        delayedPage.OnCanContinue += DelayedContinue_OnCanContinue;
      
      if (pageControl is IForceContinue forcePage)
        forcePage.OnForceContinue += ForceContinue_OnForceContinue;
    }

    public void RemoveListener(IPageContainer pageContainer)
    {
      RemoveListener(pageContainer.PageControl);
    }

    private void RemoveListener(IPageControl pageControl)
    {
      if (pageControl is IDelayedContinue delayedPage)
        delayedPage.OnCanContinue -= DelayedContinue_OnCanContinue;

      if (pageControl is IForceContinue forcePage)
        forcePage.OnForceContinue -= ForceContinue_OnForceContinue;
    }

    /// <summary>
    /// Ignores events from any sender other than the current page's control. Dispatcher.Invoke lets
    /// the event come from a non-UI thread.
    /// </summary>
    private void DelayedContinue_OnCanContinue(IDelayedContinue sender, bool canContinue)
    {
      try
      {
        Global.WriteDebugLog(MethodInfo.GetCurrentMethod(), sender, canContinue);

        var delayedPage = CurrentPage.PageControl as IDelayedContinue;
        if (delayedPage == null || delayedPage != sender)
          return;

        this.Dispatcher?.Invoke(() => BtnNext.IsEnabled = canContinue);
      }
      catch (Exception ex)
      {
        Global.WriteErrorLog(ex);
      }
    }

    /// <summary>
    /// A forward value of true acts as a Next click and false as a Back click. Both handlers get
    /// null event args, which neither of them reads.
    /// </summary>
    private void ForceContinue_OnForceContinue(IForceContinue sender, bool forward = true)
    {
      try
      {
        Global.WriteDebugLog(MethodInfo.GetCurrentMethod(), sender, forward);

        var forcePage = CurrentPage.PageControl as IForceContinue;
        if (forcePage == null || forcePage != sender)
          return;

        if (forward)
          BtnNext_Click(sender, null);
        else
          BtnBack_Click(sender, null);
      }
      catch (Exception ex)
      {
        Global.WriteErrorLog(ex);
      }
    }

    private void BtnAbort_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Abort goes through Close and so reaches this check too. Closing is always cancelled on a
    /// page titled "Abschluss". Otherwise, unless App.IsOutOfDate is set or the end page is
    /// showing, the user is asked, and only Yes lets the window close.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if (CurrentPage?.ThisPage.Title == "Abschluss")
      {
        e.Cancel = true;
      }
      else if (!App.IsOutOfDate && CurrentPage != Global.PageEnd)
      {
        MessageBoxResult result = MessageBox.Show("Die Installation ist nicht vollständig. Möchten Sie wirklich abbrechen?", "Installationsassistent", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
        }
        else
        {
          // ... user cancels closing
          e.Cancel = true;
        }
      }
    }

    private void ChkBIgnoreAllChecks_Checked(object sender, RoutedEventArgs e)
    {
      // A null checkbox state, or a missing checkbox, maps to false.
      Global.IgnoreAllChecks = ChkBIgnoreAllChecks?.IsChecked ?? false;
    }

    private void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
