/*
 * Hosts the handbrake display and exposes one style setting as a dependency property, so XAML can
 * set or bind it.
 */
using System.Windows;
using System.Windows.Controls;
using Page = System.Windows.Controls.Page;

namespace RaceDirector.Views.Handbrake;

/// <summary>
/// Logic used for the UserControl that displays the handbrakes
/// </summary>
public partial class WheelUserControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to ControlStyle.Support when nothing sets the value.
    /// </summary>
    public static readonly DependencyProperty ControlStyleProperty = DependencyProperty.Register(
        nameof(ControlStyle), typeof(ControlStyle), typeof(WheelUserControl),
        new PropertyMetadata(ControlStyle.Support));

    /// <summary>
    /// This wrapper only reads and writes the dependency property.
    /// </summary>
    internal ControlStyle ControlStyle
    {
        get => (ControlStyle)GetValue(ControlStyleProperty);
        set => SetValue(ControlStyleProperty, value);
    }

    public WheelUserControl()
    {
        InitializeComponent();
    }
}
