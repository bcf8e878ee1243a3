/*
 * Defines a bool attached property for ellipses and the code-behind of the W15 support page. The
 * page's handlers open external links through the default shell handler and swallow any exception.
 * The contact handler builds a modal in code, holding a styled text block and an image button
 * whose mouse press opens a community link. The attached property only stores and reads a value,
 * and nothing here reacts to it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace RaceDirector.Views.W15
{
    public class DirectInput
    {
        /// <summary>
        /// Registered with a default of false; the typed static accessors below are how XAML finds
        /// the attached property, and they limit it to Ellipse elements.
        /// </summary>
        public static readonly DependencyProperty ButtonProperty = DependencyProperty.RegisterAttached(
            "Button", typeof(bool), typeof(DirectInput), new FrameworkPropertyMetadata(false));

        public static void SetButton(System.Windows.Shapes.Ellipse element, bool value)
        {
            element.SetValue(ButtonProperty, value);
        }

        public static bool GetButton(System.Windows.Shapes.Ellipse element)
        {
            // The unboxing cast cannot meet null, because the property type is bool and the
            // metadata default is false.
            return (bool)element.GetValue(ButtonProperty);
        }
    }

    /// <summary>
    /// Interaction logic for W15_support.xaml
    /// </summary>
    public partial class W15_support
    {
        public W15_support()
        {
            InitializeComponent();
        }

        private void openManual(object sender, MouseEventArgs e)
        {
            var myProcess = new Process();
            const string url =
                "http://wheel-vendor.example/W15%20Steering%20Wheel%20-%20manual";
            try
            {
                // The constructor argument and FileName carry the same url, and UseShellExecute
                // sends it to the default handler instead of launching it as a program.
                myProcess.StartInfo = new ProcessStartInfo(url)
                {
                    FileName = url, UseShellExecute = true
                };
                myProcess.Start();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void openDownloads(object sender, MouseEventArgs e)
        {
            var myProcess = new Process();
            const string url = "https://wheel-vendor.example/pages/downloads";
            try
            {
                myProcess.StartInfo = new ProcessStartInfo(url)
                {
                    FileName = url, UseShellExecute = true
                };
                myProcess.Start();
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        private void openContact(object sender, MouseEventArgs e)
        {
            // A new modal is built on each call, with its standard button collapsed so the image
            // button added below is its only action.
            var popup = new popups.Modals();
            popup.popupTitle.Text = "Contact information";
            popup.button.Visibility = Visibility.Collapsed;
            System.Windows.Controls.TextBlock text = new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text =
                    "For official support please send an email to support@wheel-vendor.example.\n\nYou can also join our community at the Wheel Vendor Discord. Press the button below to join this community\n\n"
            };
            // FindResource throws if the style key cannot be resolved from this page's resource
            // lookup.
            text.Style = (Style)FindResource("FontStyleDark");
            var img = new System.Windows.Controls.Image();
            img.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("/Assets/discord.png", UriKind.Relative));
            Button button = new Button
            {
                Content = img,
                Height = 100
            };
            // Uses PreviewMouseDown, so a press of any mouse button opens the link, not only a
            // full click.
            button.PreviewMouseDown += linkDiscord;
            // A transparent background, no border and a transparent hover border leave only the
            // image visible.
            button.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            button.BorderThickness = new Thickness(0);
            button.MouseOverBorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            popup.popupContent.Children.Add(text);
            popup.popupContent.Children.Add(button);
            popup.OpenModal();
        }

        private void linkDiscord(object sender, RoutedEventArgs e)
        {
            var myProcess = new Process();
            const string url = "https://wheel-vendor.example/discord";
            try
            {
                myProcess.StartInfo = new ProcessStartInfo(url)
                {
                    FileName = url, UseShellExecute = true //url is String variable with Link
                };
                myProcess.Start();
            }
            catch (Exception ex)
            {
                // ignored
            }
        }
    }
}
