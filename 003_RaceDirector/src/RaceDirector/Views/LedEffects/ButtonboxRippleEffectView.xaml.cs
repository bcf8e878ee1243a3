/*
 * Code-behind for the ripple effect editor on the button box. A click handler changes RippleColor
 * through a modal picker that commits only when confirmed. Six clamp handlers pull Speed,
 * RingWidth, the three fade times and Reach of the bound ButtonboxRippleEffect back into their
 * allowed ranges. Each handler returns without change when DataContext is not a
 * ButtonboxRippleEffect.
 */
using System;
using System.Linq;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.LedEffects;

public partial class ButtonboxRippleEffectView : UserControl
{
    public ButtonboxRippleEffectView() => InitializeComponent();

    private void RippleColor_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ButtonboxRippleEffect effect) return;

        var colorPicker = new Modals_ColorPicker();
        colorPicker.Owner = Application.Current.MainWindow;
        colorPicker.SelectedColor = effect.RippleColor;
        colorPicker.ShowDialog();

        if (colorPicker.DialogResult == true)
        {
            effect.RippleColor = colorPicker.SelectedColor;
        }
    }

    private void ClampSpeed(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxRippleEffect effect)
            effect.Speed = Math.Max(10, Math.Min(500, effect.Speed));
    }

    private void ClampRingWidth(object sender, RoutedEventArgs e)
    {
        // Double bounds keep RingWidth fractional: 0.1 becomes 0.3 and 7.5 becomes 5.0.
        if (DataContext is ButtonboxRippleEffect effect)
            effect.RingWidth = Math.Max(0.3, Math.Min(5.0, effect.RingWidth));
    }

    private void ClampFadeIn(object sender, RoutedEventArgs e)
    {
        // Zero is allowed for all three fade times. Fade-in caps at 5000, while fade-off and
        // fade-back cap at 2000.
        if (DataContext is ButtonboxRippleEffect effect)
            effect.FadeInMs = Math.Max(0, Math.Min(5000, effect.FadeInMs));
    }

    private void ClampFadeOff(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxRippleEffect effect)
            effect.FadeOffMs = Math.Max(0, Math.Min(2000, effect.FadeOffMs));
    }

    private void ClampFadeBack(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxRippleEffect effect)
            effect.FadeBackMs = Math.Max(0, Math.Min(2000, effect.FadeBackMs));
    }

    private void ClampReach(object sender, RoutedEventArgs e)
    {
        // Reach is held to 1.0..10.0, so 0.5 becomes 1.0.
        if (DataContext is ButtonboxRippleEffect effect)
            effect.Reach = Math.Max(1.0, Math.Min(10.0, effect.Reach));
    }
}
