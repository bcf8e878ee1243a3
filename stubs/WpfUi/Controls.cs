// Stand-in for WPF-UI (package Wpf.Ui, not served here): the controls RaceDirector's XAML and code use,
// as plain WPF controls with the few properties they set.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public class Button : System.Windows.Controls.Button
    {
        /// <summary>
        /// Only stored: no style here reads it, so it changes nothing on screen. WPF-UI's button
        /// style shows it on hover.
        /// </summary>
        public static readonly DependencyProperty MouseOverBorderBrushProperty =
            DependencyProperty.Register(nameof(MouseOverBorderBrush), typeof(Brush), typeof(Button));

        public Brush MouseOverBorderBrush
        {
            get => (Brush)GetValue(MouseOverBorderBrushProperty);
            set => SetValue(MouseOverBorderBrushProperty, value);
        }
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox));

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }
    }

    public class NumberBox : TextBox
    {
    }

    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    /// <summary>
    /// Draws a plain bar, not a ring.
    /// </summary>
    public class ProgressRing : System.Windows.Controls.ProgressBar
    {
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel,
        YesNoCancel,
        YesNo
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel,
        Yes = 6,
        No = 7
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            System.Windows.MessageBoxImage icon = System.Windows.MessageBoxImage.None)
        {
            return (MessageBoxResult)System.Windows.MessageBox.Show(text, caption, (System.Windows.MessageBoxButton)button, icon);
        }
    }
}
