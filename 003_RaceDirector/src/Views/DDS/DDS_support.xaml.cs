/*
 * A support panel whose mouse handlers open web pages in the default browser or show a contact
 * popup. Each link handler launches a fixed web address through the shell, and a launch failure is
 * logged rather than thrown. The contact handler fills a Modals popup with text and an image
 * button, and pressing that button launches another address in the same way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using RaceDirector.Classes;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Interaction logic for DDS_support.xaml
    /// </summary>
    internal partial class DDS_support : UserControl
    {
        /// <summary>
        /// Starts true, so the control counts as loaded from construction; Page_Unloaded clears it.
        /// </summary>
        private bool _pageloaded = true;

        public DDS_support()
        {
            InitializeComponent();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = false;
        }

        private void openManual(object sender, MouseEventArgs e)
        {
            var myProcess = new Process();
            var url = "https://hardware-vendor.example/ddx-manual";
            try
            {
                // Shell execution is what lets a web address open in the default browser rather
                // than being started as a program.
                myProcess.StartInfo = new ProcessStartInfo
                {
                    FileName = url, UseShellExecute = true
                };
                myProcess.Start();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and nothing is shown, so a failed launch
                // leaves the click with no visible effect.
                Logging.Error("DDS Support: " + ex.Message);
            }
        }

        private void openDownloads(object sender, MouseEventArgs e)
        {
            var myProcess = new Process();
            var url = "https://hardware-vendor.example/pages/downloads#ddx";
            try
            {
                myProcess.StartInfo = new ProcessStartInfo
                {
                    FileName = url, UseShellExecute = true
                };
                myProcess.Start();
            }
            catch (Exception ex)
            {
                Logging.Error("DDS Support: " + ex.Message);
            }
        }

        private void openContact(object sender, MouseEventArgs e)
        {
            var m = new Modals();
            m.popupTitle.Text = "Contact information";
            // The popup's built-in button is hidden because the image button added below is the
            // only action.
            m.button.Visibility = Visibility.Hidden;
            var contactText = new TextBlock();
            contactText.TextWrapping = TextWrapping.Wrap;
            contactText.Text =
                "For official support please send an email to info@hardware-vendor.example.\n\nYou can also join our community at the Vendor Discord. Here you can find a lot of info, guides and other users. Press the button below to join this community\n\n";
            // FindResource throws if no resource with this key is found.
            contactText.Style = (Style)FindResource("FontStyleDark");
            var image = new System.Windows.Controls.Image();
            // The relative URI is resolved against the application's own resources.
            image.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("/Assets/discord.png", UriKind.Relative));
            var button = new Wpf.Ui.Controls.Button();
            button.Content = image;
            button.Height = 100;
            // PreviewMouseDown reacts to the press itself, before a Click would be raised on
            // release.
            button.PreviewMouseDown += linkDiscord;
            // An alpha of zero makes the background, and the hover border below, transparent, so
            // only the image shows.
            button.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            button.BorderThickness = new Thickness(0);
            button.MouseOverBorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            // The order of adding sets the order in which the text and button appear.
            m.popupContent.Children.Add(contactText);
            m.popupContent.Children.Add(button);
            // Opened only after all content has been added.
            m.OpenModal();
        }

        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            var myProcess = new Process();
            var url = "https://hardware-vendor.example/discord";
            try
            {
                myProcess.StartInfo = new ProcessStartInfo
                {
                    FileName = url, UseShellExecute = true
                };
                myProcess.Start();
            }
            catch (Exception ex)
            {
                Logging.Error("DDS Support: " + ex.Message);
            }
        }
    }
}
