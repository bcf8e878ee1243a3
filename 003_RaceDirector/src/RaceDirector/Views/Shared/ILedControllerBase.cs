using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.Shared
{
    /// <summary>
    /// The profile actions of an LED page (BaseLedControl), called by the profile bars.
    /// </summary>
    public interface ILedControllerBase
    {
        void NewProfile(object sender, RoutedEventArgs e);
        void DeleteProfile(object sender, RoutedEventArgs e);
        void SaveProfileAs(object sender, RoutedEventArgs e);
        void ExportProfile(object sender, RoutedEventArgs e);
        void ImportProfile(object sender, RoutedEventArgs e);
        void TestLeds(object sender, MouseButtonEventArgs e);
        void LedProfileSelectionChanged(object sender, SelectionChangedEventArgs e);
    }
}
