/*
 * Shows a modal listing missing font names as bullet items, sized and placed over its owner window
 * once its native handle exists. It also offers a button that opens the Settings/Fonts folder
 * under the application's base directory in Explorer, and a mouse action that closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace RaceDirector.Views.popups;

public partial class Modals_MissingFonts : Window
{
    private string _device;

    public Modals_MissingFonts()
    {
        InitializeComponent();

        // Subscribe to SourceInitialized to set size before window is shown
        SourceInitialized += OnModalSourceInitialized;
    }

    private void OnModalSourceInitialized(object sender, EventArgs e)
    {
        if (Owner != null)
        {
            // The modal takes the owner's current size and position so it covers that window. This
            // only happens if Owner is set before the window is shown.
            Width = Owner.ActualWidth;
            Height = Owner.ActualHeight;
            Left = Owner.Left;
            Top = Owner.Top;
        }
    }

    public void openModal(List<string> fonts)
    {
        // Each name gets a "• " prefix. Calling this again replaces the whole list rather than
        // adding to it.
        var fontNames = fonts.Select(f => $"• {f}").ToList();
        fontList.ItemsSource = fontNames;
    }

    private void gotoFontDir(object sender, RoutedEventArgs e)
    {
        // Open Settings/Fonts folder of RaceDirector installation directory
        var fontsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Fonts");

        // If the folder does not exist, the click does nothing and no message is shown.
        if (Directory.Exists(fontsFolder))
        {
            var processInfo = new ProcessStartInfo
            {
                Arguments = fontsFolder,
                FileName = "explorer.exe"
            };
            Process.Start(processInfo);
        }
    }

    public async void closeModal(object sender, MouseEventArgs e)
    {
        this.Close();
    }
}
