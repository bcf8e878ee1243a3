/*
 * Code-behind for the support page. Its mouse handlers open fixed web addresses in the system's
 * default handler, and one shows a contact popup. Each link handler starts a shell-executed
 * process and discards any exception, so a failed launch gives no message. The contact popup is
 * built in code from a wrapped message and an image-only button whose press opens the community
 * page.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaceDirector.Views.MPX
{
    /// <summary>
    /// Interaction logic for MPX_support.xaml
    /// </summary>
    public partial class MPX_support : UserControl
    {
        public MPX_support()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Open GRID manual website
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void openManual(object sender, MouseEventArgs e)
        {
            // A new Process is created on each click. UseShellExecute makes the address open in
            // its default handler instead of being run as a program.
            Process webpage = new Process();
            string webpageUrl = "https://www.vendor.example/GRID-MPX-manual";
            try
            {
                webpage.StartInfo = new ProcessStartInfo()
                {
                    FileName = webpageUrl, UseShellExecute = true
                };
                // Any exception from the launch is swallowed, leaving no log entry or message.
                webpage.Start();
            }
            catch (Exception ex)
            {
                // ignore
            }
        }

        /// <summary>
        /// Open GRID downloads webpage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void openDownloads(object sender, MouseEventArgs e)
        {
            // Same pattern as openManual with a different address.
            Process webpage = new Process();
            string webpageUrl = "https://vendor.example/pages/downloads";
            try
            {
                webpage.StartInfo = new ProcessStartInfo()
                {
                    FileName = webpageUrl, UseShellExecute = true
                };
                webpage.Start();
            }
            catch (Exception ex)
            {
                // ignore
            }

            return;
        }

        /// <summary>
        /// Open a popup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void openContact(object sender, MouseEventArgs e)
        {
            // show popup
            RaceDirector.Views.popups.Modals modal = new RaceDirector.Views.popups.Modals();
            // Title and content are filled into the modal's named parts before OpenModal shows it.
            // The modal's own button is hidden, leaving the added image button as the only action.
            modal.popupTitle.Text = "Contact information";
            modal.button.Visibility = Visibility.Hidden;
            TextBlock message = new TextBlock();
            message.TextWrapping = TextWrapping.Wrap;
            message.Text = "For official support please send an email to info@vendor.example\n\nYou can also join our community at the GRID Discord. Here you can find a lot of dashboards, ledprofiles and SimHub support. Press the button below to join this community\n\n";
            // FindResource throws if no resource with this key is found from this control upward.
            message.Style = (Style)FindResource("FontStyleDark");

            // Create the image for the community button
            Image image = new Image();
            image.Source = new BitmapImage(new Uri("/Assets/discord.png", UriKind.Relative));

            Wpf.Ui.Controls.Button button = new Wpf.Ui.Controls.Button();
            button.Content = image;
            button.Height = 100;
            // PreviewMouseDown is used instead of Click, so the link fires on press with any mouse
            // button.
            button.PreviewMouseDown += new MouseButtonEventHandler(linkDiscord);
            // The transparent background, zero border thickness and transparent hover border leave
            // only the image visible.
            button.Background = new SolidColorBrush(Color.FromArgb(0x00, 0x00, 0x00, 0x00));
            button.BorderThickness = new Thickness(0);
            button.MouseOverBorderBrush = new SolidColorBrush(Color.FromArgb(0x00, 0x00, 0x00, 0x00));

            // The message is added to the content panel before the button.
            modal.popupContent.Children.Add(message);
            modal.popupContent.Children.Add(button);
            modal.OpenModal();
        }

        /// <summary>
        /// Open community webpage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            // Same open-and-ignore pattern as the other link handlers.
            Process webpage = new Process();
            string webpageUrl = "https://vendor.example/discord";
            try
            {
                webpage.StartInfo = new ProcessStartInfo()
                {
                    FileName = webpageUrl, UseShellExecute = true
                };
                webpage.Start();
            }
            catch (Exception ex)
            {
                // ignore
            }

            return;
        }
    }
}
