/*
 * Shows a modal that cuts one spritesheet image into separate icons and adds the chosen ones to a
 * buttonbox device's custom icon library. The image is decoded once into a frozen bitmap and a
 * BGRA byte buffer. Every analysis, preview rebuild and final crop reads from that same pixel
 * data. Toggles and the row/column boxes all call RedoPreview, which recomputes the cell list,
 * resets the skipped set and rebuilds the clickable tiles. Import crops the cells that are not
 * skipped from the rendered sheet, encodes them as PNG and passes them to the device. Show returns
 * once the dialog closes, reporting the first new key and the category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using Application = System.Windows.Application;
using Button = Wpf.Ui.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Modals = RaceDirector.Views.popups.Modals;
using TextBox = Wpf.Ui.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace RaceDirector.Views.Buttonbox;

/// <summary>
/// Chops a multi-icon spritesheet into individual buttonbox icons.
///
/// The cells are found either by following the artwork or from an even rows/columns grid. The preview
/// shows every cell as a tile; clicking a tile skips it or includes it again. The included cells are
/// handed to device.AddCustomIcons under the chosen category.
/// </summary>
internal static class ButtonboxIconSheetDialog
{
    /// <summary>
    /// Tile sizing divides these by the widest row and the row count, and the stage adds 12 to the
    /// height to make room for its 6-pixel padding on each side.
    /// </summary>
    private const double PreviewWidth = 700;
    private const double PreviewHeight = 380;

    /// <param name="chosenCategory">The category the user picked for the imported icons.</param>
    /// <returns>The key of the first imported icon, or null when the picker was cancelled or nothing imported</returns>
    public static string Show(AlnonorButtonbox device, string filePath, string defaultCategory, out string chosenCategory)
    {
        // Set before the early returns so a failed or skipped import still reports the normalized
        // default category.
        chosenCategory = ButtonboxIconLibrary.NormalizeCategory(defaultCategory);
        if (device == null || string.IsNullOrEmpty(filePath))
            return null;

        // Decoded once at full size - every preview rerun crops from this rather than redecoding.
        BitmapSource sheet;
        byte[] bgra;
        int stride;

        try
        {
            // OnLoad decodes the whole image when EndInit runs, so no file stream stays open, and
            // Freeze makes the bitmap immutable so all crops can share it.
            var source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(filePath);
            source.EndInit();
            source.Freeze();

            sheet = source;
            // The byte buffer and stride feed every grid, cell, background and darkness analysis
            // below, so the pixels are read out only once.
            bgra = ButtonboxIconSheet.ToBgra(sheet, out stride);
        }
        catch (Exception ex)
        {
            // Any decode failure ends the import before a dialog appears and returns null, as a
            // cancel does.
            Logging.Error($"Buttonbox: Error reading icon sheet '{filePath}': {ex.Message}");
            return null;
        }

        var dialog = new Modals
        {
            popupTitle =
            {
                Text = "Import icon sheet"
            },
            // Fixed rather than sizing from the content, so every related popup opens at its
            // established size.
            popupContainer =
            {
                Width = 800,
                Height = 720
            }
        };

        Style textStyle = Application.Current?.TryFindResource("FontStyleDark") as Style;
        var content = dialog.popupContent;

        string sheetName = Path.GetFileNameWithoutExtension(filePath);
        content.Children.Add(Label($"Sheet: {sheet.PixelWidth} × {sheet.PixelHeight} pixels"));

        // The detected counts fill the boxes and also serve as ParseCount's fallback whenever a
        // box holds text that isn't a number.
        var (detectedRows, detectedCols) = ButtonboxIconSheet.DetectGrid(bgra, sheet.PixelWidth, sheet.PixelHeight, stride);
        var rowsBox = new TextBox
        {
            Text = detectedRows.ToString(),
            Width = 55
        };
        var colsBox = new TextBox
        {
            Text = detectedCols.ToString(),
            Width = 55,
            Margin = new Thickness(14, 0, 0, 0)
        };

        var autoButton = ModalButtons.Secondary("Auto-detect");
        autoButton.Margin = new Thickness(12, 0, 0, 0);

        var autoCheck = Toggle("Find icons automatically", "Follows the artwork instead of an even grid, so rows may hold different numbers of icons");
        var trimCheck = Toggle("Trim empty edges", "Crop each icon to its artwork so it fills the button");
        var captionCheck = Toggle("Remove captions", "Drop a short text strip above or below a pictogram. Text drawn inside the artwork cannot be removed.");
        // Unlike the other options, this one starts unchecked and overrides Toggle's checked
        // default.
        captionCheck.IsChecked = false;

        var transparentCheck = Toggle("Transparent background", "Key the sheet's flat background colour out to alpha. Ignored when the sheet already has transparency.");
        var invertCheck = Toggle("Invert dark artwork to light", "Flip black and grey line art so it reads on the overlay's dark tiles. Saturated colours are left alone.");
        // The default follows an analysis of the sheet, so dark line art starts out inverted and
        // other artwork does not.
        invertCheck.IsChecked = ButtonboxIconSheet.ArtworkIsDark(bgra, sheet.PixelWidth, sheet.PixelHeight, stride);

        var categoryCombo = new ComboBox
        {
            Width = 150
        };

        foreach (string category in ButtonboxIconLibrary.Categories)
        {
            categoryCombo.Items.Add(ButtonboxIconLibrary.CategoryDisplayName(category));
        }
        // Preselect the default category
        categoryCombo.SelectedIndex = Array.IndexOf(ButtonboxIconLibrary.Categories,
            ButtonboxIconLibrary.NormalizeCategory(defaultCategory));

        var categoryRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var categoryLabel = Label("Add to category:");
        categoryLabel.VerticalAlignment = VerticalAlignment.Center;
        categoryLabel.Margin = new Thickness(0, 0, 8, 0);
        categoryRow.Children.Add(categoryLabel);
        categoryRow.Children.Add(categoryCombo);
        content.Children.Add(categoryRow);

        var toggles = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 8)
        };

        foreach (var toggle in new[]
                 {
                     autoCheck,
                     trimCheck,
                     transparentCheck,
                     captionCheck,
                     invertCheck
                 })
        {
            toggle.Margin = new Thickness(0, 0, 16, 4);
            toggles.Children.Add(toggle);
        }
        content.Children.Add(toggles);

        var gridRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        AddGridCount("Rows", rowsBox);
        AddGridCount("Columns", colsBox);
        gridRow.Children.Add(autoButton);
        content.Children.Add(gridRow);

        // Fixed-height preview so the controls below it stay put whatever the detected layout
        var stage = new Border
        {
            Background = (Brush)Application.Current.FindResource("ModalInsetBrush"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6),
            Height = PreviewHeight + 12
        };

        var previewRows = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        stage.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = previewRows
        };
        content.Children.Add(stage);

        var status = Label("");
        status.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(status);

        // Built once - the transparency toggle is cheap, and reslicing only needs the geometry.
        BitmapSource keyedSheet = ButtonboxIconSheet.KeyOutBackground(bgra, sheet.PixelWidth, sheet.PixelHeight, stride);
        transparentCheck.IsEnabled = keyedSheet != null;
        // Cache of the last rendered sheet and the two flags it was built with. RenderedSheet
        // reuses it until either flag changes.
        BitmapSource renderCache = null;
        bool cachedTransparent = false;
        bool cachedInvert = false;

        // Cells are kept row by row, flattened in reading order, so a cell's position here matches
        // the index of its preview tile and its import number.
        var cells = new List<ButtonboxIconSheet.SheetCell>();
        // Holds positions in cells, not cell objects. It is cleared whenever the cells are recut.
        var excluded = new HashSet<int>();
        var includedBorder = new SolidColorBrush(Color.FromRgb(68, 74, 80));

        includedBorder.Freeze();

        var excludedBorder = new SolidColorBrush(Color.FromRgb(192, 80, 72));
        excludedBorder.Freeze();

        // Handlers are attached only after every default state has been set, so the earlier
        // IsChecked assignments trigger no rebuild. The first preview comes from the explicit call
        // below.
        foreach (var toggle in new[]
                 {
                     autoCheck,
                     trimCheck,
                     transparentCheck,
                     captionCheck,
                     invertCheck
                 })
        {
            toggle.Checked += (_, _) => RedoPreview();
            toggle.Unchecked += (_, _) => RedoPreview();
        }
        rowsBox.TextChanged += (_, _) => RedoPreview();
        colsBox.TextChanged += (_, _) => RedoPreview();

        autoButton.Click += (_, _) =>
        {
            // Reruns the grid detection and puts its counts back in the boxes, discarding any
            // values the user typed.
            var (rows, cols) = ButtonboxIconSheet.DetectGrid(bgra, sheet.PixelWidth, sheet.PixelHeight, stride);
            rowsBox.Text = rows.ToString();
            colsBox.Text = cols.ToString();
            RedoPreview();
        };

        RedoPreview();

        // The modal's own button panel is done with - this dialog carries its own two
        dialog.button.Visibility = Visibility.Collapsed;

        // Both are captured by the Import handler and read after ShowDialog returns. After Cancel
        // they stay null and the normalized default.
        string firstKey = null;
        string target = ButtonboxIconLibrary.NormalizeCategory(defaultCategory);

        var cancelButton = ModalButtons.Secondary("Cancel", (_, _) => dialog.Close());

        var importButton = ModalButtons.Primary("Import", null);
        importButton.Click += (_, _) =>
        {
            // Crops come from the same rendered sheet as the preview, so imported icons carry the
            // transparency and inversion shown on screen.
            var rendered = RenderedSheet();
            var entries = new List<KeyValuePair<string, string>>();

            // Icons are named after the sheet and the 1-based cell index. Skipped cells leave gaps
            // in the numbering, e.g. skipping cell 2 gives "Sheet 1" and "Sheet 3".
            for (int i = 0; i < cells.Count; i++)
            {
                if (excluded.Contains(i))
                    continue;

                // Each cell is encoded on its own, so a failing crop is logged and left out while
                // the rest are still imported.
                try
                {
                    string png = ButtonboxIconSheet.EncodePng(ButtonboxIconSheet.CropCell(rendered, cells[i]), 128);
                    if (png != null)
                        entries.Add(new KeyValuePair<string, string>($"{sheetName} {i + 1}", png));
                }
                catch (Exception ex)
                {
                    Logging.Error($"Buttonbox: Error importing sheet cell {i + 1}: {ex.Message}");
                }
            }

            target = ButtonboxIconLibrary.Categories[Math.Max(0, categoryCombo.SelectedIndex)];

            // AddCustomIcons returns the keys it created. The first one becomes the result, and an
            // empty list leaves firstKey null.
            var imported = device.AddCustomIcons(entries, target);
            if (imported.Count > 0)
            {
                firstKey = imported[0];
                Logging.Info($"Buttonbox: imported {imported.Count} icons from sheet '{sheetName}'");
            }

            dialog.Close();
        };

        var buttonRow = ModalButtons.Row(cancelButton, importButton);

        // The button panel belongs to an existing grid - adding a second panel to it would bind both to
        // the same row and stack them. Any other host gets a row of its own.
        if (dialog.popupContainer.Child is Grid grid)
        {
            Grid.SetRow(buttonRow, 2);
            grid.Children.Add(buttonRow);
        }
        else
        {
            content.Children.Add(buttonRow);
        }

        // The owner centres the modal on the main window. Without an Application or main window,
        // the owner is null.
        dialog.Owner = Application.Current?.MainWindow;
        dialog.ShowDialog();

        chosenCategory = target;
        return firstKey;

        /// <summary>
        /// A text line in the app's dark text style, or plain white when that style isn't available.
        /// </summary>
        TextBlock Label(string text)
        {
            var block = new TextBlock
            {
                Text = text
            };

            // textStyle is looked up once in the outer method and shared by every label this
            // helper makes.
            if (textStyle != null)
                block.Style = textStyle;
            else
                block.Foreground = Brushes.White;

            return block;
        }

        /// <summary>A caption followed by its control, for the count boxes</summary>
        void AddGridCount(string caption, Control control)
        {
            var label = Label(caption);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 0, 6, 0);

            gridRow.Children.Add(label);
            gridRow.Children.Add(control);
        }

        /// <summary>The sheet after the current transparency/invert settings.</summary>
        BitmapSource RenderedSheet()
        {
            // The transparent flag counts as set only when a keyed sheet exists, so a disabled but
            // ticked box still renders the plain sheet.
            bool transparent = transparentCheck.IsChecked.GetValueOrDefault() && keyedSheet != null;
            bool invert = invertCheck.IsChecked.GetValueOrDefault();

            if (renderCache != null && cachedTransparent == transparent && cachedInvert == invert)
                return renderCache;

            // Inversion is applied on top of whichever base was chosen, giving four possible
            // renderings, of which only the latest is cached.
            BitmapSource result = transparent ? keyedSheet : sheet;
            if (invert)
                result = ButtonboxIconSheet.InvertNeutrals(result);

            renderCache = result;
            cachedTransparent = transparent;
            cachedInvert = invert;
            return renderCache;
        }

        void UpdateStatus()
        {
            // Excluded only holds positions inside cells, so this difference is never negative.
            int count = cells.Count - excluded.Count;
            status.Text = count == 0
                ? "No cells selected - click a cell to include it again."
                : $"Import {count} icon{(count == 1 ? "" : "s")}  ·  click a cell to skip it";
        }

        /// <summary>Recuts the cells from the current settings and rebuilds the preview tiles.</summary>
        void RedoPreview()
        {
            bool auto = autoCheck.IsChecked.GetValueOrDefault();
            bool trim = trimCheck.IsChecked.GetValueOrDefault();
            // The grid inputs matter only in even-grid mode, so they are disabled while automatic
            // detection is on.
            rowsBox.IsEnabled = colsBox.IsEnabled = autoButton.IsEnabled = !auto;
            bool captions = captionCheck.IsChecked.GetValueOrDefault();

            List<List<ButtonboxIconSheet.SheetCell>> sheetRows;
            if (auto)
            {
                sheetRows = ButtonboxIconSheet.DetectCells(bgra, sheet.PixelWidth, sheet.PixelHeight, stride, trim, captions);
            }
            else
            {
                // In grid mode Slice returns one flat list, which is split into rows of colCount.
                // With 3 rows, 4 columns and 10 cells, the rows hold 4, 4 and 2 cells.
                int rowCount = ParseCount(rowsBox.Text, detectedRows);
                int colCount = ParseCount(colsBox.Text, detectedCols);
                var sliced = ButtonboxIconSheet.Slice(bgra, sheet.PixelWidth, sheet.PixelHeight, stride, rowCount, colCount, trim, captions);

                sheetRows = new List<List<ButtonboxIconSheet.SheetCell>>();
                for (int r = 0; r < rowCount; r++)
                    sheetRows.Add(sliced.GetRange(r * colCount, Math.Min(colCount, Math.Max(0, sliced.Count - r * colCount))));
            }

            // Recutting clears every manual skip, because positions from the old cut would point
            // at different cells.
            cells.Clear();
            excluded.Clear();
            foreach (var sheetRow in sheetRows)
            {
                foreach (var sheetCell in sheetRow)
                {
                    // Empty cells start out skipped
                    if (sheetCell.IsEmpty)
                        excluded.Add(cells.Count);
                    cells.Add(sheetCell);
                }
            }

            // Both counts start at 1 so an empty result never divides by zero.
            int widest = 1;
            int tallest = Math.Max(1, sheetRows.Count);
            foreach (var sheetRow in sheetRows)
                widest = Math.Max(widest, sheetRow.Count);

            // The tile fits both the widest row and the row count, capped at 72 and floored at 12.
            // With 10 columns and 4 rows, min(70, 95) - 2 = 68. With 5 columns and 2 rows, 138 is
            // capped to 72.
            double tileSize = Math.Min(Math.Min(PreviewWidth / widest, PreviewHeight / tallest) - 2, 72);
            tileSize = Math.Max(12, tileSize);

            previewRows.Children.Clear();
            // Counted in the same row-major order as cells, so each tile's index is the cell's
            // position in cells and in excluded.
            int cellIndex = 0;
            foreach (var sheetRow in sheetRows)
            {
                var rowPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                foreach (var sheetCell in sheetRow)
                    rowPanel.Children.Add(CellTile(cellIndex++, sheetCell, tileSize));
                previewRows.Children.Add(rowPanel);
            }

            UpdateStatus();
        }

        /// <summary>A preview tile for one cell; clicking it skips the cell or includes it again.</summary>
        Border CellTile(int index, ButtonboxIconSheet.SheetCell cell, double tile)
        {
            // Border colour and opacity show the skipped state, dimmed to 0.25 when skipped. The
            // click handler below updates both again after each toggle.
            var border = new Border
            {
                Width = tile,
                Height = tile,
                Margin = new Thickness(1),
                BorderThickness = new Thickness(1),
                BorderBrush = excluded.Contains(index) ? excludedBorder : includedBorder,
                Background = (Brush)Application.Current.FindResource("ModalInsetBrush"),
                Opacity = excluded.Contains(index) ? 0.25 : 1,
                Cursor = Cursors.Hand,
                ToolTip = cell.IsEmpty ? "Empty cell" : $"Cell {index + 1}  ({cell.Width} × {cell.Height})"
            };

            if (!cell.IsEmpty)
            {
                try
                {
                    border.Child = new Image
                    {
                        Source = ButtonboxIconSheet.CropCell(RenderedSheet(), cell),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(2)
                    };
                }
                catch
                {
                    // A cell that can't be cropped is shown as an empty tile
                }
            }

            border.MouseLeftButtonDown += (_, _) =>
            {
                // Remove returns false when the index wasn't skipped, in which case it is added,
                // so each click flips the state.
                if (!excluded.Remove(index))
                    excluded.Add(index);

                border.BorderBrush = excluded.Contains(index) ? excludedBorder : includedBorder;
                border.Opacity = excluded.Contains(index) ? 0.25 : 1;
                UpdateStatus();
            };

            return border;
        }
    }

    /// <summary>
    /// Clamps parsed counts to 1-32, e.g. "40" gives 32, "0" or "-3" give 1, and empty or
    /// non-numeric text gives the fallback.
    /// </summary>
    private static int ParseCount(string text, int fallback)
    {
        if (!int.TryParse(text, out int value))
            return fallback;

        return Math.Max(1, Math.Min(32, value));
    }

    /// <summary>One of the options, checked by default.</summary>
    internal static CheckBox Toggle(string caption, string tip) => new()
    {
        Content = caption,
        IsChecked = true,
        Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = tip
    };
}
