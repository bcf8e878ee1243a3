/*
 * Code-behind for a pedal support page whose mouse handlers either open external web pages or
 * build modal popups on the fly. The link handlers hand a URL to the shell through Process with
 * UseShellExecute, and the shell opens it in the registered browser; any exception from that
 * launch is caught and dropped. The contact and FAQ handlers each create a fresh Modals instance,
 * hide its button, fill its popupContent panel with text blocks styled by the FontStyleDark
 * resource, and call OpenModal. The contact popup also holds an image button wired to the
 * community link handler.
 */
using RaceDirector.Views.popups;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaceDirector.Views.Pedals
{
    /// <summary>
    /// Interaction logic for Pedals_support.xaml
    /// </summary>
    public partial class Pedals_support : UserControl
    {
        private bool _pageloaded = true;

        public Pedals_support()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired from XAML to the Unloaded event; it only clears the _pageloaded flag, which starts
        /// out true.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = false;
        }

        private void openManual(object sender, System.Windows.Input.MouseEventArgs e)
        {
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            string url = "https://velotrack.example/xp1-lc-manual";
            try
            {
                // UseShellExecute is needed for a plain URL: without it, Process.Start tries to
                // run the string as an executable and throws.
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                proc.Start();
            }
            catch (Exception ex)
            {
            }

        }

        private void openDownloads(object sender, System.Windows.Input.MouseEventArgs e)
        {
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            string url = "https://velotrack.example/pages/downloads#pedals";
            try
            {
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                proc.Start();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds the contact popup from scratch on each call, so nothing is kept between openings.
        /// </summary>
        private void openContact(object sender, MouseEventArgs e)
        {
            Modals content = new Modals();
            content.popupTitle.Text = "Contact information";
            content.button.Visibility = Visibility.Hidden;

            TextBlock text = new TextBlock();
            text.TextWrapping = TextWrapping.Wrap;
            text.Text = "For official support please send an email to info@velotrack.example.\n\nYou can also join our community at the Velotrack Discord. Here you can find a lot of info, guides and other users. Press the button below to join this community\n\n";
            // FindResource looks up the style through this control's resource chain and throws if
            // FontStyleDark is not found.
            text.Style =(Style) FindResource("FontStyleDark");

            Image img = new Image();
            // Relative URI resolved against the application's resources, so the image has to be
            // packaged with the build.
            img.Source = new BitmapImage(new Uri("/Assets/discord.png", UriKind.Relative));

            Wpf.Ui.Controls.Button discordBlock = new Wpf.Ui.Controls.Button();
            discordBlock.Content = img;
            discordBlock.Height = 100;
            // PreviewMouseDown fires on press rather than on a completed click, so the link opens
            // as soon as the button is pressed.
            discordBlock.PreviewMouseDown += linkDiscord;
            // A fully transparent background and hover border leave only the image visible.
            discordBlock.Background = new SolidColorBrush(Color.FromArgb(0x00,0x00,0x00,0x00));
            discordBlock.BorderThickness=new Thickness(0);
            discordBlock.MouseOverBorderBrush = new SolidColorBrush(Color.FromArgb(0x00,0x00,0x00,0x00));

            content.popupContent.Children.Add(text);
            content.popupContent.Children.Add(discordBlock);
            content.OpenModal();
        
        }

        /// <summary>
        /// Same shell-launch pattern as the other link handlers; it accepts RoutedEventArgs, so it
        /// can be attached to the mouse-button event above.
        /// </summary>
        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            string url = "https://velotrack.example/discord";
            try
            {
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                proc.Start();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Fills the popup with two styled text blocks in order, heading first; only the second one
        /// wraps.
        /// </summary>
        private async void openFaq(object sender, MouseEventArgs e)
        {
            Modals content = new Modals();
            content.popupTitle.Text = "FAQ";

            TextBlock text = new TextBlock();
            text.Text = "FAQ text, are we entering some text here, need more input for this.....\n\n";
            text.Style =(Style) FindResource("FontStyleDark");

            TextBlock text1 = new TextBlock();
            text1.TextWrapping = TextWrapping.Wrap;
            text1.Text = "Lorem ipsum dolor sit amet. Qui quia expedita ad magnam aspernatur At alias perspiciatis et eveniet eaque aut velit quia aut ipsa magni. Et vero omnis vel aliquid deleniti ab enim dolores in deleniti dolor et voluptates error.\n\nEt laboriosam sunt est iusto enim et omnis dolor et architecto nostrum quo similique consequatur et modi debitis qui quam iusto. Et dolores consequatur est accusamus numquam ab quia illum.\n\nEt adipisci consequuntur ut voluptatem necessitatibus qui ullam internos qui harum nihil et praesentium itaque. Et molestiae omnis et aspernatur reprehenderit eos modi porro. Aut voluptatem tempore id quia ipsum ut omnis necessitatibus qui doloremque deleniti ut quibusdam necessitatibus.\n\nQuo asperiores dolore eos praesentium atque et consequatur voluptas. Qui error quidem non repudiandae consequatur ut adipisci quisquam qui fugiat maiores id molestias quia qui architecto adipisci. Ut dolores labore aut consequuntur sunt et corrupti deleniti ut natus porro! Eos cupiditate perspiciatis qui ipsa incidunt qui eius reprehenderit At quisquam nostrum!\n\nEx doloremque reprehenderit qui minus excepturi et asperiores exercitationem est quidem aspernatur et soluta aliquam. Sit veritatis quia ut inventore iste non autem blanditiis.";           
            text1.Style =(Style) FindResource("FontStyleDark");
            
            content.popupContent.Children.Add(text);
            content.popupContent.Children.Add(text1);
            // Hides the modal's button, so the popup shows no extra action.
            content.button.Visibility = Visibility.Hidden;
            content.OpenModal();
        }
    }
}
