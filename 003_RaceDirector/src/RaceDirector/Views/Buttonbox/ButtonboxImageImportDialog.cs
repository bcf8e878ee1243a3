/*
 * Builds and runs a modal dialog that turns picked image files into custom button-box icons. Show
 * sorts the files and probes the first one to decide whether the invert option starts ticked. It
 * then lays out a category combo, two option checkboxes and a preview well, and blocks on
 * ShowDialog. Both the preview (Refresh) and the Import handler pass every file through Process,
 * so the tiles go through the same keying and inversion calls as the PNGs that get encoded. The
 * Import handler writes into the captured locals target and imported, and Show hands these back
 * after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
namespace RaceDirector.Views.Buttonbox;

/// <summary>
/// Asks how some picked image files should be imported as button-box icons: whether to key out the
/// background, whether to invert dark artwork for the overlay's dark tiles, which of the device's
/// categories to put them in, and a preview of how that comes out. Returns an empty list when the user
/// backs out; the imported icons are already added to the device.
/// </summary>
internal static class ButtonboxImageImportDialog {
    /// <summary>
    /// Only the first 18 sorted files get preview tiles; Import still processes every file.
    /// </summary>
    private const int PreviewCount = 18;
    /// <summary>
    /// Width and height of each preview tile in WPF device-independent units.
    /// </summary>
    private const double PreviewTile = 80;

    /// <param name="device">The buttonbox to import into.</param>
    /// <param name="paths">The picked image files.</param>
    /// <param name="defaultCategory">The category the combo box starts on — the one in view.</param>
    /// <param name="chosenCategory">The category the icons were imported into.</param>
    public static IReadOnlyList<string> Show(AlnonorButtonbox device, IList<string> paths,
        string defaultCategory, out string chosenCategory) {
        // Normalized before the early return so the out parameter is set on every path, including
        // when no dialog is shown.
        string target = ButtonboxIconLibrary.NormalizeCategory(defaultCategory);
        // With a null device, null paths or no files, nothing is shown and an empty list comes
        // back.
        if (device == null || paths == null || paths.Count == 0) {
            chosenCategory = target;
            return new List<string>();
        }

        // Sort, so the order imported into the icons matches the order in the dialog.
        List<string> files = paths.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

        Modals dialog = new Modals();
        dialog.popupTitle.Text = files.Count == 1 ? "Import image" : "Import " + files.Count + " images";
        dialog.popupContainer.Width = 780;
        dialog.popupContainer.Height = 640;
        // Null when there is no running application or the resource key is absent; the local Label
        // function then falls back to plain white text.
        Style textStyle = Application.Current?.TryFindResource("FontStyleDark") as Style;

        StackPanel content = dialog.popupContent;

        // White on black drawn as lines and dots is unreadable on the overlay's dark tiles.
        bool darkArtwork = false;
        // Only the first file is probed; if reading it throws, the error is logged, the invert box
        // starts unticked and the dialog still opens.
        try {
            BitmapImage probe = Load(files[0]);
            byte[] bgra = ButtonboxIconSheet.ToBgra(probe, out int probeStride);
            darkArtwork = ButtonboxIconSheet.ArtworkIsDark(bgra, probe.PixelWidth, probe.PixelHeight, probeStride);
        } catch (Exception ex) {
            Logging.Error("Buttonbox: Error probing '" + files[0] + "': " + ex.Message);
        }

        CheckBox transparentCheck = Option("Transparent background",
            "Key a flat background colour out to alpha. Ignored when the image already has transparency.", true);
        CheckBox invertCheck = Option("Invert dark artwork to light",
            "Flip black and grey line art so it reads on the overlay's dark tiles. Saturated colours are left alone.", darkArtwork);

        ComboBox categoryCombo = new ComboBox { Width = 150, Margin = new Thickness(0, 0, 0, 10) };
        foreach (string category in ButtonboxIconLibrary.Categories)
            categoryCombo.Items.Add(ButtonboxIconLibrary.CategoryDisplayName(category));
        // If the normalized default is not among Categories, IndexOf gives -1 and nothing is
        // selected; Import then falls back to index 0 through Math.Max.
        categoryCombo.SelectedIndex = Array.IndexOf(ButtonboxIconLibrary.Categories, ButtonboxIconLibrary.NormalizeCategory(defaultCategory));

        StackPanel targetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        TextBlock targetLabel = Label("Add to category:");
        targetLabel.VerticalAlignment = VerticalAlignment.Center;
        targetLabel.Margin = new Thickness(0, 0, 8, 10);
        targetRow.Children.Add(targetLabel);
        targetRow.Children.Add(categoryCombo);
        content.Children.Add(targetRow);

        WrapPanel optionsRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        optionsRow.Children.Add(transparentCheck);
        optionsRow.Children.Add(invertCheck);
        content.Children.Add(optionsRow);

        // FindResource throws when the key is missing, unlike the TryFindResource lookup used for
        // the text style.
        Border previewWell = new Border {
            Background = (Brush)Application.Current.FindResource("ModalInsetBrush"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Height = 340
        };
        WrapPanel previewPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // Horizontal scrolling is disabled so the WrapPanel is held to the well's width and wraps
        // tiles into rows; rows past the 340-unit height scroll vertically.
        previewWell.Child = new ScrollViewer {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = previewPanel
        };
        content.Children.Add(previewWell);

        TextBlock status = Label("");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(status);

        // Any change of either option redraws the preview.
        transparentCheck.Checked += delegate { Refresh(files, transparentCheck, invertCheck, previewPanel, status); };
        transparentCheck.Unchecked += delegate { Refresh(files, transparentCheck, invertCheck, previewPanel, status); };
        invertCheck.Checked += delegate { Refresh(files, transparentCheck, invertCheck, previewPanel, status); };
        invertCheck.Unchecked += delegate { Refresh(files, transparentCheck, invertCheck, previewPanel, status); };

        // Draws the first preview before the dialog is shown, using the initial tick states.
        Refresh(files, transparentCheck, invertCheck, previewPanel, status);

        // The built-in button is hidden because the Cancel/Import row below replaces it.
        dialog.button.Visibility = Visibility.Collapsed;

        List<string> imported = new List<string>();
        // Cancel leaves imported empty and target at the normalized default, and that is what Show
        // returns.
        Button cancel = ModalButtons.Secondary("Cancel", delegate { dialog.Close(); });
        Button import = ModalButtons.Primary("Import", delegate {
            bool transparent = transparentCheck.IsChecked == true;
            bool invert = invertCheck.IsChecked == true;
            List<KeyValuePair<string, string>> icons = new List<KeyValuePair<string, string>>();
            // The finally block resets the cursor even if loading or encoding throws partway
            // through the loop.
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                foreach (string path in files) {
                    // Files whose encoding comes back null are dropped; each kept icon is keyed by
                    // its file name without extension, in sorted order.
                    string png = ButtonboxIconSheet.EncodePng(
                        Process(path, transparent, invert), 128);
                    if (png != null) icons.Add(new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(path), png));
                }
            } finally {
                Mouse.OverrideCursor = null;
            }

            // Remembered for the caller.
            target = ButtonboxIconLibrary.Categories[Math.Max(0, categoryCombo.SelectedIndex)];
            // Whatever AddCustomIcons returns becomes the result of Show, and the page config is
            // written to file only when that holds at least one entry.
            imported.AddRange(device.AddCustomIcons(icons, target));
            if (imported.Count > 0) {
                device.SavePageConfigToFile();
                Logging.Info("Buttonbox: imported " + imported.Count + " custom icons from " + files.Count + " files");
            }

            dialog.Close();
        });

        // Cancel on the left, the action on the right.
        StackPanel buttons = ModalButtons.Row(cancel, import);
        // When the popup container's child is a Grid, the button row goes into its row 2;
        // otherwise it is appended under the content.
        if (dialog.popupContainer.Child is Grid grid) {
            Grid.SetRow(buttons, 2);
            grid.Children.Add(buttons);
        } else {
            content.Children.Add(buttons);
        }

        // Owner may be null without an application; ShowDialog blocks until either button or the
        // window frame closes the dialog.
        dialog.Owner = Application.Current?.MainWindow;
        dialog.ShowDialog();

        chosenCategory = target;
        return imported;

        // Local function capturing textStyle, so every label shares one look.
        TextBlock Label(string text) => textStyle != null ? new TextBlock { Text = text, Style = textStyle } : new TextBlock { Text = text, Foreground = Brushes.White };
    }

    /// <summary>
    /// OnLoad caching reads the whole file during EndInit, so the file is not kept open. Freeze
    /// makes the bitmap immutable. A relative path makes the Uri constructor throw, and callers
    /// catch that.
    /// </summary>
    private static BitmapImage Load(string path) {
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>The image with the checked treatments applied — the same path the encoded PNG takes.</summary>
    private static BitmapSource Process(string path, bool transparent, bool invert) {
        try {
            BitmapSource image = Load(path);

            // If KeyOutBackground returns null, the loaded image is kept unchanged.
            if (transparent) {
                byte[] bgra = ButtonboxIconSheet.ToBgra(image, out int stride);
                BitmapSource keyed = ButtonboxIconSheet.KeyOutBackground(bgra, image.PixelWidth, image.PixelHeight, stride);
                if (keyed != null) image = keyed;
            }

            // Inversion runs after keying, so it works on the keyed result when there is one.
            if (invert) image = ButtonboxIconSheet.InvertNeutrals(image);
            return image;
        } catch (Exception ex) {
            Logging.Error("Buttonbox: Error reading icon image '" + path + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The caption is always white and ignores the dark font style used for labels.
    /// </summary>
    private static CheckBox Option(string caption, string tip, bool ticked) {
        return new CheckBox {
            Content = caption,
            IsChecked = ticked,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 4),
            ToolTip = tip
        };
    }

    /// <summary>
    /// Rebuilds every tile from scratch on each call; nothing is cached between option changes.
    /// </summary>
    private static void Refresh(IList<string> files, ToggleButton transparentCheck, ToggleButton invertCheck,
        WrapPanel previewPanel, TextBlock status) {
        bool transparent = transparentCheck.IsChecked == true;
        bool invert = invertCheck.IsChecked == true;

        previewPanel.Children.Clear();
        int failed = 0;
        Mouse.OverrideCursor = Cursors.Wait;
        try {
            foreach (string path in files.Take(PreviewCount)) {
                BitmapSource image = Process(path, transparent, invert);
                if (image == null) {
                    failed++;
                    continue;
                }

                previewPanel.Children.Add(new Border {
                    Width = PreviewTile, Height = PreviewTile,
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(4),
                    // The overlay draws on this surface tone, not the page's.
                    Background = (Brush)Application.Current.FindResource("ModalInsetBrush"),
                    Child = new Image {
                        Source = image, Stretch = Stretch.Uniform,
                        Margin = new Thickness(4)
                    }
                });
            }
        } finally {
            Mouse.OverrideCursor = null;
        }

        // shown counts files attempted, not tiles drawn. For example, with 25 files shown is 18
        // and the text reads "Showing the first 18 of 25 images…"; with 10 files shown is 10 and
        // the short message is used.
        int shown = Math.Min(PreviewCount, files.Count);
        status.Text = files.Count > shown
            ? "Showing the first " + shown + " of " + files.Count + " images, on the overlay's tile colour."
            : "Shown on the overlay's tile colour.";
        // Failures among the previewed files are reported separately, because shown still includes
        // them.
        if (failed > 0) status.Text += "  " + failed + " could not be read.";
    }
}
