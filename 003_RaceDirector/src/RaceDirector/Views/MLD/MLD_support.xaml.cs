/*
 * A support panel whose mouse handlers open web pages in the default browser or show a contact
 * popup. The contact handler fills a Modals popup with wrapped text and an image button, and that
 * button routes to the same browser-launch pattern. The handlers share no state, and each launch
 * creates its own Process.
 */
using RaceDirector.Views.popups;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Diagnostics;

namespace RaceDirector.Views.MLD
{
    public partial class MLD_support : UserControl
    {
        public MLD_support()
        {
            InitializeComponent();
        }

        private void openManual(object sender, MouseEventArgs e)
        {
            Process P = new Process();
            string path = "https://www.vendor.example/pages/downloads";
            // UseShellExecute = true lets the shell hand the web address to the default browser.
            // Any exception from the launch is caught here, so the click has no further effect.
            try { P.StartInfo = new ProcessStartInfo { FileName = path, UseShellExecute = true }; P.Start(); } catch (Exception ex) { }
        }
        private void openDownloads(object sender, MouseEventArgs e)
        {
            Process P = new Process();
            string path = "https://vendor.example/pages/downloads";
            try { P.StartInfo = new ProcessStartInfo { FileName = path, UseShellExecute = true }; P.Start(); } catch (Exception ex) { }
        }
        private void openContact(object sender, MouseEventArgs e)
        {
            Modals modal = new Modals();
            modal.popupTitle.Text = "Contact information";
            // The modal's own button is hidden, so the image button added below is the popup's
            // only action.
            modal.button.Visibility = Visibility.Hidden;
            TextBlock contactInfo = new TextBlock();
            contactInfo.TextWrapping = TextWrapping.Wrap;
            contactInfo.Text = "For official support please send an email to info@vendor.example.\n\nYou can also join our community at the GRID Discord. Here you can find a lot of dashboards, LED profiles and SimHub support. Press the button below to join this community\n\n";
            // FindResource throws if no resource with this key is found in this control's scope or
            // the application's resources.
            contactInfo.Style = (Style)FindResource("FontStyleDark");
            Image image = new Image();
            image.Source = new BitmapImage(new Uri("/Assets/discord.png", UriKind.Relative));
            Wpf.Ui.Controls.Button discordButton = new Wpf.Ui.Controls.Button();
            discordButton.Content = image;
            discordButton.Height = 100;
            // The handler takes RoutedEventArgs, which fits this mouse event because its argument
            // type derives from RoutedEventArgs.
            discordButton.PreviewMouseDown += linkDiscord;
            // A zero alpha makes the background and hover border invisible, so only the image
            // shows.
            discordButton.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            discordButton.BorderThickness = new Thickness(0);
            discordButton.MouseOverBorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            // Children are added in this order, so the text comes before the button in the panel.
            modal.popupContent.Children.Add(contactInfo);
            modal.popupContent.Children.Add(discordButton);
            modal.OpenModal();
        }

        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            Process P = new Process();
            string path = "https://vendor.example/discord";
            try { P.StartInfo = new ProcessStartInfo { FileName = path, UseShellExecute = true }; P.Start(); } catch (Exception ex) { }
        }
    }
}
