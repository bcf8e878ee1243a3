/*
 * Code-behind for a support panel whose mouse handlers open external pages in the system's default
 * handler or show a contact popup. Each link handler builds a Process with UseShellExecute set so
 * that a URL can be launched, and swallows any exception from the launch. The contact handler
 * fills a Modals popup with text and an image button whose PreviewMouseDown is routed to
 * linkDiscord.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RaceDirector.Views.popups;
using Button = Wpf.Ui.Controls.Button;

namespace RaceDirector.Views.Buttonbox
{
    /// <summary>
    /// Interaction logic for Buttonbox_support.xaml
    /// </summary>
    public partial class Buttonbox_support : UserControl
    {
        public Buttonbox_support()
        {
            InitializeComponent();
        }

        /// <summary>   Opens a manual. </summary>
        private void openManual(object sender, MouseEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            string linkTarget = "https://vendor.example/pages/downloads";
            // UseShellExecute must be true for a URL to be handed to the shell; without it, Start
            // treats FileName as an executable and fails. Any failure is caught and ignored, so
            // the click simply does nothing.
            try
            {
                process.StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = linkTarget, UseShellExecute = true
                };

                process.Start();
            }
            catch (System.Exception) { }
        }

        /// <summary>   Opens the driver downloads page. </summary>
        private void openDownloads(object sender, MouseEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            string linkTarget = "https://vendor.example/pages/downloads";
            // Same launch pattern as openManual, and it fails silently in the same way.
            try
            {
                process.StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = linkTarget, UseShellExecute = true
                };

                process.Start();
            }
            catch (System.Exception) { }
        }
        /// <summary>   Opens the contact popup. </summary>
        private void openContact(object sender, MouseEventArgs e)
        {
            Modals modal = new Modals();
            modal.popupTitle.Text = "Contact information";
            // Hides the popup's own button, which leaves the image button added below as the only
            // action.
            modal.button.Visibility = Visibility.Hidden;
            TextBlock textBlock = new TextBlock();
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.Text = "For official support please send an email to info@vendor.example.\n\nYou can also join our community at the Vendor Discord. Press the button below to join this community\n\n";
            // FindResource searches this control's resource chain and throws if it finds no
            // resource with that key.
            textBlock.Style = (System.Windows.Style)this.FindResource("FontStyleDark");
            Image imgDiscord = new Image();
            imgDiscord.Source = new BitmapImage(new Uri("/Assets/discord.png", UriKind.Relative));
            Button buttonDiscord = new Button();
            buttonDiscord.Content = imgDiscord;
            buttonDiscord.Height = 100;
            // PreviewMouseDown tunnels and fires when the button is pressed, before any click, so
            // the link opens on mouse down.
            buttonDiscord.PreviewMouseDown += linkDiscord;
            // An alpha of 0 makes the background and hover border fully transparent, so only the
            // image shows.
            buttonDiscord.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            buttonDiscord.BorderThickness = new Thickness(0d);
            buttonDiscord.MouseOverBorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            modal.popupContent.Children.Add(textBlock);
            modal.popupContent.Children.Add(buttonDiscord);
            modal.OpenModal();
        }
        /// <summary>   Opens the Discord community in the default browser. </summary>
        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            string linkTarget = "https://vendor.example/discord";
            // Same launch-and-swallow pattern as the other link handlers.
            try
            {
                process.StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = linkTarget, UseShellExecute = true
                };

                process.Start();
            }
            catch (System.Exception) { }
        }
    }

}
