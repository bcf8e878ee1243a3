/*
 * Shows a modal editor for one button's label and icon, with the icon library split into category
 * pages listed in a combo box. Show builds the whole modal out of local functions that share one
 * set of selected icon keys, the list of tiles on the current page and a range anchor. Each click,
 * import, move, delete or category change updates that selection, then redraws the tiles and the
 * status line. The smaller modals below, for naming, picking a category and confirming, each block
 * until they close and hand their result back to Show. Save writes the label and the single
 * selected icon through the device, then saves its page config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.Buttonbox;

/// <summary>
/// Editor for one Alnonor button: its label and its icon, picked from a
/// library split into category pages.
///
/// <para>Imports land in the custom icon set:
/// <list type="bullet">
/// <item><term>upload</term><description>pick individual images, as
/// many as the file dialog returns; <c>Ctrl+A</c> in the folder selects
/// all of them</description></item>
/// <item><term>sheet</term><description>cut a grid of icons (a stock icon
/// pack, a sprite sheet) into separate icons</description></item>
/// </list></para>
///
/// <para>Categories are the pages shown above the grid. Uploaded icons can
/// be moved between them or deleted; built-in icons cannot.</para>
/// </summary>
internal static class ButtonboxIconEditor
{
    /// <summary>
    /// Each pair of entries is a description and its patterns, separated by a bar; the second pair
    /// lets the dialog show any file.
    /// </summary>
    private const string ImageFilter =
        "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*";

    /// <summary>
    /// ImportKnownImages refuses a whole batch above this size rather than importing part of it:
    /// picking 501 files shows an error and adds nothing.
    /// </summary>
    private const int MaxBatchIcons = 500;
    /// <summary>
    /// Side length of each square tile; the icon element inside is created at 60, which leaves room
    /// for the border.
    /// </summary>
    private const double IconTile = 68;

    /// <summary>
    /// The last category page browsed; the modal opens there when the
    /// button has no known icon. Static for the session.
    /// </summary>
    private static int _lastCategoryIndex;

    /// <summary>
    /// Opens the editor modal for one button: enter the label, pick an
    /// icon. Save stores both through the device and writes its config.
    /// </summary>
    public static void Show(AlnonorButtonbox device, int pageIdx, int buttonIndex,
        Action onSaved = null)
    {
        // Out-of-range indices return before any modal opens, so the label and icon lookups below
        // only ever see pages 0-7 and buttons 0-24.
        if (device == null || pageIdx < 0 || pageIdx >= 8
            || buttonIndex < 0 || buttonIndex >= 25) return;

        var editor = new Modals();
        editor.popupTitle.Text = $"Button {buttonIndex + 1}, Page {pageIdx + 1}";
        editor.popupContainer.Width = 780;
        editor.popupContainer.Height = 760;

        // Null when there is no application or no such resource; DarkText then falls back to a
        // plain white foreground.
        Style textStyle = Application.Current?.TryFindResource("FontStyleDark") as Style;

        TextBlock DarkText(string text)
        {
            var block = new TextBlock { Text = text };
            if (textStyle != null) block.Style = textStyle;
            else block.Foreground = Brushes.White;
            return block;
        }

        var content = editor.popupContent;

        content.Children.Add(DarkText("Label shown in the overlay (max 8 characters recommended):"));
        var labelBox = new Wpf.Ui.Controls.TextBox
        {
            Text = device.UserButtonLabels[pageIdx][buttonIndex] ?? "",
            PlaceholderText = "e.g. PIT LIM",
            MinWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 10)
        };
        content.Children.Add(labelBox);

        // Category picker; the categories persist through the category store.
        var categoryCombo = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        var addCategoryButton = ModalButtons.Secondary("Add category...");
        addCategoryButton.Margin = new Thickness(12, 0, 0, 0);
        addCategoryButton.ToolTip = "Create a new category page";
        var removeCategoryButton = ModalButtons.Secondary("Remove category...");
        removeCategoryButton.Margin = new Thickness(8, 0, 0, 0);
        removeCategoryButton.ToolTip = "Remove the category shown above; it has to be empty first";
        var categoryRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 8) };
        var categoryLabel = DarkText("Category:");
        categoryLabel.VerticalAlignment = VerticalAlignment.Center;
        categoryLabel.Margin = new Thickness(0, 0, 8, 0);
        categoryRow.Children.Add(categoryLabel);
        categoryRow.Children.Add(categoryCombo);
        categoryRow.Children.Add(addCategoryButton);
        categoryRow.Children.Add(removeCategoryButton);
        content.Children.Add(categoryRow);

        var iconPanel = new WrapPanel();
        content.Children.Add(new ScrollViewer { Height = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = iconPanel });

        // Selected icon keys; several with shift- or ctrl-click.
        var selection = new HashSet<string>();
        // Tiles of the visible page, in panel order; a tile's position here is the index that
        // shift-click ranges use. An anchor of -1 means no range start yet, so a shift-click is
        // handled as a ctrl-click or a plain click.
        var tiles = new List<KeyValuePair<string, Border>>();
        int anchor = -1;
        // The icon already on the button starts out selected, so saving without touching the grid
        // keeps it.
        string assignedIcon = device.UserButtonIcons[pageIdx][buttonIndex];
        if (assignedIcon != null) selection.Add(assignedIcon);

        var normalBorderBrush = new SolidColorBrush(Color.FromRgb(68, 74, 80));
        // Frozen so that one brush can be shared by every tile.
        normalBorderBrush.Freeze();

        // These are assigned further down, but the local functions capture them now;
        // UpdateSelectionUi checks each one for null so it can run before they exist.
        Button deleteButton = null;
        Button moveButton = null;
        TextBlock status = null;
        // True only while the status line holds a selection note, so returning to one icon hides
        // that note but leaves import or move messages from ShowStatus visible.
        bool showingSelectionHint = false;

        int CustomSelectionCount() => CustomSelectionKeys().Count;

        // Selected keys minus the built-ins; move and delete only ever act on this list.
        List<string> CustomSelectionKeys() => selection
            .Where(k => !ButtonboxIconLibrary.IsBuiltIn(k))
            .ToList();

        // Recomputes button states and the note from the selection. Example: three selected, two
        // of them uploaded, enables Move and Delete, disables Save and shows "3 selected, 2 of
        // them uploaded".
        void UpdateSelectionUi()
        {
            // Only uploaded icons can be moved or deleted.
            int custom = CustomSelectionCount();
            if (deleteButton != null) deleteButton.IsEnabled = custom > 0;
            if (moveButton != null) moveButton.IsEnabled = custom > 0;
            // Assignment only makes sense for a single pick; with several
            // selected there is no single icon to put on the button.
            editor.button.IsEnabled = selection.Count <= 1;

            if (status == null) return;
            if (selection.Count > 0 && custom == 0)
            {
                // Built-ins can be put on a button but not managed.
                status.Text = selection.Count == 1
                    ? "Built-in icon. It can be put on a button, but not moved or deleted."
                    : $"{selection.Count} built-in icons. They cannot be moved or deleted.";
                status.Foreground = Brushes.Khaki;
                status.Visibility = Visibility.Visible;
                showingSelectionHint = true;
            }
            else if (selection.Count > 1)
            {
                status.Text = custom == selection.Count
                    ? $"{selection.Count} icons selected. Move or delete them, "
                      + "or click a single icon to put it on this button."
                    : $"{selection.Count} selected, {custom} of them uploaded. "
                      + "Move and delete apply to those only.";
                status.Foreground = Brushes.Khaki;
                status.Visibility = Visibility.Visible;
                showingSelectionHint = true;
            }
            else if (showingSelectionHint)
            {
                // Back to a single icon: drop the note so it does not
                // linger as a stale instruction.
                status.Visibility = Visibility.Collapsed;
                showingSelectionHint = false;
            }
        }

        // Restyles every tile from the selection set: selected tiles get a 2-pixel blue border,
        // the rest the shared grey one.
        void RefreshHighlight()
        {
            foreach (var tile in tiles)
            {
                bool selected = selection.Contains(tile.Key);
                tile.Value.BorderBrush = selected ? Brushes.DeepSkyBlue : normalBorderBrush;
                tile.Value.BorderThickness = new Thickness(selected ? 2 : 1);
            }
        }

        // Rebuilds the grid for one category and resets the tiles and the anchor, because the old
        // indices belonged to another page. The selection itself is kept, so keys on other pages
        // stay selected and still count towards the totals.
        void PopulateIconPanel(string category)
        {
            iconPanel.Children.Clear();
            tiles.Clear();
            anchor = -1;

            var defs = ButtonboxIconLibrary.ForCategory(category).ToList();
            // An empty category shows a note instead of tiles, and still updates the buttons for
            // whatever is selected elsewhere.
            if (defs.Count == 0)
            {
                var empty = DarkText("No icons in this category yet - upload some below.");
                empty.Margin = new Thickness(3, 8, 0, 0);
                empty.Opacity = 0.7;
                iconPanel.Children.Add(empty);
                UpdateSelectionUi();
                return;
            }

            foreach (var def in defs)
            {
                // Captured per tile so the click handler knows its own position for ranges.
                int index = tiles.Count;
                var border = new Border
                {
                    Width = IconTile,
                    Height = IconTile,
                    Margin = new Thickness(4),
                    CornerRadius = new CornerRadius(5),
                    Background = (Brush)Application.Current.FindResource("ModalInsetBrush"),
                    BorderBrush = normalBorderBrush,
                    BorderThickness = new Thickness(1),
                    Child = ButtonboxIconLibrary.CreateElement(def.Key, 60),
                    Cursor = Cursors.Hand,
                    Tag = def.Key,
                    ToolTip = "Shift-click for a range, ctrl-click to add"
                };

                // Shift-click selects from the anchor to this tile and leaves the anchor where it
                // is. Ctrl-click toggles this tile and plain click selects only this tile; both
                // move the anchor here. Example: anchor 2, shift-click tile 5 selects tiles 2, 3,
                // 4 and 5.
                border.MouseLeftButtonDown += (_, args) =>
                {
                    string key = (string)border.Tag;
                    bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                    bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

                    if (shift && anchor >= 0)
                    {
                        // A range is built from the selection rather than
                        // clearing it, so ctrl-shift-click extends too.
                        if (!ctrl) selection.Clear();
                        int from = Math.Min(anchor, index), to = Math.Max(anchor, index);
                        for (int i = from; i <= to; i++) selection.Add(tiles[i].Key);
                    }
                    else if (ctrl)
                    {
                        // Remove returns false when the key was not selected, so the same call
                        // both deselects and, through the Add, selects.
                        if (!selection.Remove(key)) selection.Add(key);
                        anchor = index;
                    }
                    else
                    {
                        selection.Clear();
                        selection.Add(key);
                        anchor = index;
                    }

                    RefreshHighlight();
                    UpdateSelectionUi();
                };

                tiles.Add(new KeyValuePair<string, Border>(def.Key, border));
                iconPanel.Children.Add(border);
            }

            RefreshHighlight();
            UpdateSelectionUi();
        }

        // Items.Clear leaves the index at -1; it is clamped to 0 and remembered for the session,
        // and the length check avoids indexing past the current category list.
        categoryCombo.SelectionChanged += (_, _) =>
        {
            _lastCategoryIndex = Math.Max(0, categoryCombo.SelectedIndex);
            var categories = ButtonboxIconLibrary.Categories;
            if (_lastCategoryIndex < categories.Length)
                PopulateIconPanel(categories[_lastCategoryIndex]);
        };

        string CurrentCategory()
        {
            var categories = ButtonboxIconLibrary.Categories;
            // Clamps -1 (no selection) to the first category and any stale index to the last one.
            int idx = Math.Max(0, Math.Min(categories.Length - 1, categoryCombo.SelectedIndex));
            return categories[idx];
        }

        // Rebuild the combo from the persisted list and show the given
        // category.
        void RebuildCategoryCombo(string select)
        {
            var names = ButtonboxIconLibrary.Categories;
            categoryCombo.Items.Clear();
            foreach (string name in names)
                categoryCombo.Items.Add(ButtonboxIconLibrary.CategoryDisplayName(name));
            // A category that is not found (IndexOf returns -1) falls back to the first page.
            int idx = Math.Max(0, Array.IndexOf(names, ButtonboxIconLibrary.NormalizeCategory(select)));
            // Equal SelectedIndex (e.g. removing a category, where the
            // selection stays on the now-adjacent one) does not fire
            // SelectionChanged, so the tiles must be repopulated here.
            if (categoryCombo.SelectedIndex == idx) PopulateIconPanel(names[idx]);
            else categoryCombo.SelectedIndex = idx;
        }

        // Put the panel on this category with only its icon selected.
        void FocusIcon(string key, string category)
        {
            // The selection is replaced before repopulating so the new tiles are highlighted
            // correctly; a null key leaves nothing selected.
            selection.Clear();
            if (key != null) selection.Add(key);
            var names = ButtonboxIconLibrary.Categories;
            int idx = Math.Max(0, Array.IndexOf(names, ButtonboxIconLibrary.NormalizeCategory(category)));
            if (categoryCombo.SelectedIndex == idx) PopulateIconPanel(names[idx]);
            else categoryCombo.SelectedIndex = idx;
        }

        // Sets the selection flag to false first, so a later return to one selected icon does not
        // hide this message.
        void ShowStatus(string message, bool isError)
        {
            showingSelectionHint = false;
            status.Text = message;
            status.Foreground = (Brush)Application.Current.FindResource(
                isError ? "ModalErrorTextBrush" : "ModalSecondaryTextBrush");
            status.Visibility = Visibility.Visible;
        }

        // Sends the picked paths to the import dialog, which returns the new keys and the category
        // it filed them under. Example: 10 paths and 8 keys back shows "Added 8, skipped 2
        // unreadable files." as an error, then opens that category with the first new icon
        // selected.
        void ImportKnownImages(IList<string> paths)
        {
            if (paths == null || paths.Count == 0) return;
            if (paths.Count > MaxBatchIcons)
            {
                ShowStatus($"That is {paths.Count} images; at most "
                    + $"{MaxBatchIcons} can be imported at once.", isError: true);
                return;
            }

            IReadOnlyList<string> keys = ButtonboxImageImportDialog.Show(device, paths,
                CurrentCategory(), out string category);
            // An empty result is treated as cancelled, so no status is shown and the view does not
            // move.
            if (keys.Count == 0) return; // cancelled

            int skipped = paths.Count - keys.Count;
            ShowStatus(
                skipped == 0
                    ? $"Added {keys.Count} icon{(keys.Count == 1 ? "" : "s")}."
                    : $"Added {keys.Count}, skipped {skipped} unreadable file{(skipped == 1 ? "" : "s")}.",
                isError: skipped > 0);
            FocusIcon(keys[0], category);
        }

        var uploadButton = ModalButtons.Secondary("Upload images...");
        uploadButton.Margin = new Thickness(8, 0, 0, 0);
        uploadButton.ToolTip = "Pick one or more images; Ctrl+A selects everything in the folder";
        uploadButton.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select icon images",
                Filter = ImageFilter,
                CheckFileExists = true,
                Multiselect = true  // Ctrl+A in the folder selects them all
            };
            if (dialog.ShowDialog() != true) return;
            // Clears any earlier message before the import reports its own.
            status.Visibility = Visibility.Collapsed;
            ImportKnownImages(dialog.FileNames);
        };

        var sheetButton = ModalButtons.Secondary("Upload sheet...");
        sheetButton.Margin = new Thickness(8, 0, 0, 0);
        sheetButton.ToolTip = "Cut a grid of icons (e.g. a Streamdeck icon pack) into separate icons";
        sheetButton.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select an icon sheet",
                Filter = ImageFilter,
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true) return;
            status.Visibility = Visibility.Collapsed;
            // The sheet dialog returns one key to focus and the category it used; null leaves the
            // view as it is.
            string key = ButtonboxIconSheetDialog.Show(device, dialog.FileName,
                CurrentCategory(), out string category);
            if (key != null) FocusIcon(key, category);
        };

        status = DarkText("");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 6, 0, 0);
        status.Visibility = Visibility.Collapsed;

        var clearButton = ModalButtons.Secondary("No icon");
        // Empties the selection; on Save, SelectedKey then gives null, so the button is stored
        // with no icon.
        clearButton.Click += (_, _) =>
        {
            selection.Clear();
            RefreshHighlight();
            UpdateSelectionUi();
        };

        // Only uploaded icons are offered to the category picker. The device's returned count is
        // the one reported. Afterwards the view goes to the target page, with the icon selected
        // only when a single one was moved.
        void MoveSelected(object _, RoutedEventArgs _2)
        {
            var keys = CustomSelectionKeys();
            if (keys.Count == 0) return;

            string target = PickCategory(keys.Count, CurrentCategory());
            if (target == null) return;

            int moved = device.MoveCustomIcons(keys, target);
            device.SavePageConfigToFile();
            ShowStatus(
                $"Moved {moved} icon{(moved == 1 ? "" : "s")} to "
                + $"{ButtonboxIconLibrary.CategoryDisplayName(target)}.",
                isError: false);
            // With several moved icons nothing stays selected, because there is no single one to
            // assign.
            FocusIcon(keys.Count == 1 ? keys[0] : null, target);
        }

        // Deletion runs inside the confirmation callback, so Cancel changes nothing. The
        // callback's flag chooses between the selected keys and every uploaded icon.
        void DeleteSelected(object _, RoutedEventArgs _2)
        {
            var keys = CustomSelectionKeys();
            if (keys.Count == 0) return;
            ConfirmDelete(device, keys.Count, all =>
            {
                // Counted before removal, because removing all of them empties the set being
                // counted.
                int removed = all ? device.CustomIcons.Count : keys.Count;
                if (all) device.RemoveAllCustomIcons();
                else device.RemoveCustomIcons(keys);
                device.SavePageConfigToFile();
                ShowStatus($"Deleted {removed} icon{(removed == 1 ? "" : "s")}.", isError: false);
                // Nothing stays selected afterwards, since the deleted keys no longer exist; the
                // view stays on the same category.
                FocusIcon(null, CurrentCategory());
            });
        }

        moveButton = ModalButtons.Secondary("Move to...");
        moveButton.Margin = new Thickness(8, 0, 0, 0);
        moveButton.ToolTip = "File the selected icons under another category";
        moveButton.Click += MoveSelected;

        deleteButton = ModalButtons.Secondary("Delete...");
        deleteButton.Margin = new Thickness(8, 0, 0, 0);
        deleteButton.ToolTip = "Remove the selected icons from this machine's library";
        deleteButton.Click += DeleteSelected;

        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        row.Margin = new Thickness(0, 8, 0, 0);
        row.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(clearButton);
        row.Children.Add(uploadButton);
        row.Children.Add(sheetButton);
        row.Children.Add(moveButton);
        row.Children.Add(deleteButton);
        content.Children.Add(row);
        content.Children.Add(status);

        // The store returns null when it does not add the name, and then the combo is left
        // untouched.
        addCategoryButton.Click += (_, _) =>
        {
            string name = PromptForName("New category", "Name for the new category:");
            if (string.IsNullOrWhiteSpace(name)) return;
            string key = ButtonboxCategoryStore.Add(name);
            if (key != null) RebuildCategoryCombo(key);
        };

        // A category is removed only when at least one other remains, it holds no icons and the
        // user confirms; the view then goes back to the default category.
        removeCategoryButton.Click += (_, _) =>
        {
            if (ButtonboxIconLibrary.Categories.Length <= 1)
            {
                ShowStatus("The last category cannot be removed.", isError: true);
                return;
            }
            string key = CurrentCategory();
            string name = ButtonboxIconLibrary.CategoryDisplayName(key);
            int icons = ButtonboxIconLibrary.ForCategory(key).Count();
            if (icons > 0)
            {
                ShowStatus(
                    $"'{name}' still holds {icons} icon{(icons == 1 ? "" : "s")}. "
                    + "Move or delete them first, then remove the category.",
                    isError: true);
                return;
            }
            if (!ConfirmRemoveCategory(name)) return;
            ButtonboxCategoryStore.Remove(key);
            RebuildCategoryCombo(ButtonboxIconLibrary.DefaultCategory);
        };

        // Skipped while several icons are selected.
        editor.button.Content = "Save";
        // PreviewMouseDown runs before the click completes. Blank labels are stored as null and
        // others trimmed; the label, then the icon, is set before the config file is written. The
        // modal closes before onSaved runs.
        editor.button.PreviewMouseDown += (_, _) =>
        {
            // Repeats the check behind the disabled button state, so a multi-selection is never
            // saved as a null icon.
            if (selection.Count > 1) return;
            device.SetUserButtonLabel(pageIdx, buttonIndex,
                string.IsNullOrWhiteSpace(labelBox.Text) ? null : labelBox.Text.Trim());
            device.SetUserButtonIcon(pageIdx, buttonIndex, SelectedKey());
            device.SavePageConfigToFile();
            editor.Close();
            onSaved?.Invoke();
        };

        // Build the category combo from the persisted pages and show the
        // category of the currently assigned icon, falling back to the
        // last browsed page, then the first.
        {
            string[] categories = ButtonboxIconLibrary.Categories;
            foreach (string name in categories)
                categoryCombo.Items.Add(ButtonboxIconLibrary.CategoryDisplayName(name));

            // With no known assigned icon the modal starts on the last page browsed this session.
            var current = ButtonboxIconLibrary.Get(assignedIcon);
            int startIdx = current != null ? Array.IndexOf(categories, current.Category) : _lastCategoryIndex;
            // A stale index, for example from a category removed since, falls back to the first
            // page.
            if (startIdx < 0 || startIdx >= categories.Length) startIdx = 0;
            categoryCombo.SelectedIndex = startIdx;
            // Setting SelectedIndex normally fills the panel through SelectionChanged; this fills
            // it when that event did not.
            if (iconPanel.Children.Count == 0) PopulateIconPanel(categories[startIdx]);
        }

        editor.Owner = Application.Current?.MainWindow;
        // Blocks until the modal closes; every handler above runs while it is open.
        editor.ShowDialog();

        // Exactly one selected key is the icon to save; zero gives null, meaning no icon.
        string SelectedKey() => selection.Count == 1 ? selection.First() : null;
    }

    /// <summary>
    /// Small modal carrying one text field, styled the same as the rest of
    /// the editor modals. Returns null when cancelled or empty.
    /// </summary>
    private static string PromptForName(string title, string caption, string initial = "")
    {
        // The result stays null unless OK is pressed, so closing the modal any other way reads as
        // cancelled.
        var prompt = new Modals();
        prompt.popupTitle.Text = title;
        prompt.popupContainer.Width = 380;
        prompt.popupContainer.Height = 230;

        var style = Application.Current?.TryFindResource("FontStyleDark") as Style;
        var label = new TextBlock { Text = caption, TextWrapping = TextWrapping.Wrap };
        if (style != null) label.Style = style;
        else label.Foreground = Brushes.White;
        prompt.popupContent.Children.Add(label);

        var box = new Wpf.Ui.Controls.TextBox
        {
            Text = initial,
            MinWidth = 320,
            Margin = new Thickness(0, 10, 0, 0)
        };
        prompt.popupContent.Children.Add(box);

        string result = null;
        prompt.button.Content = "OK";
        prompt.button.PreviewMouseDown += (_, _) =>
        {
            result = box.Text?.Trim();
            prompt.Close();
        };

        prompt.Owner = Application.Current?.MainWindow;
        prompt.ShowDialog();
        // A name that is empty or only whitespace after trimming is also returned as null, so
        // callers need only a null-or-whitespace check.
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// Picks a category to move icons into. Returns null when cancelled.
    /// </summary>
    private static string PickCategory(int iconCount, string current)
    {
        var picker = new Modals();
        picker.popupTitle.Text = "Move icons";
        picker.popupContainer.Width = 400;
        picker.popupContainer.Height = 240;

        var style = Application.Current?.TryFindResource("FontStyleDark") as Style;
        var message = new TextBlock
        {
            Text = $"Move {iconCount} icon{(iconCount == 1 ? "" : "s")} to:",
            TextWrapping = TextWrapping.Wrap
        };
        if (style != null) message.Style = style;
        else message.Foreground = Brushes.White;
        picker.popupContent.Children.Add(message);

        string[] categories = ButtonboxIconLibrary.Categories;
        var combo = new ComboBox
        {
            Width = 200,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        foreach (string name in categories)
            combo.Items.Add(ButtonboxIconLibrary.CategoryDisplayName(name));
        // Starts on the current category; an unknown one selects the first entry.
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(categories, current));
        picker.popupContent.Children.Add(combo);

        string result = null;
        picker.button.Content = "Move";
        picker.button.PreviewMouseDown += (_, _) =>
        {
            // An empty selection (-1) is clamped to the first category, so OK always returns a
            // name.
            result = categories[Math.Max(0, combo.SelectedIndex)];
            picker.Close();
        };

        picker.Owner = Application.Current?.MainWindow;
        picker.ShowDialog();
        return result;
    }

    /// <summary>
    /// Confirms removing a category. Returns true only on explicit confirm.
    /// </summary>
    private static bool ConfirmRemoveCategory(string name)
    {
        // Stays false unless the Remove button is pressed, so closing the modal any other way
        // counts as a refusal.
        bool confirmed = false;
        var confirm = new Modals();
        confirm.popupTitle.Text = "Remove category";
        confirm.popupContainer.Width = 420;
        confirm.popupContainer.Height = 220;

        var style = Application.Current?.TryFindResource("FontStyleDark") as Style;
        var message = new TextBlock
        {
            Text = "Remove the empty '" + name + "' category?",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        if (style != null) message.Style = style;
        else message.Foreground = Brushes.White;
        confirm.popupContent.Children.Add(message);

        confirm.button.Content = "Remove";
        confirm.button.PreviewMouseDown += (_, _) =>
        {
            confirmed = true;
            confirm.Close();
        };

        confirm.Owner = Application.Current?.MainWindow;
        confirm.ShowDialog();
        return confirmed;
    }

    /// <summary>
    /// Confirmation for deleting the selected icons or every uploaded one.
    /// Cancel closes without invoking <paramref name="onConfirmed"/>.
    /// </summary>
    private static void ConfirmDelete(
        AlnonorButtonbox device,
        int count,
        Action<bool> onConfirmed)
    {
        // Modal with three choices. Cancel only closes; the two delete buttons close the modal
        // first and then call onConfirmed, so any status the caller shows appears in the editor
        // that is still open.
        var confirm = new Modals();
        confirm.popupTitle.Text = count == 1 ? "Delete icon" : $"Delete {count} icons";
        confirm.popupContainer.Width = 460;
        confirm.popupContainer.Height = 250;

        string thisOne = count == 1 ? "this icon" : $"these {count} icons";
        var message = new TextBlock
        {
            Text = $"Delete {thisOne} from the icon library?\n\n"
                 + "They are also cleared off every page that used them. "
                 + "Profiles you already saved keep their own copy.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10)
        };
        var style = Application.Current?.TryFindResource("FontStyleDark") as Style;
        if (style != null) message.Style = style;
        else message.Foreground = Brushes.White;
        confirm.popupContent.Children.Add(message);

        // Replace Modals' own button with a row of three.
        confirm.button.Visibility = Visibility.Collapsed;

        var cancel = ModalButtons.Secondary("Cancel", (_, _) => confirm.Close());
        // The count on this button is every uploaded icon on the device, not just the selection.
        var deleteAll = ModalButtons.Secondary($"Delete all ({device.CustomIcons.Count})",
            (_, _) => { confirm.Close(); onConfirmed(true); });
        var deleteOne = ModalButtons.Primary("Delete", (_, _) => { confirm.Close(); onConfirmed(false); });

        var buttons = ModalButtons.Row(cancel, deleteAll, deleteOne);
        // When the container's child is a Grid, the row goes into its row 2, where the hidden
        // button sat; otherwise it is added below the message.
        if (confirm.popupContainer.Child is Grid grid)
        {
            Grid.SetRow(buttons, 2);
            grid.Children.Add(buttons);
        }
        else
        {
            confirm.popupContent.Children.Add(buttons);
        }

        confirm.Owner = Application.Current?.MainWindow;
        confirm.ShowDialog();
    }
}
