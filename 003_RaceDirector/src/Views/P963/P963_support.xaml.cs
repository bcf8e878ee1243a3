/*
 * Backs a support page for the P963 wheel. Its mouse handlers open the online manual or downloads
 * page in the system's default handler for web addresses. The contact handler builds a modal popup
 * at runtime that holds wrapped text and an image button. That button opens a community link with
 * the same launch pattern.
 */
using Microsoft.Win32;
using RaceDirector.Views.popups;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using Brushes = System.Windows.Media.Brushes;
using Button = Wpf.Ui.Controls.Button;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Screen = System.Windows.Forms.Screen;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace RaceDirector.Views.P963
{
    /// <summary>
    /// Interaction logic for P963_support.xaml
    /// </summary>
    public partial class P963_support : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the companion XAML, which wires these handlers to its
        /// elements.
        /// </summary>
        public P963_support()
        {
            InitializeComponent();
        }

        private void openManual(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Process p = new Process();

            string url = "https://www.wheelmaker.example/GRID-P963-manual";
            try
            {
                // UseShellExecute set to true lets the operating system hand the web address to
                // its default handler; without it, Start would treat the address as an executable
                // path and fail.
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = url, UseShellExecute = true
                };
                // Any exception from starting is caught and dropped, so a failed launch leaves the
                // click with no visible effect.
                p.Start();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Uses the same launch pattern as openManual, pointed at the downloads page.
        /// </summary>
        private void openDownloads(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Process p = new Process();

            string url = "https://wheelmaker.example/pages/downloads";
            try
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = url, UseShellExecute = true
                };
                p.Start();
            }
            catch (Exception)
            {

            }
        }

        private void openContact(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Create and open the contact information popup

            Modals modals = new Modals();
            modals.popupTitle.Text = "Contact information";
            // The modal's own button is collapsed, so the only action left in the popup is the
            // image button added below.
            modals.button.Visibility = Visibility.Collapsed;



            TextBlock tb = new TextBlock();
            // Wrapping lets the long multi-paragraph message fit the popup width instead of
            // running off one line.
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Text = "For official support please send an email to info@wheelmaker.example.\n\nYou can also join our community at the GRID Discord. Here you can find a lot of dashboards, ledprofiles and SimHub support. Press the button below to join this community\n\n";

            // FindResource throws if the "FontStyleDark" key cannot be found in the resource
            // lookup chain.
            tb.Style = (Style)FindResource("FontStyleDark");



            Image img = new Image();
            img.Source = new BitmapImage(new Uri("/Assets/discord.png",UriKind.Relative));

            Button bu = new Button();
            bu.Content = img;
            bu.Height = 100;
            // PreviewMouseDown is a tunneling event, so the link opens as soon as the button is
            // pressed rather than on release.
            bu.PreviewMouseDown += linkDiscord;
            // Alpha 0 makes the background and the hover border fully transparent, so only the
            // image shows.
            bu.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            bu.BorderThickness = new Thickness(0);
            bu.MouseOverBorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            modals.popupContent.Children.Add(tb);
            modals.popupContent.Children.Add(bu);


            // The content is fully assembled before the modal opens, so the popup first appears
            // with its final text and button.
            modals.OpenModal();
        }

        /// <summary>
        /// Takes RoutedEventArgs so it can subscribe to PreviewMouseDown. It opens the community
        /// link with the same shell-execute pattern.
        /// </summary>
        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            Process p = new Process();

            string url = "https://wheelmaker.example/discord";
            try
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = url, UseShellExecute = true
                };
                p.Start();
            }
            catch (Exception)
            {

            }
        }
    }
}
