/*
 * Backs a support page whose mouse handlers open web pages in the default browser and build a
 * contact popup at runtime. Each link handler creates a Process with UseShellExecute so the shell
 * resolves the URL, and swallows any exception from the launch. openContact fills a Modals popup
 * with a wrapped text block and an image-only button, and that button's press calls linkDiscord.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.popups;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaceDirector.Views.GTSL_Pro
{
    /// <summary>
    /// Interaction logic for GTSL_Pro_support.xaml
    /// </summary>
    public partial class GTSL_Pro_support : UserControl
    {

        public GTSL_Pro_support()
        {
            InitializeComponent();
        }

        private void openManual(object sender, MouseEventArgs e)
        {
            Process myProcess = new Process();
            string url = "https://vendor.example/pages/downloads";

            try
            {
                // UseShellExecute must be true for a URL. Without it, Process.Start tries to run
                // the string as an executable file and throws, and the empty catch below hides
                // that, so the click would silently do nothing.
                myProcess.StartInfo = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                myProcess.Start();
            }
            catch (Exception)
            {
            }
        }
        private void openDownloads(object sender, MouseEventArgs e)
        {
            Process myProcess = new Process();
            string url = "https://vendor.example/pages/downloads";

            try
            {
                myProcess.StartInfo = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                myProcess.Start();
            }
            catch (Exception)
            {
            }
        }

        private void openContact(object sender, MouseEventArgs e)
        {
            Modals ms = new Modals();
            ms.popupTitle.Text = "Contact information";
            // The modal's own button is collapsed because the only action offered in this popup is
            // the image button added below.
            ms.button.Visibility = Visibility.Collapsed;
           
            TextBlock bd = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text ="For official support please send an email to info@vendor.example.\n\nYou can also join our community at the AlnoNor Discord. Press the button below to join this community\n\n"
            };
            // FindResource searches up through this control's resources to the application's. It
            // throws if the key is not found, so the style key must exist before the contact popup
            // can open.
            bd.Style = (Style)FindResource("FontStyleDark");
            
            Image img1 = new Image
            {
                Source = new BitmapImage(new Uri("/Assets/discord.png", UriKind.Relative)),
            };


            Wpf.Ui.Controls.Button btn = new Wpf.Ui.Controls.Button()
            {
                Content = img1,
                Height = 100,
            };
            // PreviewMouseDown fires on press, during the tunneling phase, so the link opens
            // before any Click handling on the button.
            btn.PreviewMouseDown += new MouseButtonEventHandler(linkDiscord);
            // A transparent background, zero border and transparent hover border leave only the
            // image visible.
            btn.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            btn.BorderThickness = new Thickness(0);
            btn.MouseOverBorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            // The text is added before the button, so it appears above the button in the popup's
            // panel.
            ms.popupContent.Children.Add(bd);
            ms.popupContent.Children.Add(btn);
            ms.OpenModal();
        }
        /// <summary>
        /// The RoutedEventArgs parameter lets this method serve as a MouseButtonEventHandler,
        /// because MouseButtonEventArgs derives from RoutedEventArgs.
        /// </summary>
        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            Process myProcess = new Process();
            string url = "https://vendor.example/discord";

            try
            {
                myProcess.StartInfo = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                myProcess.Start();
            }
            catch (Exception)
            {
            }
        }


    }
}
