/*
 * Shows the progress and outcome of one installer task as a status text and a progress bar.
 * Setting Task copies the task's display name and subscribes four handlers to its events. Each
 * handler marshals its work onto the control's dispatcher and writes to PbProgress directly, not
 * through the ProgressBar properties. A download that reports success leaves the bar empty when a
 * main task follows, so the later main-task event shows the final green or red state. StatusText,
 * TaskDisplayName and the progress properties raise PropertyChanged on every set, even when the
 * value is unchanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for TaskControl.xaml
    /// </summary>
    public partial class TaskControl : UserControl, INotifyPropertyChanged
    {
        private String taskDisplayName;
        /// <summary>
        /// Every property of this kind stores the value and then raises PropertyChanged with its
        /// own name, so any listener re-reads it.
        /// </summary>
        public String TaskDisplayName
        {
            get => taskDisplayName;
            set
            {
                taskDisplayName = value;
                OnPropertyChanged(nameof(TaskDisplayName));
            }
        }

        private String statusText;
        public String StatusText
        {
            get => statusText;
            set
            {
                statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        private double progressBarValue;
        public double ProgressBarValue
        {
            get => progressBarValue;
            set
            {
                progressBarValue = value;
                OnPropertyChanged(nameof(ProgressBarValue));
            }
        }



        private double progressBarMaximum;
        public double ProgressBarMaximum
        {
            get => progressBarMaximum;
            set
            {
                progressBarMaximum = value;
                OnPropertyChanged(nameof(ProgressBarMaximum));
            }
        }



        private bool progressIsIndeterminate;
        public bool ProgressIsIndeterminate
        {
            get => progressIsIndeterminate;
            set
            {
                progressIsIndeterminate = value;
                OnPropertyChanged(nameof(ProgressIsIndeterminate));
            }
        }

        private Visibility progressVisibility;
        public Visibility ProgressVisibility
        {
            get => progressVisibility;
            set
            {
                progressVisibility = value;
                OnPropertyChanged(nameof(ProgressVisibility));
            }
        }

        private bool _isSubItem;
        /// <summary>
        /// Unlike the other properties, this one raises no PropertyChanged and instead switches the
        /// font of LbDisplayName directly, one font for sub-items and another otherwise.
        /// </summary>
        public bool IsSubItem
        {
            get
            {
                return _isSubItem;
            }
            set
            {
                _isSubItem = value;
                LbDisplayName.FontFamily = value ? new FontFamily("Verdana") : new FontFamily("Comic Sans MS") ;
            }
        }


        private bool _isComplete;
        public bool IsComplete
        {
            get => _isComplete;
            set
            {
                // The condition assigns value to _isComplete and then tests it, so one line both
                // stores the flag and picks the green or main brush for the bar.
                if (_isComplete = value)
                    PbProgress.Foreground = Application.Current.Resources["GreenColorBrush"] as SolidColorBrush;
                else
                    PbProgress.Foreground = Application.Current.Resources["MainColorBrush"] as SolidColorBrush;
            }
        }


        private ITask task;
        /// <summary>
        /// The value must not be null, since its name and events are read at once. Each set adds
        /// the four handlers to the new task's events.
        /// </summary>
        public ITask Task
        {
            get => task;
            set
            {
                task = value;
                TaskDisplayName = value.TaskDisplayName;


                value.OnAdjustProgressBarValue += Task_OnAdjustProgressBarValue;
                value.OnSetupProgressBar += Task_OnSetupProgressBar;
                value.DownloadFinished += Task_DownloadFinished;
                value.MainTaskFinished += Task_MainTaskFinished;
            }
        }

        /// <summary>
        /// Only the backing fields are set, so no PropertyChanged is raised for these starting
        /// values. A maximum of 1 gives the bar a non-empty range from the start.
        /// </summary>
        public TaskControl()
        {
            progressBarValue = 0;
            progressBarMaximum = 1;
            progressVisibility = Visibility.Hidden;

            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so InitializeComponent has run and
        /// PbProgress exists before the Task setter subscribes handlers that use it.
        /// </summary>
        public TaskControl(ITask task)
            : this()
        {
            Task = task;
        }

        /// <summary>
        /// Called through the task's DownloadFinished event, possibly from a worker thread.
        /// Dispatcher.Invoke runs the body on the UI thread and waits for it to finish.
        /// </summary>
        public void Task_DownloadFinished(object sender, bool? result, string customText = null, object tag = null)
        {
            Dispatcher?.Invoke(new Action(() => {
                PbProgress.IsIndeterminate = false;
                // Only an explicit true counts as success. Both false and null take the else
                // branch.
                if (result == true)
                {
                    // With no main task, the download is the whole job, so the bar is filled and
                    // turned green. With a main task, the value drops back to 0 for that task's
                    // progress.
                    if (Task.MainTask == null)
                    {
                        StatusText = customText ?? "Done";
                        PbProgress.Maximum = 1;
                        PbProgress.Value = 1;
                        PbProgress.Foreground = (SolidColorBrush)FindResource("GreenColorBrush");
                    }
                    else
                    {
                        StatusText = customText ?? "Download complete.";
                        PbProgress.Value = 0;
                    }
                }
                else
                {
                    // A CreateDbTask that reports a non-success result is shown in green as an
                    // existing database instead of as a failure.
                    if (sender is Tasks.CreateDbTask)
                    {
                        StatusText = customText ?? "Database already created...";
                        PbProgress.Maximum = 1;
                        PbProgress.Value = 1;
                        PbProgress.Foreground = (SolidColorBrush)FindResource("GreenColorBrush");
                    }
                    else
                    {
                        StatusText = customText ?? "Failed";
                        PbProgress.Foreground = (SolidColorBrush)FindResource("RedColorBrush");
                        PbProgress.Value = PbProgress.Maximum = 1;
                        PbProgress.IsIndeterminate = false;
                    }

                }
                // Pumps pending window messages so the new text and bar state repaint while the
                // caller may still be blocking the thread.
                System.Windows.Forms.Application.DoEvents();

            }));
        }




        /// <summary>
        /// Ends the task's display. The bar is always filled to 1 of 1, and only the colour and the
        /// default text depend on whether result is true.
        /// </summary>
        public void Task_MainTaskFinished(object sender, bool? result, string customText = null, object tag = null)
        {
            Dispatcher?.Invoke(new Action(() =>
            {
                PbProgress.Value = PbProgress.Maximum = 1;
                PbProgress.IsIndeterminate = false;
                if (result == true)
                {
                    StatusText = customText ?? "Done";
                    PbProgress.Foreground = (SolidColorBrush)FindResource("GreenColorBrush");
                }
                else
                {
                    StatusText = customText ?? "Failed";
                    PbProgress.Foreground = (SolidColorBrush)FindResource("RedColorBrush");
                }
                System.Windows.Forms.Application.DoEvents();
            }));
        }


        /// <summary>
        /// A null valueChange switches the bar to indeterminate. A positive one adds to Value, and
        /// a positive maximum replaces Maximum. Because comparisons with a null int? are false,
        /// null or non-positive values leave Value and Maximum unchanged. For example, Value 3 with
        /// valueChange 2 and maximum null becomes 5 with the old Maximum.
        /// </summary>
        public void Task_OnAdjustProgressBarValue(IUpdatesProgressBar sender, int? valueChange = null, string statusText = null, int? maximum = null)
        {
            Dispatcher?.Invoke(new Action(() =>
            {
                PbProgress.Visibility = Visibility.Visible;
                PbProgress.IsIndeterminate = valueChange == null;
                if (valueChange > 0)
                    PbProgress.Value += (int)valueChange;
                if (maximum > 0)
                    PbProgress.Maximum = (int)maximum;
                if (statusText != null)
                {
                    StatusText = statusText;
                }

                System.Windows.Forms.Application.DoEvents();
            }));
        }


        /// <summary>
        /// Resets the bar for a new phase. Restoring the main brush undoes a green or red colour
        /// from an earlier finish.
        /// </summary>
        public void Task_OnSetupProgressBar(IUpdatesProgressBar sender, string statusText, int maximum = 0, int value = 0)
        {
            Dispatcher?.Invoke(new Action(() =>
            {
                PbProgress.Visibility = Visibility.Visible;
                PbProgress.Foreground = Application.Current.Resources["MainColorBrush"] as SolidColorBrush;
                if (statusText != null)
                {
                    StatusText = statusText;
                }
                // A maximum of 0 or less means the total is unknown, so the bar goes indeterminate
                // and keeps its old Maximum.
                if (maximum <= 0)
                {
                    PbProgress.IsIndeterminate = true;
                }
                else
                {
                    PbProgress.IsIndeterminate = false;
                    PbProgress.Maximum = maximum;
                }
                // With the default value of 0, Value is reset to 0. Only a negative value keeps
                // the current position.
                if (value >= 0)
                {
                    PbProgress.Value = value;
                }

                System.Windows.Forms.Application.DoEvents();
            }));
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means the null check and the call use the same
            // handler list, even if subscribers change in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        #endregion
    }
}
