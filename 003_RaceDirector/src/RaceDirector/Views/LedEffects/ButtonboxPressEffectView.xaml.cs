/*
 * Code-behind for the button-box press effect editor. A colour click handler edits PressColor
 * through a modal picker. Three clamp handlers keep the blink speed, blink count and press
 * duration of the bound ButtonboxPressEffect within fixed bounds. Every handler does nothing when
 * DataContext holds another type.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Classes;

namespace RaceDirector.Views.LedEffects;

public partial class ButtonboxPressEffectView : UserControl
{
    public ButtonboxPressEffectView() => InitializeComponent();

    private void PressColor_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ButtonboxPressEffect effect) return;

        var colorPicker = new Modals_ColorPicker();
        colorPicker.Owner = Application.Current.MainWindow;
        colorPicker.SelectedColor = effect.PressColor;
        colorPicker.ShowDialog();

        // Only an explicit true result commits the colour; a cancelled picker changes nothing.
        if (colorPicker.DialogResult == true)
        {
            effect.PressColor = colorPicker.SelectedColor;
        }
    }

    /// <summary>
    /// Speed is held to 20..500, for example 10 becomes 20.
    /// </summary>
    private void ClampBlinkSpeed(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxPressEffect effect)
            effect.BlinkSpeed = Math.Max(20, Math.Min(500, effect.BlinkSpeed));
    }

    private void ClampBlinkCount(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxPressEffect effect)
            effect.BlinkCount = Math.Max(1, Math.Min(20, effect.BlinkCount));
    }

    /// <summary>
    /// Duration is held to 50..5000, so 20 becomes 50 and 8000 becomes 5000.
    /// </summary>
    private void ClampPressDuration(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxPressEffect effect)
            effect.PressDuration = Math.Max(50, Math.Min(5000, effect.PressDuration));
    }
}
