/*
 * Lets the user edit the four colours of the LapTimerEffect held in DataContext through a modal
 * colour picker. Each click handler passes a getter and setter pair for one colour property to
 * PickColor. PickColor seeds the picker with the current colour and writes the chosen colour back
 * only when the dialog is confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.LedEffects
{
    public partial class LapTimerEffectView : UserControl
    {
        public LapTimerEffectView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The four handlers differ only in which colour property their lambdas read and write.
        /// </summary>
        private void TimerColorPicker_Click(object sender, MouseButtonEventArgs e) =>
            PickColor(effect => effect.TimerColor, (effect, colour) => effect.TimerColor = colour);
        private void FasterColorPicker_Click(object sender, MouseButtonEventArgs e) =>
            PickColor(effect => effect.FasterColor, (effect, colour) => effect.FasterColor = colour);
        private void SlowerColorPicker_Click(object sender, MouseButtonEventArgs e) =>
            PickColor(effect => effect.SlowerColor, (effect, colour) => effect.SlowerColor = colour);
        private void BackgroundColorPicker_Click(object sender, MouseButtonEventArgs e) =>
            PickColor(effect => effect.BackgroundColor, (effect, colour) => effect.BackgroundColor = colour);

        private void PickColor(
            System.Func<LapTimerEffect, System.Windows.Media.Color> get,
            System.Action<LapTimerEffect, System.Windows.Media.Color> set)
        {
            var lapTimerEffect = DataContext as LapTimerEffect;
            // Clicks do nothing while DataContext is null or not a LapTimerEffect.
            if (lapTimerEffect == null) return;

            var picker = new Modals_ColorPicker();
            picker.SelectedColor = get(lapTimerEffect);
            // Owning the dialog keeps it above the main window while it is open.
            picker.Owner = Application.Current.MainWindow;

            // ShowDialog returns bool?, so false and null both leave the colour unchanged.
            if (picker.ShowDialog() == true)
            {
                set(lapTimerEffect, picker.SelectedColor);
            }
        }
    }
}
