/*
 * Code-behind for the gear display effect editor. Its handlers pick the gear and background
 * colours of the GearDisplayEffect in DataContext through a modal picker. Picking a gear colour
 * also repaints the effect's per-key target colours, so non-black entries take the new colour
 * while black entries stay as they are. The control also exposes its own PropertyChanged event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RaceDirector.Views.LedEffects;

public partial class GearDisplayEffectView : UserControl, INotifyPropertyChanged
{
    public GearDisplayEffectView() => InitializeComponent();

    private void GearColorPicker_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GearDisplayEffect effect) return;

        var dialog = new Modals_ColorPicker
        {
            SelectedColor = effect.GearColor,
            Owner = Application.Current.MainWindow
        };

        // ShowDialog returns a nullable bool; any result but true, such as a cancel, ends the
        // handler with nothing changed.
        if (dialog.ShowDialog() != true) return;

        effect.GearColor = dialog.SelectedColor;

        // An entry is replaced when its R, G or B is above zero, or when it already equals the new
        // colour. An entry of 0,0,0 keeps its colour whatever its alpha, unless the new gear
        // colour equals it. KeyValuePair is immutable, so a new pair with the same key is stored
        // at index i.
        for (int i = 0; i < effect.TargetColours.Count; i++)
        {
            var kvp = effect.TargetColours[i];
            if (kvp.Value == effect.GearColor || kvp.Value.R > 0 || kvp.Value.G > 0 || kvp.Value.B > 0)
                effect.TargetColours[i] = new KeyValuePair<int, Color>(kvp.Key, effect.GearColor);
        }
    }

    private void BackgroundColorPicker_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GearDisplayEffect effect) return;

        var dialog = new Modals_ColorPicker
        {
            SelectedColor = effect.BackgroundColor,
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
            effect.BackgroundColor = dialog.SelectedColor;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged; when no argument is passed, the caller's member name fills
    /// propertyName.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
