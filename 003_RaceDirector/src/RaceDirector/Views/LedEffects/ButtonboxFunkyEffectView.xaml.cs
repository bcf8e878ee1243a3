/*
 * Code-behind for the funky button-box effect editor. Click handlers open a modal colour picker
 * seeded with the effect's current colour and write the colour back only on confirmation. Clamp
 * handlers force numeric settings of the effect in DataContext back into fixed ranges. Every
 * handler does nothing unless DataContext is a ButtonboxFunkyEffect.
 */
using System;
using System.Linq;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.LedEffects;

public partial class ButtonboxFunkyEffectView : UserControl
{
    public ButtonboxFunkyEffectView() => InitializeComponent();

    private void EffectColor_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ButtonboxFunkyEffect effect) return;

        var colorPicker = new Modals_ColorPicker();
        colorPicker.Owner = Application.Current.MainWindow;
        colorPicker.SelectedColor = effect.EffectColor;
        // ShowDialog blocks until the picker closes. DialogResult is a nullable bool, so
        // cancelling or closing the picker leaves EffectColor untouched.
        colorPicker.ShowDialog();

        if (colorPicker.DialogResult == true)
        {
            effect.EffectColor = colorPicker.SelectedColor;
        }
    }

    /// <summary>
    /// Min then Max pins the value into 10..200: 250 becomes 200 and 3 becomes 10, while values
    /// already inside are reassigned unchanged.
    /// </summary>
    private void ClampRotationSpeed(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxFunkyEffect effect)
            effect.RotationSpeed = Math.Max(10, Math.Min(200, effect.RotationSpeed));
    }

    private void ClampRotationCount(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxFunkyEffect effect)
            effect.RotationCount = Math.Max(1, Math.Min(10, effect.RotationCount));
    }

    /// <summary>
    /// Flash speed has a floor of 20, not the 10 used for rotation speed.
    /// </summary>
    private void ClampFlashSpeed(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxFunkyEffect effect)
            effect.FlashSpeed = Math.Max(20, Math.Min(200, effect.FlashSpeed));
    }

    private void ClampFlashCount(object sender, RoutedEventArgs e)
    {
        if (DataContext is ButtonboxFunkyEffect effect)
            effect.FlashCount = Math.Max(1, Math.Min(10, effect.FlashCount));
    }
}
