using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.Converters;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RaceDirector.Views.Buttonbox
{
    /// <summary>
    /// In-sim buttonbox overlay: a transparent, draggable window showing the current page's buttons, lit
    /// with the same LED colours as the box. Two modes:
    ///   - Click-through: while the sim is running the whole window ignores the mouse via WS_EX_TRANSPARENT,
    ///     so it's purely for seeing your pages without leaving the sim.
    ///   - Edit: the window is clickable and draggable; clicking a button opens an icon editor so you
    ///     don't have to switch between RaceDirector and the sim to retag a button.
    /// </summary>
    internal partial class ButtonboxOverlayWindow : Window
    {
        private readonly AlnonorButtonbox _device;

        // false = edit mode (window clickable + draggable), true = click-through
        private bool _clickThrough;
        private bool _simRunning;
        private bool _editMode;
        private bool _renderingHooked;

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TRANSPARENT = 0x00000020;

        private const int BUTTON_COUNT = 25;
        private const int BUTTON_COLUMNS = 5;
        private const int FUNKY_LED_COUNT = 8;
        private const int HARDWARE_PAGE_COUNT = 8;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        private DispatcherTimer _saveTimer;

        // Cached brushes (frozen) so per-frame work doesn't allocate.
        private static readonly Brush DefaultHintBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)));
        private static readonly Brush EditModeHintBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0xAA, 0xFF)));

        private readonly Border[] _cells = new Border[BUTTON_COUNT];
        private int _renderedPage = -1;

        // Last rendered LED colour per cell so we only rebuild brushes when the lighting changes.
        private readonly Color?[] _lastLedColors = new Color?[BUTTON_COUNT];

        // Centre glow pills on the rotary ring. Fill = Transparent = unmapped on the current page.
        private readonly Path[] _funkyPills = new Path[FUNKY_LED_COUNT];
        private readonly Color?[] _lastFunkyColors = new Color?[FUNKY_LED_COUNT];

        // True when a cell is a real button on the current page; in advanced mode this comes from
        // PageMap (the device-resolved map of populated cells), so the overlay agrees with what the
        // device lights. Cells that aren't real buttons are drawn as unused tiles.
        private readonly bool[] _cellEnabled = new bool[BUTTON_COUNT];

        // Geometry, mirroring AlnonorButtonboxPage: button tiles on a 5x5 grid at (66.7 + col*110.9,
        // 65.8 + row*111.4), 78px square. The rotary centre is an 8-pill ring at (327.3, 694.3),
        // pills 45° apart. Pill shape: a ring segment between radius 80 (outer) and 52 (inner),
        // pointing up, rotated into place per pill.
        private const string FunkyPillGeometry = "M -9.7,-79.4 A 80,80 0 0 1 9.7,-79.4 A 14,14 0 0 1 6.3,-51.6 " +
            "A 52,52 0 0 0 -6.3,-51.6 A 14,14 0 0 1 -9.7,-79.4 Z";
        private const double FunkyCentreX = 327.3;
        private const double FunkyCentreY = 694.3;

        private const double IconSize = 62;  // vector icon size; slightly smaller when labelled
        private const double GridOriginX = 66.7;
        private const double GridOriginY = 65.8;
        private const double CellPitchX = 110.9;
        private const double CellPitchY = 111.4;
        private const double CellSize = 78;
        // Label sits under a smaller icon. Text-only buttons auto-fit (one or two lines) to the same
        // icon area, so they don't look tiny against icon buttons.
        private const double IconSizeWithLabel = 46;
        private const double TextOnlyFitSize = 70;       // fit box for a text-only label (≈ icon area)
        private const double TextMeasureFontSize = 100;  // basis for fitting; value is harmless because we scale

        public ButtonboxOverlayWindow(AlnonorButtonbox device)
        {
            _device = device;
            InitializeComponent();

            // Restore the saved screen position/size first, so WPF doesn't auto-place the window and
            // size it to its content.
            Left = _device.OverlayLeft;
            Top = _device.OverlayTop;
            Width = _device.OverlayWidth;
            Height = _device.OverlayHeight;
            Opacity = _device.OverlayOpacity;
            BuildCells();

            Loaded += (_, __) =>
            {
                // The first render is forced because _renderedPage starts at -1 and the handle and
                // fonts now exist.
                RefreshPage(force: true);
                UpdateFunctionChip();
            };
            _device.PropertyChanged += OnDevicePropertyChanged;
            _device.PhysicalButtonPressed += OnPhysicalButtonPressed;
            _device.PhysicalButtonReleased += OnPhysicalButtonReleased;

            // Hook per-frame LED updates only while the window is actually shown.
            IsVisibleChanged += (_, e) => HookRendering((bool)e.NewValue);
        }

        private void HookRendering(bool hook)
        {
            // The Rendering event is static. Subscribing twice would run UpdateLedColors twice per
            // frame, and this guard makes repeated visibility changes harmless.
            if (hook == _renderingHooked) return;
            _renderingHooked = hook;
            if (hook) CompositionTarget.Rendering += OnRendering;
            else CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object sender, EventArgs e) => UpdateLedColors();

        protected override void OnClosed(EventArgs e)
        {
            // The static Rendering event would otherwise keep calling into the closed window.
            // Device events are detached for the same reason.
            HookRendering(false);
            _device.PropertyChanged -= OnDevicePropertyChanged;
            _device.PhysicalButtonPressed -= OnPhysicalButtonPressed;
            _device.PhysicalButtonReleased -= OnPhysicalButtonReleased;
            base.OnClosed(e);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
                // Non-activating + tool window so the overlay floats over the sim without stealing
                // keyboard focus, and stays out of the taskbar.
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            // Earlier calls returned early because there was no handle yet. The current
            // click-through state is applied now that the HWND exists.
            ApplyClickThroughStyle();

            // Persist the size after the user resizes — debounced so a resize drag doesn't hammer the
            // config file. Moves are saved by the drag handler.
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            // The timer is stopped first so each burst of resizes saves only once.
            _saveTimer.Tick += (_, __) => { _saveTimer.Stop(); SavePlacement(); };
            // Each resize restarts the 800ms timer, so the placement is saved once, 800ms after
            // the last size change. IsLoaded skips the sizes applied in the constructor before the
            // window is shown.
            SizeChanged += (_, __) => { if (IsLoaded) { _saveTimer.Stop(); _saveTimer.Start(); } };
        }

        public bool IsEditMode => _editMode;

        // Called by the main window: the overlay only "locks" (click-through) while the sim is live;
        // any change of the running state drops edit mode.
        public void SetSimRunning(bool running)
        {
            // Any change in the running state, starting or stopping, leaves edit mode off.
            if (running != _simRunning) _editMode = false;   // leaving/entering a session drops edit mode
            _simRunning = running;
            ApplyLock();
        }

        public void SetEditMode(bool on)
        {
            // Requests made while the sim is not running are forced to off.
            on = on && _simRunning;        // edit mode only exists while the sim is running
            if (on == _editMode) return;
            _editMode = on;
            if (!on) CloseEditor();
            ApplyLock();
        }

        private void ApplyLock()
        {
            // Click-through applies only while the sim runs and edit mode is off. With the sim
            // stopped, the window stays clickable.
            bool wantLocked = _simRunning && !_editMode;   // automatic lock: running + not editing
            if (wantLocked != _clickThrough)
            {
                _clickThrough = wantLocked;
                // Once locked, the window no longer receives the mouse, so an open editor would be
                // stranded.
                if (wantLocked) CloseEditor();
                // Resizing is disabled while locked, because the grip couldn't be reached through
                // a click-through window anyway.
                ResizeMode = wantLocked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
                ApplyClickThroughStyle();
            }
            // The hint is refreshed even when the lock state is unchanged, because edit mode may
            // have changed.
            UpdateHeaderHint();
        }

        private void UpdateHeaderHint()
        {
            bool editing = _simRunning && _editMode;
            txtEditDone.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            txtEditHint.Visibility = _clickThrough ? Visibility.Collapsed : Visibility.Visible;
            txtEditHint.Text = editing
                ? "EDIT MODE · click a button to change it · drag = move"
                : "click button = edit · click title = rename page · drag = move";
            txtEditHint.Foreground = editing ? EditModeHintBrush : DefaultHintBrush;
        }

        private void EditDone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetEditMode(false);
        }

        private void ApplyClickThroughStyle()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            int style = GetWindowLong(hwnd, GWL_EXSTYLE);
            // Only the transparent bit is toggled. Other extended styles are preserved, including
            // no-activate and tool window.
            style = _clickThrough ? (style | WS_EX_TRANSPARENT) : (style & ~WS_EX_TRANSPARENT);
            SetWindowLong(hwnd, GWL_EXSTYLE, style);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In click-through mode the window shouldn't receive mouse input at all. This guard
            // keeps it from dragging or opening the editor anyway.
            if (_clickThrough) return;
            if (e.ButtonState != MouseButtonState.Pressed) return;

            // Clicks inside the editor panel shouldn't drag the window.
            if (IsDescendantOf(e.OriginalSource as DependencyObject, editorPanel)) return;

            // The cell is resolved before DragMove, while OriginalSource still refers to the
            // pressed element.
            int cellIndex = FindCellIndex(e.OriginalSource as DependencyObject);

            double leftBefore = Left, topBefore = Top;
            DragMove();
            // DragMove returns only after the mouse is released. A shift of 3px or less counts as
            // a click, not a move.
            bool moved = Math.Abs(Left - leftBefore) > 3 || Math.Abs(Top - topBefore) > 3;

            if (moved)
            {
                SavePlacement();
            }
            else if (cellIndex >= 0)
            {
                // Edit mode: a plain button click opens the inline icon editor (drags and title clicks
                // are excluded by the movement check / FindCellIndex above).
                OpenEditor(Math.Max(0, _renderedPage), cellIndex);
            }
        }

        // ---- Inline edit pane: choose a button's icon and label without leaving the sim ----

        // While the editor is open the window must take keyboard focus so you can type in it. But always
        // activating is what makes merely OPENING the overlay steal the game's focus. So: no-activate by
        // default, and activate only for the duration of the editor being open.
        private bool _editorOpen;

        private void UpdateActivation() => SetNoActivate(!_editorOpen);

        private void SetNoActivate(bool noActivate)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            int style = GetWindowLong(hwnd, GWL_EXSTYLE);
            // Clearing WS_EX_NOACTIVATE is what lets Activate below take keyboard focus. Setting
            // it again returns focus to the sim.
            style = noActivate ? (style | WS_EX_NOACTIVATE) : (style & ~WS_EX_NOACTIVATE);
            SetWindowLong(hwnd, GWL_EXSTYLE, style);
        }

        private const double EditorTile = 46;
        // Small, fixed type for the editor's own chrome (category chips) — must NOT track the box's scale.
        private const double EditorChipFontSize = 10;
        private int _editorPage, _editorButton;
        private string _editorIcon;                 // the icon currently chosen in the editor
        // The last icon category the user put a button under. New buttons are by far most often the same
        // type as the previous one (mostly text labels), so the editor opens on that category instead of
        // always dropping you onto Text.
        private static string _lastEditorCategory;

        private void OpenEditor(int pageIdx, int buttonIdx)
        {
            // Edit mode only (click-through has no editor) and only on a live cell of a valid page.
            if (_clickThrough || pageIdx < 0 || pageIdx >= HARDWARE_PAGE_COUNT || buttonIdx < 0 || buttonIdx >= BUTTON_COUNT) return;

            _editorOpen = true;
            _editorPage = pageIdx;
            _editorButton = buttonIdx;
            _editorIcon = _device.UserButtonIcons[pageIdx][buttonIdx];

            txtEditorTitle.Text = _device.AdvancedMode
                ? $"BUTTON {buttonIdx + 1} · PAGE {pageIdx + 1}"
                : $"BUTTON {buttonIdx + 1}";
            txtEditorLabel.Text = _device.UserButtonLabels[pageIdx][buttonIdx] ?? "";
            btnEditorLibrary.Visibility = _simRunning ? Visibility.Collapsed : Visibility.Visible;   // library editor can't run in the sim

            // Open on the category of the icon already on this button, else the last category used for
            // any button, else the library default (Text).
            string startCategory = ButtonboxIconLibrary.Get(_editorIcon)?.Category ?? _lastEditorCategory ?? ButtonboxIconLibrary.DefaultCategory;
            BuildCategoryChips();
            SelectEditorCategory(startCategory);

            editorPanel.Visibility = Visibility.Visible;
            // The no-activate bit must be cleared before Activate. Otherwise the window cannot
            // take focus for the label box.
            UpdateActivation();           // take focus only while typing
            Activate();                   // keyboard focus for the label box
            txtEditorLabel.Focus();
            Keyboard.Focus(txtEditorLabel);
            txtEditorLabel.SelectAll();
        }

        private void CloseEditor()
        {
            // Returning early here means repeated calls after the editor has closed do nothing.
            if (!_editorOpen) return;
            _editorOpen = false;
            editorPanel.Visibility = Visibility.Collapsed;
            // Tiles and chips are rebuilt on every open, so they are dropped here instead of being
            // kept hidden.
            editorIcons.Children.Clear();
            categoryChips.Children.Clear();
            _editorTiles.Clear();
            UpdateActivation();
        }

        private void SaveEditor()
        {
            if (!_editorOpen) return;
            string label = txtEditorLabel.Text;
            // A whitespace-only label is stored as null, and any other label is trimmed.
            _device.SetUserButtonLabel(_editorPage, _editorButton, string.IsNullOrWhiteSpace(label) ? null : label.Trim());
            _device.SetUserButtonIcon(_editorPage, _editorButton, _editorIcon);
            _device.SavePageConfigToFile();
            // The editor is closed before the redraw, so the new icon and label show on a grid
            // with the editor hidden.
            CloseEditor();
            RefreshPage(force: true);
        }

        // ---- Category chips + tile grid inside the editor panel ----

        private readonly List<KeyValuePair<string, Border>> _editorTiles = new List<KeyValuePair<string, Border>>();

        /// <summary>Pill chips across the top, one per category. Clicking one switches the icon grid.</summary>
        private void BuildCategoryChips()
        {
            categoryChips.Children.Clear();
            foreach (string cat in ButtonboxIconLibrary.Categories)
            {
                var chip = new Border
                {
                    Background = ChipBrush,
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 4, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = cat
                };
                chip.Child = new TextBlock { Text = ButtonboxIconLibrary.CategoryDisplayName(cat), Foreground = Brushes.WhiteSmoke, FontSize = EditorChipFontSize, FontWeight = FontWeights.SemiBold };
                // The click is marked handled so it doesn't bubble to the window's drag handler.
                chip.MouseLeftButtonDown += (_, ev) => { ev.Handled = true; SelectEditorCategory((string)chip.Tag); };
                categoryChips.Children.Add(chip);
            }
        }

        /// <summary>Repopulate the tile grid for a category and highlight its chip.</summary>
        private void SelectEditorCategory(string category)
        {
            category = ButtonboxIconLibrary.NormalizeCategory(category);
            // The category is static, so every overlay instance shares it, and it survives the
            // window closing.
            _lastEditorCategory = category;   // remember it so the next new button opens here
            foreach (Border chip in categoryChips.Children)
                chip.Background = (string)chip.Tag == category ? ChipSelectedBrush : ChipBrush;
            PopulateEditorIcons(category);
        }

        private void PopulateEditorIcons(string category)
        {
            editorIcons.Children.Clear();
            _editorTiles.Clear();

            var icons = ButtonboxIconLibrary.ForCategory(category).ToList();
            if (icons.Count == 0)
            {
                editorIcons.Children.Add(new TextBlock { Text = "No icons in this category. Upload some from the Buttonbox tab in RaceDirector.",
                    Foreground = DisabledText, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 0) });
                return;
            }

            foreach (var def in icons)
            {
                var tile = new Border
                {
                    Width = EditorTile, Height = EditorTile, Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(5),
                    Background = TileBackBrush,
                    BorderBrush = TileIdleBorder, BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = def.Key,
                    ToolTip = def.Name
                };
                tile.Child = ButtonboxIconLibrary.CreateElement(def.Key, EditorTile - 8);

                tile.MouseLeftButtonDown += (_, ev) =>
                {
                    ev.Handled = true;
                    _editorIcon = (string)tile.Tag;
                    RefreshEditorSelection();
                    // The first click of a double-click has already selected the tile, so the
                    // second click only has to save.
                    if (ev.ClickCount == 2) SaveEditor();   // double-click a tile = pick and save
                };

                _editorTiles.Add(new KeyValuePair<string, Border>(def.Key, tile));
                editorIcons.Children.Add(tile);
            }
            RefreshEditorSelection();
        }

        private void RefreshEditorSelection()
        {
            foreach (var kvp in _editorTiles)
            {
                bool on = kvp.Key == _editorIcon;
                kvp.Value.BorderBrush = on ? Brushes.DeepSkyBlue : TileIdleBorder;
                kvp.Value.BorderThickness = new Thickness(on ? 2 : 1);
            }
        }

        private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves and Escape cancels. Both are handled here so the keys don't reach the
            // label box.
            if (e.Key == Key.Enter) { SaveEditor(); e.Handled = true; }
            else if (e.Key == Key.Escape) { CloseEditor(); e.Handled = true; }
        }

        private void EditorSave_Click(object sender, RoutedEventArgs e) => SaveEditor();
        private void EditorCancel_Click(object sender, RoutedEventArgs e) => CloseEditor();
        private void EditorClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { e.Handled = true; CloseEditor(); }
        /// <summary>
        /// A null icon means no icon, and the cell falls back to its label or placeholder.
        /// </summary>
        private void EditorNoIcon_Click(object sender, RoutedEventArgs e) { _editorIcon = null; RefreshEditorSelection(); }

        // Hand off to the full library button editor for the button we're editing; the overlay
        // re-renders when it's done.
        private void EditorLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Page and button are copied into locals before CloseEditor, and the callback redraws
            // after the full editor finishes.
            int page = _editorPage, button = _editorButton;
            CloseEditor();
            ButtonboxIconEditor.Show(_device, page, button, () => RefreshPage(force: true));
        }

        private static bool IsDescendantOf(DependencyObject source, DependencyObject target)
        {
            while (source != null)
            {
                if (ReferenceEquals(source, target)) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        private int FindCellIndex(DependencyObject source)
        {
            while (source != null)
            {
                if (source is Border b)
                {
                    // Only the 25 grid Borders match. Other Borders on the way up, such as editor
                    // tiles, are skipped and the walk continues.
                    int idx = Array.IndexOf(_cells, b);
                    if (idx >= 0) return idx;
                }
                source = VisualTreeHelper.GetParent(source);
            }
            return -1;
        }

        private void SavePlacement()
        {
            _device.OverlayLeft = Left;
            _device.OverlayTop = Top;
            _device.OverlayWidth = Width;
            _device.OverlayHeight = Height;
            _device.SavePageConfigToFile();      // persists the overlay placement with the device config
        }

        // ---------------- Grid render (mirrors AlnonorButtonboxPage) ----------------

        private static Brush Freeze(SolidColorBrush brush) { brush.Freeze(); return brush; }

        private void BuildCells()
        {
            buttonCanvas.Children.Clear();
            for (int i = 0; i < BUTTON_COUNT; i++)
            {
                var cell = new Border
                {
                    Width = CellSize, Height = CellSize,
                    Background = TileBrush,
                    BorderBrush = TileBorderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Cells are laid out row-major with 5 columns. For example, cell 7 is column 2,
                // row 1, at (66.7 + 221.8, 65.8 + 111.4) = (288.5, 177.2).
                Canvas.SetLeft(cell, GridOriginX + (i % BUTTON_COLUMNS) * CellPitchX);
                Canvas.SetTop(cell, GridOriginY + (i / BUTTON_COLUMNS) * CellPitchY);
                _cells[i] = cell;
                buttonCanvas.Children.Add(cell);
            }
            BuildFunkyRing();
        }

        private void BuildFunkyRing()
        {
            Geometry pillGeometry = Geometry.Parse(FunkyPillGeometry);
            pillGeometry.Freeze();

            // The zero-size canvas sits at the ring centre, so the pill geometry's coordinates are
            // relative to that centre. It ignores hit testing, so clicks go to the window and can
            // start a drag.
            var ring = new Canvas { Width = 0, Height = 0, IsHitTestVisible = false };
            Canvas.SetLeft(ring, FunkyCentreX);
            Canvas.SetTop(ring, FunkyCentreY);
            for (int i = 0; i < FUNKY_LED_COUNT; i++)
            {
                var pill = new Path
                {
                    Data = pillGeometry,
                    Fill = Brushes.Transparent,   // unmapped until a per-page colour arrives
                    RenderTransform = new RotateTransform(i * 45, 0, 0)
                };
                _funkyPills[i] = pill;
                ring.Children.Add(pill);
            }
            buttonCanvas.Children.Add(ring);
        }

        private void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CurrentPage":
                case "AdvancedMode":
                case "UserButtonLabels":
                case "UserButtonIcons":
                case "PageNames":
                case "PageColors":
                case "FwLedColors":
                case "OverlayEnabled":
                case "OverlayToggleButton":
                case "OverlayToggleAllPages":
                case "OverlayShowLabels":
                case "PageMap":
                    // Only a page switch skips the forced redraw. RefreshPage compares the new
                    // page index itself, so a CurrentPage change that lands on the same page does
                    // nothing. Every other property changes what a page shows and must redraw it.
                    Dispatcher.BeginInvoke(new Action(() => RefreshPage(force: e.PropertyName != "CurrentPage")));
                    break;
                case "FunctionSelectEnabled":
                case "FunctionCount":
                case "FunctionNames":
                case "FunctionColors":
                case "SelectedFunction":
                    Dispatcher.BeginInvoke(new Action(UpdateFunctionChip));
                    break;
                case "OverlayOpacity":
                    Dispatcher.BeginInvoke(new Action(() => Opacity = _device.OverlayOpacity));
                    break;
            }
        }

        private void UpdateFunctionChip()
        {
            // The chip is hidden whenever function select isn't active, regardless of the selected
            // function.
            if (!_device.FunctionSelectActive) { functionChip.Visibility = Visibility.Collapsed; return; }

            int fn = _device.SelectedFunction;
            // A new frozen brush is made from the current function colour each time the chip is
            // updated.
            var brush = Freeze(new SolidColorBrush(_device.GetFunctionColor(fn)));
            txtFunction.Text = _device.GetFunctionDisplayName(fn).ToUpperInvariant();
            txtFunction.Foreground = brush;
            functionChip.BorderBrush = brush;
            functionChip.Visibility = Visibility.Visible;
        }

        private void RefreshPage(bool force = false)
        {
            // CurrentPage is treated as 1-based, and the result is clamped to 0..7. For example,
            // CurrentPage 3 gives index 2, and CurrentPage 0 or 12 gives index 0 or 7. Outside
            // advanced mode the overlay always shows page index 0.
            int pageIdx = _device.AdvancedMode ? Math.Min(HARDWARE_PAGE_COUNT - 1, Math.Max(0, _device.CurrentPage - 1)) : 0;
            if (!force && pageIdx == _renderedPage) return;
            _renderedPage = pageIdx;

            // A null page name falls back to a generic title. Normal mode has only one page, so it
            // isn't numbered.
            txtPageTitle.Text = _device.GetPageName(pageIdx) ?? (_device.AdvancedMode ? $"PAGE {pageIdx + 1}" : "BUTTONBOX");
            var header = GetPageColor(pageIdx);
            pageDot.Fill = header;
            rootBorder.BorderBrush = header;

            // Labels appear only when the overlay's show-labels option is on. Otherwise an icon or
            // placeholder stands alone.
            bool showLabels = _device.OverlayShowLabels;
            var userLabels = _device.UserButtonLabels[pageIdx];
            var userIcons = _device.UserButtonIcons[pageIdx];

            for (int idx = 0; idx < BUTTON_COUNT; idx++)
            {
                bool isToggleBtn = _device.OverlayEnabled && _device.IsOverlayToggleButton(pageIdx, idx);
                // Normal mode shows every cell and so does the overlay toggle button; advanced mode
                // trusts the device's PageMap for which cells are populated.
                bool cellExists = !(!isToggleBtn && _device.AdvancedMode)
                    || _device.PageMap != null && _device.PageMap[pageIdx, idx] > 0;
                _cellEnabled[idx] = cellExists;
                // The cell background is replaced just below, so the cached LED colour is cleared.
                // Otherwise the next frame would see an unchanged colour and never re-light the
                // cell.
                _lastLedColors[idx] = null;   // force a colour re-apply
                // Unused cells fall back to a plain panel grey rather than the lit theme.
                _cells[idx].Background = cellExists ? TileBrush : UnusedTileBrush;
                _cells[idx].BorderBrush = cellExists ? TileBorderBrush : Brushes.Transparent;

                // Icon above, a small text label below it (or the auto-sized text when text-only).
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                string label = userLabels[idx];
                bool hasLabel = showLabels && !string.IsNullOrWhiteSpace(label);
                double iconSize = hasLabel ? IconSizeWithLabel : IconSize;
                FrameworkElement icon = ButtonboxIconLibrary.CreateElement(userIcons[idx], iconSize);
                if (icon != null) stack.Children.Add(icon);
                // If there is a label but no icon, the label fills the icon area. If there is an
                // icon, the label is small and goes underneath.
                if (hasLabel && icon == null)
                {
                    // Text-only button: auto-fit (up to two lines) to the icon area so it's not tiny.
                    stack.Children.Add(CreateFittedLabel(label));
                }
                else if (hasLabel)
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = label, Foreground = LabelBrush,
                        FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                        TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 72, Margin = new Thickness(0, 2, 0, 0)
                    });
                }
                else if (icon == null && cellExists)
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = isToggleBtn ? "OVR" : (idx + 1).ToString(),
                        Foreground = DisabledText, FontSize = 12.5,
                        TextAlignment = TextAlignment.Center
                    });
                }
                _cells[idx].Child = stack;
            }
        }

        /// <summary>
        /// Creates a TextBlock that auto-fits the label into the icon area: text-only buttons span it
        /// whole, so they don't look tiny against icon buttons. Tries a single line; wraps to two only
        /// when that makes the text bigger, so short labels stay on one line.
        /// </summary>
        private TextBlock CreateFittedLabel(string label)
        {
            // Callers pass only labels with non-whitespace text, so at least one word remains.
            // Runs of spaces collapse to one.
            string[] words = label.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var typeface = new Typeface(FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            // The DPI scale is passed to FormattedText so that measurement matches rendered text
            // on scaled displays.
            double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            string text = string.Join(" ", words);
            double best = FitFontSize(text, typeface, ppd);

            // Every split point between words is tried as a two-line layout. A layout replaces the
            // current best only if it fits strictly larger. For example, three words give two
            // candidates: "A\nB C" and "A B\nC".
            for (int split = 1; split < words.Length; split++)   // 0 = single line (tried above)
            {
                string twoLine = string.Join(" ", words, 0, split) + "\n" + string.Join(" ", words, split, words.Length - split);
                double size = FitFontSize(twoLine, typeface, ppd);
                if (size > best) { best = size; text = twoLine; }
            }

            return new TextBlock
            {
                Text = text, FontFamily = FontFamily, FontSize = best, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.WhiteSmoke, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.NoWrap
            };
        }

        private static double FitFontSize(string text, Typeface typeface, double pixelsPerDip)
        {
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, TextMeasureFontSize, Brushes.Black, pixelsPerDip);
            // This covers text with no measurable extent, which gets a fixed small size instead of
            // a division by zero.
            if (ft.Width <= 0 || ft.Height <= 0) return 13.5;
            // Text is measured once at size 100, then scaled so the larger side fills the 70px
            // box. For example, 200 wide by 120 high gives min(70/200, 70/120) = 0.35, so the font
            // size is 35.
            return TextMeasureFontSize * Math.Min(TextOnlyFitSize / ft.Width, TextOnlyFitSize / ft.Height);
        }

        private Color GetPageColorValue(int pageIdx) => _device.GetPageColor(pageIdx);
        private Brush GetPageColor(int pageIdx) { var b = new SolidColorBrush(GetPageColorValue(pageIdx)); b.Freeze(); return b; }

        /// <summary>
        /// Mirrors the hardware's current colour for each cell and for the rotary ring, so the overlay
        /// matches what you see on the box in real time.
        /// </summary>
        private void UpdateLedColors()
        {
            UpdateFunkyColors();

            var colours = _device.LedDevice?.LedColours;
            if (colours == null) return;
            // This is bounded by both the grid size and the device array, so a shorter colour
            // array lights only its first cells.
            for (int i = 0; i < BUTTON_COUNT && i < colours.Length; i++)
            {
                // Unused cells keep UnusedTileBrush. Lighting them would make them look bound on
                // this page.
                if (!_cellEnabled[i]) continue;   // unused cell, keeps its 'not bound on this page' look

                Color? color = null;
                // A brush that isn't a SolidColorBrush is treated as unlit.
                if (colours[i] is SolidColorBrush sb && !IsUnlit(colours[i], sb.Color))
                    color = sb.Color;

                // This compares nullable colours, so two unlit frames (null == null) are also
                // skipped. Brushes and text contrast are rebuilt only when the lit state or colour
                // changes.
                if (color == _lastLedColors[i]) continue;   // only rebuild brushes when lighting changed
                _lastLedColors[i] = color;
                if (color.HasValue)
                {
                    var brush = new SolidColorBrush(color.Value);
                    brush.Freeze();
                    _cells[i].Background = brush;
                }
                else
                {
                    _cells[i].Background = TileBrush;
                }
                ApplyTextContrast(i, color);
            }
        }

        // The label under an icon (and the OVR placeholder on icon-less buttons) is nearly
        // invisible on a bright LED base — pick a readable text colour for the lit colour,
        // restoring the design colour when the cell is unlit.
        private void ApplyTextContrast(int cell, Color? ledColor)
        {
            // RefreshPage always sets a StackPanel as the child. Anything else is left untouched.
            if (!(_cells[cell].Child is Panel stack)) return;
            foreach (var tb in stack.Children.OfType<TextBlock>())
            {
                // Tag holds the design colour the first time a cell is lit. RefreshPage rebuilds
                // the TextBlocks with a null Tag, so each new build records its own colour.
                if (tb.Tag == null) tb.Tag = tb.Foreground;   // remember the design colour once
                tb.Foreground = ledColor.HasValue
                    ? BackgroundToTextColorConverter.ForBackground(ledColor.Value)
                    : (Brush)tb.Tag;
            }
        }

        private void UpdateFunkyColors()
        {
            var fw = _device.LedDevice?.FunkyLedColours;
            if (fw == null) return;
            for (int i = 0; i < FUNKY_LED_COUNT && i < fw.Length; i++)
            {
                // Pills are built in the constructor. This check covers a frame arriving before
                // they exist.
                if (_funkyPills[i] == null) continue;
                Color? color = null;
                if (fw[i] is SolidColorBrush sb && !IsUnlit(fw[i], sb.Color))
                    color = sb.Color;
                if (color == _lastFunkyColors[i]) continue;
                _lastFunkyColors[i] = color;
                if (color.HasValue)
                {
                    var brush = new SolidColorBrush(color.Value);
                    brush.Freeze();
                    _funkyPills[i].Fill = brush;
                }
                else
                {
                    // Unmapped on the current page — transparent, like every other LED state.
                    _funkyPills[i].Fill = Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// An unlit LED is the Brushes.Gray instance, or pure grey (128,128,128), or black.
        /// TileBrush is also 0x80 grey, so an unlit cell looks the same as a plain tile.
        /// </summary>
        private static bool IsUnlit(Brush brush, Color c)
            => brush == Brushes.Gray || (c.R == 128 && c.G == 128 && c.B == 128) || (c.R == 0 && c.G == 0 && c.B == 0);

        private void OnPhysicalButtonPressed(int buttonIdx) => SetCellPressed(buttonIdx, pressed: true);
        private void OnPhysicalButtonReleased(int buttonIdx) => SetCellPressed(buttonIdx, pressed: false);

        private void SetCellPressed(int buttonIdx, bool pressed)
        {
            if (buttonIdx < 0 || buttonIdx >= BUTTON_COUNT) return;
            // Changes are marshalled onto the window's dispatcher before the cells are touched.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // On release the border returns to its normal colour, or to transparent for unused
                // cells, matching RefreshPage.
                _cells[buttonIdx].BorderBrush = pressed ? PressedBrush : (_cellEnabled[buttonIdx] ? TileBorderBrush : Brushes.Transparent);
                _cells[buttonIdx].BorderThickness = new Thickness(pressed ? 2 : 1);
            }));
        }

        // Shared brushes.
        private static readonly Brush TileBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)));
        private static readonly Brush TileBorderBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)));
        private static readonly Brush UnusedTileBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x1c, 0x1e, 0x21)));

        // Icon editor colours.
        private static readonly Brush ChipBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x2a, 0x2e, 0x33)));
        private static readonly Brush ChipSelectedBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0x5f, 0x8f)));
        private static readonly Brush TileBackBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x2a, 0x2e, 0x33)));
        private static readonly Brush TileIdleBorder = Freeze(new SolidColorBrush(Color.FromRgb(0x44, 0x4a, 0x50)));
        private static readonly Brush PressedBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0xAA, 0xFF)));
        private static readonly Brush LabelBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xC8, 0xCE, 0xD4)));
        private static readonly Brush DisabledText = Freeze(new SolidColorBrush(Color.FromRgb(0x55, 0x5B, 0x62)));
    }
}
