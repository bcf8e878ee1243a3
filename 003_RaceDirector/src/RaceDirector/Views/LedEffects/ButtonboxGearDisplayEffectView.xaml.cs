/*
 * Code-behind that lets the user pick the number and background colours of a button-box gear
 * display effect. Both click handlers follow the same path. Each returns early unless DataContext
 * is a ButtonboxGearDisplayEffect, then opens a modal colour picker owned by the main window and
 * seeded with the current colour. The picked colour is assigned only when the dialog result is
 * true.
 */
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.LedEffects;

public partial class ButtonboxGearDisplayEffectView : UserControl
{
    public ButtonboxGearDisplayEffectView() => InitializeComponent();

    private void NumberColor_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ButtonboxGearDisplayEffect effect) return;
        var colorPicker = new Modals_ColorPicker();
        colorPicker.Owner = Application.Current.MainWindow;
        colorPicker.SelectedColor = effect.NumberColor;
        colorPicker.ShowDialog();
        // A null or false result, from cancel or close, keeps the existing colour.
        if (colorPicker.DialogResult == true)
        {
            effect.NumberColor = colorPicker.SelectedColor;
        }
    }

    private void BackgroundColor_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ButtonboxGearDisplayEffect effect) return;
        var colorPicker = new Modals_ColorPicker();
        colorPicker.Owner = Application.Current.MainWindow;
        colorPicker.SelectedColor = effect.BackgroundColor;
        colorPicker.ShowDialog();
        if (colorPicker.DialogResult == true)
        {
            effect.BackgroundColor = colorPicker.SelectedColor;
        }
    }
}
