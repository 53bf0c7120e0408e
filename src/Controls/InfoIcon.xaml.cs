/*
 * Small info icon that swaps its image between a hover bitmap and a default bitmap as the mouse
 * enters and leaves. Its tooltip is set through ToolTipContent or the string constructor.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace InstallWizard.Controls
{
    /// <summary>
    /// Interaction logic for InfoIcon.xaml
    /// </summary>
    public partial class InfoIcon : UserControl
    {
        /// <summary>
        /// Shared by all instances. Each image is loaded from the application resources the first
        /// time it is needed and then reused, and only its Source is assigned to ImgImage.
        /// </summary>
        public static Image DefaultIcon;

        public static Image HoverIcon;

        public object ToolTipContent
        {
            get => ImgImage.ToolTip;
            set => ImgImage.ToolTip = value;
        }

        public InfoIcon()
        {
            InitializeComponent();
        }
        public InfoIcon(string toolTipText) : this()
        {
            ImgImage.ToolTip = toolTipText;
        }

        private void Image_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (HoverIcon is null)
                HoverIcon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/InstallWizard;component/Resources/infoHover.png", UriKind.RelativeOrAbsolute)) };

            ImgImage.Source = HoverIcon.Source;
        }

        private void Image_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (DefaultIcon is null)
                DefaultIcon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/InstallWizard;component/Resources/info.png", UriKind.RelativeOrAbsolute)) };

            ImgImage.Source = DefaultIcon.Source;
        }
    }
}
