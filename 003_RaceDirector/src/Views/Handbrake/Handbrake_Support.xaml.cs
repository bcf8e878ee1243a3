/*
 * Backs a support panel for the handbrake with mouse handlers. Some handlers pass a fixed web
 * address to the operating system shell to open, and others build a popups.Modals popup, fill its
 * content panel with styled text and then show it. The handlers share no state, and each call
 * creates a fresh Process or modal.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaceDirector.Views.Handbrake;

public partial class Handbrake_support : System.Windows.Controls.UserControl
{
    private bool _pageloaded = true;

    public Handbrake_support()
    {
        InitializeComponent();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _pageloaded = false;
    }

    /// <summary>
    /// Passes the manual's web address to the shell. If starting the process throws, the exception
    /// is caught and nothing else happens.
    /// </summary>
    private void openManual(object sender, MouseEventArgs e) // open manual button
    {
        var proc = new Process();
        var url = "https://vendor.example/xb1-lc-handbrake-manual";

        try
        {
            // UseShellExecute must be true so the shell opens the address with its default
            // handler. Otherwise the address would be treated as an executable path and the start
            // would fail.
            proc.StartInfo = new ProcessStartInfo // define process to open window
                { FileName = url, UseShellExecute = true };
            proc.Start(); // open
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Uses the same launch pattern as openManual, but points at the handbrake section of the
    /// downloads page.
    /// </summary>
    private void openDownloads(object sender, MouseEventArgs e) // open hardware downloads button
    {
        var proc = new Process();
        var url = "https://vendor.example/pages/downloads#handbrake";

        try
        {
            proc.StartInfo = new ProcessStartInfo // define process to open window
                { FileName = url, UseShellExecute = true };
            proc.Start(); // open
        }
        catch (Exception)
        {
        }
    }

    // Contact information
    private void openContact(object sender, MouseEventArgs e)
    {
        // A new modal is created on every click, and its title, text and button are set before
        // OpenModal is called.
        var contactModal = new popups.Modals();
        contactModal.popupTitle.Text = "Contact information";
        // Hidden keeps the modal's own button's layout space while removing it from view. The
        // image button added below is the action offered instead.
        contactModal.button.Visibility = Visibility.Hidden;
        var txtContent = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "For official support please send an email to info@vendor.example.\n\n"
                   + "You can also join our community at the Vendor Discord. Here you can find a lot of info, guides " +
                   "and other users. Press the button below to join this community\n\n"
        };

        // FindResource searches up from this control and throws if the key is missing, so
        // FontStyleDark must be reachable from here.
        txtContent.Style = (Style)FindResource("FontStyleDark");

        var dIcon = new Image();
        dIcon.Source = new BitmapImage(new Uri("/Assets/discord.png", UriKind.Relative));
        var discordButton = new Wpf.Ui.Controls.Button();
        discordButton.Content = dIcon;
        discordButton.Height = 100;
        // PreviewMouseDown fires on press, before the button's own click handling, so the link
        // opens on mouse down.
        discordButton.PreviewMouseDown += linkDiscord;
        // An alpha of 0 makes the brush fully transparent, so only the image shows. The hover
        // border brush below is set the same way.
        discordButton.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        discordButton.BorderThickness = new Thickness(0);
        discordButton.MouseOverBorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        contactModal.popupContent.Children.Add(txtContent);
        contactModal.popupContent.Children.Add(discordButton);
        contactModal.OpenModal();
    }

    // Open discord
    private void linkDiscord(object sender, RoutedEventArgs e)
    {
        var proc = new Process();
        var url = "https://vendor.example/discord";

        try
        {
            proc.StartInfo = new ProcessStartInfo // define process to open window
                { FileName = url, UseShellExecute = true };
            proc.Start(); // open
        }
        catch (Exception)
        {
        }
    }

    
    /// <summary>
    /// Builds a modal from a heading line and a wrapping body, both in the dark font style, and
    /// hides the modal's button before showing it.
    /// </summary>
    private void openFaq(object sender, MouseEventArgs e)
    {
        var faqModal = new popups.Modals();
        faqModal.popupTitle.Text = "FAQ";

        // No TextWrapping is set, so this heading keeps the default of no wrapping and stays on
        // one line.
        var txt1 = new TextBlock
        {
            Text = "FAQ text, are we entering some text here, need more input for this.....\n\n"
        };
        txt1.Style = (Style)FindResource("FontStyleDark");
        var txt2 = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Lorem ipsum dolor sit amet. Qui quia expedita ad magnam aspernatur At alias perspiciatis et eveniet eaque aut velit quia aut ipsa magni. "
                   + "Et vero omnis vel aliquid deleniti ab enim dolores in deleniti dolor et voluptates error.\n\nEt laboriosam sunt est iusto enim et omnis dolor et architecto nostrum quo similique consequatur et modi debitis qui quam iusto. "
                   + "Et dolores consequatur est accusamus numquam ab quia illum.\n\nEt adipisci consequuntur ut voluptatem necessitatibus qui ullam internos qui harum nihil et praesentium itaque. "
                   + "Et molestiae omnis et aspernatur reprehenderit eos modi porro. Aut voluptatem tempore id quia ipsum ut omnis necessitatibus qui doloremque deleniti ut quibusdam necessitatibus.\n\n"
                   + "Quo asperiores dolore eos praesentium atque et consequatur voluptas. Qui error quidem non repudiandae consequatur ut adipisci quisquam qui fugiat maiores id molestias quia qui architecto adipisci. "
                   + "Ut dolores labore aut consequuntur sunt et corrupti deleniti ut natus porro! Eos cupiditate perspiciatis qui ipsa incidunt qui eius reprehenderit At quisquam nostrum!\n\n"
                   + "Ex doloremque reprehenderit qui minus excepturi et asperiores exercitationem est quidem aspernatur et soluta aliquam. Sit veritatis quia ut inventore iste non autem blanditiis."
        };
        
        txt2.Style = (Style)FindResource("FontStyleDark");
        
        faqModal.popupContent.Children.Add(txt1);
        faqModal.popupContent.Children.Add(txt2);
        
        faqModal.button.Visibility = Visibility.Hidden;
        faqModal.OpenModal();
    }
}
