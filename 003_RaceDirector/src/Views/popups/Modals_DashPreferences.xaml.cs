/*
 * Edits dash preferences as a modal covering the main window. The constructor fills the inputs
 * from SettingsManager.ActiveSettings. The text boxes filter typed characters. Saving writes the
 * values back and persists them only when every field parses.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Classes;
using System.Text.RegularExpressions;

namespace RaceDirector.Views.popups
{
    public partial class Modals_DashPreferences : Window
    {
        public Modals_DashPreferences()
        {
            
            InitializeComponent();

            lowFuelAmount.Text = SettingsManager.ActiveSettings.DashSettings.lowFuelAmount.ToString();
            avgFuelAmount.Text = SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount.ToString();
            // Index 1 of the units selector stands for metric and index 0 for the other setting;
            // SavePreferences uses the same mapping.
            units.SelectedIndex = SettingsManager.ActiveSettings.DashSettings.metric ? 1 : 0;
            FuelAmountTarget.Text = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget.ToString();
            specialScreenDuration.Text = SettingsManager.ActiveSettings.specialScreenTimerDuration.ToString();
            SourceInitialized += OnModalSourceInitialized;
        }

        /// <summary>
        /// Covers the owner once at startup; later owner moves or resizes are not followed.
        /// </summary>
        private void OnModalSourceInitialized(object sender, EventArgs e)
        {
            if (Owner != null)
            {
                Width = Owner.ActualWidth;
                Height = Owner.ActualHeight;
                Left = Owner.Left;
                Top = Owner.Top;
            }
        }

        public void OpenModal()
        {
            // Owner must be set before ShowDialog so that OnModalSourceInitialized can copy the
            // main window's bounds.
            Owner = App.Current.MainWindow;
            modalDashPreferences.ShowDialog();
        }

        #region event_handlers

        void CloseModal(object sender, System.Windows.Input.MouseEventArgs e)
        {
            modalDashPreferences.Close();
        }

        private void FuelTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

            // The pattern is tested against each text input, not the whole box. A chunk with any
            // non-digit is rejected; pasted text does not pass through this handler.
            string pattern = @"^[0-9]*$";

            Regex regex = new Regex(pattern);

            
            if (!regex.IsMatch(e.Text))
            {
                e.Handled = true;
            }

        }

        private void FuelTargetTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

            // Allows digits plus '.' and ','. A comma is turned into a decimal point on save, so
            // "2,5" is stored as 2.5.
            string pattern = @"^[0-9.,]*$";

            Regex regex = new Regex(pattern);

            
            if (!regex.IsMatch(e.Text))
            {
                e.Handled = true;
            }

        }

        private void SavePreferences(object sender, RoutedEventArgs e)
        {
            // If any field fails to parse, the method returns without saving or closing. For
            // example, "1,234.5" becomes "1.234.5" after the comma replacement and fails, so
            // nothing is written. The integer fields are parsed with the current culture, while
            // the fuel target uses the invariant culture.
            if (!int.TryParse(lowFuelAmount.Text, out int lowFuel)
                || !int.TryParse(avgFuelAmount.Text, out int avgFuel)
                || !double.TryParse(FuelAmountTarget.Text.Replace(",", "."), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double fuelTarget)
                || !int.TryParse(specialScreenDuration.Text, out int screenDuration))
            {
                return;
            }
            SettingsManager.ActiveSettings.DashSettings.lowFuelAmount = lowFuel;
            SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount = avgFuel;
            SettingsManager.ActiveSettings.DashSettings.fuelLapTarget = fuelTarget;
            SettingsManager.ActiveSettings.DashSettings.metric = units.SelectedIndex == 0 ? false : true;
            SettingsManager.ActiveSettings.specialScreenTimerDuration = screenDuration;
            // The settings object is changed in memory first; this call then persists it.
            SettingsManager.Save();

            modalDashPreferences.Close();
        }
        #endregion
    }
}
