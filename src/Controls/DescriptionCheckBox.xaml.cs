/*
 * A check box with a name line and a description line, exposed as properties that write through to
 * the inner XAML elements and raise PropertyChanged. The inner box's Checked and Unchecked
 * handlers relay to the matching public event and then to OnCheckedChanged, so subscribers can
 * follow one direction or any change. The description's mouse-up handler toggles the box.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for DescriptionCheckBox.xaml
    /// </summary>
    public partial class DescriptionCheckBox : UserControl, INotifyPropertyChanged
    {
        public event System.EventHandler OnCheckedChanged;
        public event System.EventHandler Checked;
        public event System.EventHandler UnChecked;

        #region Bindings

        public bool IsChecked
        {
            // A null (indeterminate) inner state reads as false.
            get => ChkBItem.IsChecked.GetValueOrDefault();
            set
            {
                ChkBItem.IsChecked = value;
                // Raised even when the value is unchanged.
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string Text
        {
            get => TbItemName.Text;
            set
            {
                TbItemName.Text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        public string Descrption
        {
            get => TbDescription.Text;
            set
            {
                TbDescription.Text = value;
                OnPropertyChanged(nameof(Descrption));
            }
        }
        #endregion

        public DescriptionCheckBox()
        {
            InitializeComponent();
            Text = "";
            Descrption = "";
        }

        public DescriptionCheckBox(string text, string descrption = "")
        {
            InitializeComponent();
            Text = text;
            Descrption = descrption;
        }

        private void TbDescription_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Goes through the IsChecked setter. That raises PropertyChanged, and the inner box
            // then fires Checked or UnChecked followed by OnCheckedChanged.
            IsChecked = !IsChecked;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void ChkBItem_Checked(object sender, RoutedEventArgs e)
        {
            // Checked passes the inner box as sender, while OnCheckedChanged passes this control.
            Checked?.Invoke(sender, e);
            OnCheckedChanged?.Invoke(this, e);
        }

        private void ChkBItem_Unchecked(object sender, RoutedEventArgs e)
        {
            UnChecked?.Invoke(sender, e);
            OnCheckedChanged?.Invoke(this, e);
        }
    }
}
