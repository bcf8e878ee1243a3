/*
 * Edits the LED profiles of one LED device inside a WPF UserControl that is its own DataContext,
 * so XAML binds straight to its properties. The device supplies profiles, the selected profile and
 * brightness, and its PropertyChanged events are forwarded as this control's notifications. A
 * controller object of any type is reached only by reflection: capability flags, page data and
 * every button action are looked up by member name, with false, 1 or no action when a member is
 * absent. Picking a profile moves the subscriptions to that profile's effect collection and its
 * effects, so any change marks the control dirty. Dirty state is also remembered per profile name.
 * FilteredLedEffects collapses all "Shift Lights" effects into one representative and applies the
 * page filter chosen in a combo box, which is rebuilt from the controller's page count and names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Label = System.Windows.Controls.Label;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace RaceDirector.Views.Shared;

public partial class LedEffectsControl : UserControl, INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Backing field for LedDevice; the setter moves the PropertyChanged subscription from the old
    /// device to the new one.
    /// </summary>
    private LedDevice _ledDevice;
    /// <summary>
    /// Held as plain object: every capability property and action below finds its member on this
    /// object's runtime type by name, so any controller type works as long as it exposes members
    /// with those exact names.
    /// </summary>
    private object _ledController; // Generic controller reference
    /// <summary>
    /// The profile whose LedEffects collection and effects currently carry this control's handlers.
    /// It is kept apart from SelectedLedProfile so that unsubscribing reaches the same instance
    /// after the device has already switched to another profile.
    /// </summary>
    private LedProfile _currentProfile;
    private bool _isDirty = false; // Current dirty state
    /// <summary>
    /// Keyed by profile Name, so two profiles with the same name share one entry. It is emptied
    /// whenever a different LedDevice is assigned.
    /// </summary>
    private Dictionary<string, bool> _profileDirtyStates = new(); // Track dirty state per profile
    /// <summary>
    /// Index into pageFilterComboBox: 0 is the "All pages" item and 1..ButtonboxPageCount are the
    /// pages, so the index and the page number are the same value.
    /// </summary>
    private int _selectedPageFilter = 1; // Advanced-mode page filter
    /// <summary>
    /// The one Shift Lights effect that FilteredLedEffects shows; changes to its Enabled state are
    /// copied to every other Shift Lights effect in the profile.
    /// </summary>
    private RaceDirector.Classes.LedEffects.ShiftLightsEffect _shiftLightsRepresentative; // Representative for filtered out Shift Lights effects
    /// <summary>
    /// Set while code changes the combo's items or selection, so the SelectionChanged handler and
    /// the SelectedPageFilter setter don't call each other in a loop.
    /// </summary>
    private bool _rebuildingPageFilter; // Guard against reentrancy while we rebuild the pageFilterComboBox items

    #endregion

    /// <summary>
    /// Defaults to true; the change callback reapplies the grid column widths through
    /// UpdateLayoutMode.
    /// </summary>
    public static readonly DependencyProperty ShowProfileManagementProperty =
        DependencyProperty.Register(nameof(ShowProfileManagement), typeof(bool), typeof(LedEffectsControl),
            new PropertyMetadata(true, OnShowProfileManagementChanged));
    
    /// <summary>
    /// Has no change callback and only holds the value for bindings.
    /// </summary>
    public static readonly DependencyProperty ShowExportImportProperty =
        DependencyProperty.Register(nameof(ShowExportImport), typeof(bool), typeof(LedEffectsControl),
            new PropertyMetadata(false)); // Default to false
    
    public LedDevice LedDevice
    {
        get => _ledDevice;
        set
        {
            // Assigning the device that is already set does nothing, so its handler is never
            // attached twice.
            if (_ledDevice != value)
            {
                // Unsubscribe from old LedDevice
                if (_ledDevice != null)
                {
                    _ledDevice.PropertyChanged -= LedDevice_PropertyChanged;
                }

                _ledDevice = value;

                // Subscribe to new LedDevice
                if (_ledDevice != null)
                {
                    _ledDevice.PropertyChanged += LedDevice_PropertyChanged;
                }

                // Dirty entries are keyed by profile name and only make sense for one device, so
                // they are dropped on every device change.
                _profileDirtyStates.Clear();
                OnPropertyChanged(nameof(LedDevice));
                // RefreshProfiles announces the profile list, selection, brightness and filtered
                // effects. SubscribeToProfileEffects then moves the effect handlers to the new
                // device's selected profile and restores or clears the dirty flag.
                RefreshProfiles();
                
                // Subscribe to selected profile's effects
                SubscribeToProfileEffects();
            }
        }
    }
    
    public int SelectedPageFilter
    {
        get => _selectedPageFilter;
        set
        {
            if (_selectedPageFilter != value)
            {
                // Close any expanded effect before switching pages to avoid UI conflicts
                CloseOpenEffect();
                
                // CloseOpenEffect runs before the field changes, so the expanded effect is closed
                // while the old page's effects are still shown.
                _selectedPageFilter = value;
                OnPropertyChanged(nameof(SelectedPageFilter));
                // FilteredLedEffects reads _selectedPageFilter, so the list binding has to
                // re-evaluate it.
                OnPropertyChanged(nameof(FilteredLedEffects));

                // Sync the combobox UI with the logical value (unless we're the one rebuilding it)
                if (FindName("pageFilterComboBox") is ComboBox combo && !_rebuildingPageFilter)
                {
                    // The filter value is used as the combo index because item i is page i. A
                    // value outside the items leaves the combo as it is; for example, 3 pages give
                    // 4 items, so the value 4 is skipped.
                    var idx = value;
                    if (idx >= 0 && idx < combo.Items.Count && combo.SelectedIndex != idx)
                    {
                        // Guarded so the SelectionChanged raised by this assignment returns early
                        // instead of setting the property again.
                        _rebuildingPageFilter = true;
                        combo.SelectedIndex = idx;
                        _rebuildingPageFilter = false;
                    }
                }
            }
        }
    }
    
    // Controller reference for contextual rendering
    public object LedController
    {
        get => _ledController;
        set
        {
            // Unsubscribe from old controller
            if (_ledController is INotifyPropertyChanged oldNotifier)
            {
                // Detach from the old controller first so its notifications no longer reach this
                // control.
                oldNotifier.PropertyChanged -= LedController_PropertyChanged;
            }
            
            // There is no equality check: assigning the same controller detaches and reattaches
            // the handler, and every notification below fires again.
            _ledController = value;
            
            // Subscribe to new controller
            if (_ledController is INotifyPropertyChanged newNotifier)
            {
                newNotifier.PropertyChanged += LedController_PropertyChanged;
            }
            
            // Notify XAML that DropHandler has changed (it's derived from LedController)
            OnPropertyChanged(nameof(DropHandler));
            // Each reflected capability property is announced again, since each one is now read
            // from the new controller.
            OnPropertyChanged(nameof(SupportsEncoderEffects));
            OnPropertyChanged(nameof(SupportsFunkySwitchEffects));
            OnPropertyChanged(nameof(SupportsW15ShiftLights));
            OnPropertyChanged(nameof(SupportsRSRShiftLights));
            OnPropertyChanged(nameof(SupportsDDU5ShiftLights));
            OnPropertyChanged(nameof(SupportsDDU10ShiftLights));
            OnPropertyChanged(nameof(SupportsGTSL_ProShiftLights));
            OnPropertyChanged(nameof(SupportsGTSL_UltimateShiftLights));
            OnPropertyChanged(nameof(SupportsGearDisplay));
            OnPropertyChanged(nameof(SupportsButtonboxFunky));
            OnPropertyChanged(nameof(SupportsButtonboxPress));
            OnPropertyChanged(nameof(IsButtonboxAdvancedMode));
            OnPropertyChanged(nameof(ButtonboxPageCount));
            OnPropertyChanged(nameof(SupportsFlagWaveEffects));
            OnPropertyChanged(nameof(SupportsGradientEffects));
            OnPropertyChanged(nameof(SupportsAddAllLeds));
            OnPropertyChanged(nameof(SupportsUnitCopy));
            OnPropertyChanged(nameof(UnitCopyTargets));
            // The combo's visibility and items depend on the new controller's
            // IsButtonboxAdvancedMode, ButtonboxPageCount and ButtonboxPageNames.
            UpdatePageFilterVisibility();
            RebuildPageFilterItems();
        }
    }
    
    // Provide DropHandler reference - used by custom drag-drop behavior
    public object DropHandler => LedController;
    
    // Expose controller capability flags for XAML
    public bool SupportsEncoderEffects
    {
        get
        {
            // Every Supports… getter follows this pattern: a null controller or a missing property
            // of that exact name gives false. A property that is present is unboxed to bool, so it
            // has to be a bool.
            if (_ledController == null) return false;
            // The reflection lookup runs on every read, which means every time a binding re-reads
            // after a notification.
            var prop = _ledController.GetType().GetProperty("SupportsEncoderEffects");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsFunkySwitchEffects
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsFunkySwitchEffects");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsW15ShiftLights
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsW15ShiftLights");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsRSRShiftLights
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsRSRShiftLights");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsDDU5ShiftLights
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsDDU5ShiftLights");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsDDU10ShiftLights
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsDDU10ShiftLights");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsGTSL_ProShiftLights
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsGTSL_ProShiftLights");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsGTSL_UltimateShiftLights
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsGTSL_UltimateShiftLights");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsGearDisplay
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsGearDisplay");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsFlagWaveEffects
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsFlagWaveEffects");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsGradientEffects
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsGradientEffects");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsAddAllLeds
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsAddAllLeds");
            // The same lookup written as one expression; the && skips GetValue when the property
            // is missing.
            return prop != null && (bool)prop.GetValue(_ledController);
        }
    }

    public bool SupportsUnitCopy
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsUnitCopy");
            return prop != null && (bool)prop.GetValue(_ledController);
        }
    }

    public IEnumerable<object> UnitCopyTargets
    {
        get
        {
            // Returns an empty sequence instead of null, so a bound ItemsSource just shows no
            // entries.
            if (_ledController == null) return Enumerable.Empty<object>();
            var prop = _ledController.GetType().GetProperty("UnitCopyTargets");
            // Any non-generic IEnumerable is accepted; a missing property, a null value or a value
            // of another type all give an empty sequence.
            var value = prop?.GetValue(_ledController) as System.Collections.IEnumerable;
            if (value == null) return Enumerable.Empty<object>();
            // ToList takes a snapshot when read, so later changes to the controller's collection
            // show up only after UnitCopyTargets is announced again, for example by
            // LedController_PropertyChanged.
            return value.Cast<object>().ToList();
        }
    }

    public void CopyEffectTo(LedEffect effect, object target)
    {
        if (_ledController == null || effect == null || target == null) return;
        // The method is found by name only and called with exactly the effect and the target.
        // Unlike InvokeControllerMethod, nothing here catches exceptions, so anything the call
        // throws reaches the caller wrapped in TargetInvocationException.
        var method = _ledController.GetType().GetMethod("CopyEffectTo");
        method?.Invoke(_ledController, new object[] { effect, target });
    }

    public bool SupportsButtonboxFunky
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsButtonboxFunky");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool SupportsButtonboxPress
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("SupportsButtonboxPress");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public bool IsButtonboxAdvancedMode
    {
        get
        {
            if (_ledController == null) return false;
            var prop = _ledController.GetType().GetProperty("IsButtonboxAdvancedMode");
            if (prop != null) return (bool)prop.GetValue(_ledController);
            return false;
        }
    }

    public int ButtonboxPageCount
    {
        get
        {
            // Defaults to one page when there is no controller or property, so the page combo
            // always has at least "All pages" and "Page 1". A property that is present is unboxed
            // to int.
            if (_ledController == null) return 1;
            var prop = _ledController.GetType().GetProperty("ButtonboxPageCount");
            if (prop != null) return (int)prop.GetValue(_ledController);
            return 1;
        }
    }

    public string[] ButtonboxPageNames
    {
        // Null when the controller, the property or a string[] value is missing;
        // RebuildPageFilterItems then falls back to plain "Page n" labels.
        get => _ledController?.GetType().GetProperty("ButtonboxPageNames")?.GetValue(_ledController) as string[];
    }

    /// <summary>
    /// Null when no device is set.
    /// </summary>
    public IEnumerable<LedProfile> LedProfiles => LedDevice?.LedProfiles;

    public LedProfile SelectedLedProfile
    {
        get => LedDevice?.SelectedLedProfile;
        set
        {
            // Null assignments are ignored, so clearing a bound ComboBox selection (as
            // RefreshProfilesExternal does) leaves the device's profile unchanged.
            if (LedDevice != null && value != null)
            {
                LedDevice.SelectedLedProfile = value;
                OnPropertyChanged(nameof(SelectedLedProfile));
            }
        }
    }
    
    // Filtered effects collection for Buttonbox effect grouping (Advanced mode)
    public IEnumerable<LedEffect> FilteredLedEffects
    {
        get
        {
            if (SelectedLedProfile?.LedEffects == null)
                return Enumerable.Empty<LedEffect>();

            // Detach old representative if profile changed
            if (_shiftLightsRepresentative != null)
            {
                _shiftLightsRepresentative.PropertyChanged -= ShiftLightsRepresentative_PropertyChanged;
                _shiftLightsRepresentative = null;
            }

            // Show only the first Shift Lights effect as representative of all Shift Lights effects
            var result = new List<LedEffect>();
            ShiftLightsEffect firstShiftLights = null;
            // Effects are grouped by the EffectName text "Shift Lights"; only the first one is
            // kept, and later ones are left out of the result. If an effect with that name isn't a
            // ShiftLightsEffect, firstShiftLights stays null and the next such effect is tried.
            foreach (var effect in SelectedLedProfile.LedEffects)
            {
                if (effect.EffectName == "Shift Lights")
                {
                    if (firstShiftLights == null)
                    {
                        firstShiftLights = effect as ShiftLightsEffect;
                        if (firstShiftLights != null)
                        {
                            // Reading the list renames the representative to "Shift Lights
                            // (locked)" unless its name already contains "uneditable". The new
                            // name doesn't contain that word, so the same assignment repeats on
                            // every evaluation.
                            if (string.IsNullOrEmpty(firstShiftLights.Name) || 
                                !firstShiftLights.Name.Contains("uneditable"))
                            {
                                firstShiftLights.Name = "Shift Lights (locked)";
                            }
                            _shiftLightsRepresentative = firstShiftLights;
                            _shiftLightsRepresentative.PropertyChanged += ShiftLightsRepresentative_PropertyChanged;
                            result.Add(firstShiftLights);
                        }
                    }
                }
                else
                {
                    result.Add(effect);
                }
            }

            // Advanced mode: filter by selected page
            if (IsButtonboxAdvancedMode)
            {
                // The page filter applies after collapsing, so the representative is listed only
                // while its own Page matches the filter.
                result = result.Where(e => e.Page == _selectedPageFilter).ToList();
            }
            else if (SupportsButtonboxPress)
            {
                // PRESS mode: only show pages 0-1
                result = result.Where(e => e.Page == 0 || e.Page == 1).ToList();
            }

            // When neither mode applies, the list is returned without page filtering.
            return result;
        }
    }

    private void ShiftLightsRepresentative_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only Enabled is copied across; other changes on the representative stay on that one
        // effect.
        if (e.PropertyName == nameof(LedEffect.Enabled) &&
            _shiftLightsRepresentative != null &&
            SelectedLedProfile?.LedEffects != null)
        {
            // Mirror the representative's Enabled state to all hidden / cached Shift Lights effects
            var newState = _shiftLightsRepresentative.Enabled;
            foreach (var fx in SelectedLedProfile.LedEffects
                                  .Where(ef => ef.EffectName == "Shift Lights"))
            {
                // Skips the representative itself and effects that already have the new state, so
                // only effects that differ are assigned.
                if (!ReferenceEquals(fx, _shiftLightsRepresentative) && fx.Enabled != newState)
                {
                    fx.Enabled = newState;
                }
            }
        }
    }
    
    public byte Brightness
    {
        // Reads 0 when there is no device.
        get => LedDevice?.Brightness ?? 0;
        set
        {
            if (LedDevice != null)
            {
                // Slider bindings end up here; each write goes to the device and marks the
                // selected profile dirty, and nothing happens without a device.
                LedDevice.Brightness = value;
                OnPropertyChanged(nameof(Brightness));
                SetDirtyFlag();
            }
        }
    }
    
    // Control visibility of the profile management columns
    public bool ShowProfileManagement
    {
        get => (bool)GetValue(ShowProfileManagementProperty);
        set => SetValue(ShowProfileManagementProperty, value);
    }
    
    // Control visibility of Export/Import buttons
    public bool ShowExportImport
    {
        get => (bool)GetValue(ShowExportImportProperty);
        set => SetValue(ShowExportImportProperty, value);
    }
    
    // Handle ShowProfileManagement property changes
    private static void OnShowProfileManagementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not LedEffectsControl control) return;
        control.UpdateLayoutMode();
    }
    
    // Update layout based on ShowProfileManagement
    private void UpdateLayoutMode()
    {
        // Acts only once Content is a Grid with at least four columns, which is why Loaded calls
        // this again. Narrow mode gives column 1 all the width and sets the others to 0. Wide mode
        // fixes column 1 at 450 (minimum 300) and gives column 3 the remaining width with a
        // minimum of 400.
        if (Content is Grid mainGrid && mainGrid.ColumnDefinitions.Count >= 4)
        {
            if (!ShowProfileManagement)
            {
                // Narrow mode: hide profile management columns
                mainGrid.ColumnDefinitions[0].Width = new GridLength(0);
                mainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                mainGrid.ColumnDefinitions[1].MinWidth = 0;
                mainGrid.ColumnDefinitions[2].Width = new GridLength(0);
                mainGrid.ColumnDefinitions[3].Width = new GridLength(0);
                mainGrid.ColumnDefinitions[3].MinWidth = 0;
            }
            else
            {
                // Wide mode: show profile management with flexible layout
                mainGrid.ColumnDefinitions[0].Width = new GridLength(25);
                mainGrid.ColumnDefinitions[1].Width = new GridLength(450);
                mainGrid.ColumnDefinitions[1].MinWidth = 300;
                mainGrid.ColumnDefinitions[2].Width = new GridLength(15);
                mainGrid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
                mainGrid.ColumnDefinitions[3].MinWidth = 400;
            }
        }
    }

    #region Constructor

    public LedEffectsControl()
    {
        // InitializeComponent must come first: RebuildPageFilterItems finds the combo by name.
        // DataContext = this makes every binding resolve against this control's own properties.
        InitializeComponent();
        DataContext = this;
        Unloaded += LedEffectsControl_Unloaded;
        Loaded += LedEffectsControl_Loaded;
        // Listening to its own notifications means announcing IsButtonboxAdvancedMode,
        // ButtonboxPageCount or ButtonboxPageNames rebuilds the page combo.
        PropertyChanged += OnSelfPropertyChanged;
        RebuildPageFilterItems();
    }

    private void LedEffectsControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Re-apply layout mode now that XAML resource loading is complete
        // (in case ShowProfileManagement was set before the visual tree was ready)
        UpdateLayoutMode();

        // Ensure LedDevice PropertyChanged subscription is established after layout is ready
        if (_ledDevice != null)
        {
            // Removing before adding leaves exactly one handler, even though the LedDevice setter
            // may already have attached one. Unloaded removes it, and this brings it back when the
            // control is loaded again.
            _ledDevice.PropertyChanged -= LedDevice_PropertyChanged;
            _ledDevice.PropertyChanged += LedDevice_PropertyChanged;
        }

        // Ensure LedController PropertyChanged subscription is established after layout is ready
        if (_ledController is INotifyPropertyChanged notifier)
        {
            // Same remove-then-add for the controller, restoring what Unloaded detached.
            notifier.PropertyChanged -= LedController_PropertyChanged;
            notifier.PropertyChanged += LedController_PropertyChanged;
        }

        // Subscribe to effect collection changes to detect when effects are added/removed
        SubscribeToProfileEffects();

        // Trigger filter refresh in case SelectedLedProfile was bound but not subscribed
        OnPropertyChanged(nameof(FilteredLedEffects));
    }

    /// <summary>
    /// Hide the profile selector panel
    /// </summary>
    public void HideProfileSelector()
    {
        // Both the panels and their grid rows are collapsed, so no empty space is left behind.
        ProfileSelectorPanel.Visibility = Visibility.Collapsed;
        ProfileButtonsPanel.Visibility = Visibility.Collapsed;
        ProfileRowSelector.Height = new GridLength(0);
        ProfileRowButtons.Height = new GridLength(0);
        
        // Reposition brightness panel at the top
        Grid.SetColumn(BrightnessPanel, 2);
        BrightnessPanel.HorizontalAlignment = HorizontalAlignment.Left;
        BrightnessPanel.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        BrightnessPanel.Margin = new Thickness(0, 20, 0, 0); // Add some top padding
    }

    public void SetEffectsTopOffset(double offset)
    {
        // Only the top margin changes; the other three sides keep their current values.
        var margin = EffectsColumn.Margin;
        EffectsColumn.Margin = new Thickness(margin.Left, offset, margin.Right, margin.Bottom);
    }
    
    #endregion

    #region Public Methods & Properties

    /// <summary>
    /// Gets whether the control has unsaved changes
    /// </summary>
    public bool IsDirty => _isDirty;

    /// <summary>
    /// Event raised when the dirty state changes
    /// </summary>
    public event EventHandler DirtyStateChanged;

    private void OnSelfPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // These names are raised by LedController_PropertyChanged and by the LedController setter.
        if (e.PropertyName == nameof(IsButtonboxAdvancedMode) ||
            e.PropertyName == nameof(ButtonboxPageCount) ||
            e.PropertyName == nameof(ButtonboxPageNames))
        {
            UpdatePageFilterVisibility();
            RebuildPageFilterItems();
        }
    }

    private void UpdatePageFilterVisibility()
    {
        // FindName returns null if the name isn't in this control's namescope; then nothing
        // changes.
        if (FindName("pageFilterComboBox") is not ComboBox combo) return;
        combo.Visibility = IsButtonboxAdvancedMode ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RebuildPageFilterItems()
    {
        if (FindName("pageFilterComboBox") is not ComboBox combo) return;

        // Clearing the items and setting SelectedIndex both raise SelectionChanged; the guard
        // makes PageFilterSelectionChanged ignore them.
        _rebuildingPageFilter = true;

        // Preserve selection best-effort by index
        var previousIndex = _selectedPageFilter;

        // Removes all entries, including "All pages", so they can be re-added.
        combo.Items.Clear();

        var pageCount = ButtonboxPageCount;
        var pageNames = ButtonboxPageNames;

        // "All pages" item (index 0)
        combo.Items.Add(new ComboBoxItem { Content = "All pages" });

        // One entry per available page
        for (var i = 1; i <= pageCount; i++)
        {
            // Page names are matched by position, so page i uses pageNames[i - 1]. For example,
            // names {"Main", ""} with 3 pages give "Page 1 - Main", "Page 2" and "Page 3"; a null
            // or short array gives plain labels.
            var name = i - 1 < (pageNames?.Length ?? 0) ? pageNames[i - 1] : null;
            var label = string.IsNullOrWhiteSpace(name) ? $"Page {i}" : $"Page {i} - {name}";
            combo.Items.Add(new ComboBoxItem { Content = label });
        }

        // Reselect previous page filter where possible, falling back to page 1
        var newIndex = previousIndex >= 0 && previousIndex <= pageCount
                           ? previousIndex
                           : 1;
        combo.SelectedIndex = newIndex;

        // Update internal filter index as well
        _selectedPageFilter = newIndex;

        _rebuildingPageFilter = false;
    }

    /// <summary>
    /// Public wrapper to trigger a refresh of the page filter (for external callers).
    /// </summary>
    public void RefreshPageFilter()
    {
        UpdatePageFilterVisibility();
        RebuildPageFilterItems();
    }

    /// <summary>
    /// Close any expanded/open effect and release the blocked LEDs.
    /// </summary>
    private void CloseOpenEffect()
    {
        // Does nothing unless the device reports its LEDs as blocked.
        if (LedDevice == null || !LedDevice.BlockLedsStatus)
            return;

        // ToList walks the whole visual tree before any expander is collapsed, since collapsing
        // changes the tree the lazy walk would still be reading.
        foreach (var effectView in FindVisualChildren<LedEffectView>(this).ToList())
        {
            // FindName runs in each effect view's own namescope, where its expander is declared.
            var expander = effectView.FindName("effectExpander") as Expander;
            if (expander is { IsExpanded: true })
                expander.IsExpanded = false;
        }

        // After the expanders close, the device unblocks its LEDs, resets the shown LEDs and
        // forces a new frame, in that order.
        LedDevice.UnBlockLeds();
        LedDevice.ResetShowLeds();
        LedDevice.ForceFrameUpdate();
    }

    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first: a match is returned and its children are still searched, so nested matches
        // are found as well. FindVisualChild, by contrast, stops at the first match.
        if (parent == null) yield break;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                yield return match;
            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    private void PageFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by code are ignored.
        if (_rebuildingPageFilter) return;

        if (sender is not ComboBox combo) return;
        // SelectedIndex is -1 after the items are cleared or while nothing is selected.
        if (combo.SelectedIndex < 0) return;

        // Single-select: chosen index is the filter (0 = All pages)
        SelectedPageFilter = combo.SelectedIndex;
    }
    
    /// <summary>
    /// Detaches every handler the control added; Loaded attaches them again, so the control can be
    /// unloaded and loaded more than once. UnsubscribeFromProfileEffects also sets _currentProfile
    /// to null.
    /// </summary>
    private void LedEffectsControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribe from events to prevent memory leaks
        UnsubscribeFromProfileEffects();
        
        if (_ledDevice != null)
        {
            _ledDevice.PropertyChanged -= LedDevice_PropertyChanged;
        }
        
        if (_ledController is INotifyPropertyChanged notifier)
        {
            notifier.PropertyChanged -= LedController_PropertyChanged;
        }

        // Detach Shift Lights representative subscription
        if (_shiftLightsRepresentative != null)
        {
            _shiftLightsRepresentative.PropertyChanged -= ShiftLightsRepresentative_PropertyChanged;
            _shiftLightsRepresentative = null;
        }

        // Drop clean profile dirty states to free memory
        foreach (var cleanKey in _profileDirtyStates.Where(p => !p.Value).Select(p => p.Key).ToList())
            _profileDirtyStates.Remove(cleanKey);
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // CallerMemberName fills in the calling property's name when no name is passed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Button Click Handlers

    private void SetDirtyFlag()
    {
        // The notSaved text is updated only on the change from clean to dirty, but
        // DirtyStateChanged fires on every call, once for each effect change.
        if (!_isDirty)
        {
            _isDirty = true;
            UpdateNotSavedVisibility();
        }
        
        // Update profile-specific dirty state
        if (SelectedLedProfile != null)
        {
            // The entry is keyed by the profile's current name; renaming a profile leaves the old
            // key behind.
            _profileDirtyStates[SelectedLedProfile.Name] = true;
        }
        
        DirtyStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearDirtyFlag()
    {
        if (_isDirty)
        {
            _isDirty = false;
            UpdateNotSavedVisibility();
        }

        // Update profile-specific dirty state
        if (SelectedLedProfile != null)
        {
            _profileDirtyStates[SelectedLedProfile.Name] = false;
        }

        // Also fires when the control was already clean, for example each time
        // SubscribeToProfileEffects switches to a profile that has no entry.
        DirtyStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateNotSavedVisibility()
    {
        // Ensure UI update happens on UI thread
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (FindName("notSaved") is TextBlock notSaved)
            {
                notSaved.Visibility = _isDirty ? Visibility.Visible : Visibility.Collapsed;
            }
        });
    }

    /// <summary>
    /// Each handler here passes its sender and event args to the controller method of the same
    /// name; with no controller or no such method, the click does nothing.
    /// </summary>
    public void NewProfile(object sender, RoutedEventArgs e)
    {
        // Delegate to parent controller
        InvokeControllerMethod("NewProfile", sender, e);
    }

    public void DeleteProfile(object sender, RoutedEventArgs e)
    {
        InvokeControllerMethod("DeleteProfile", sender, e);
    }

    public void SaveProfileAs(object sender, RoutedEventArgs e)
    {
        InvokeControllerMethod("SaveProfileAs", sender, e);
    }

    public void ExportProfile(object sender, RoutedEventArgs e)
    {
        InvokeControllerMethod("ExportProfile", sender, e);
    }

    public void ImportProfile(object sender, RoutedEventArgs e)
    {
        InvokeControllerMethod("ImportProfile", sender, e);
    }

    public void TestLeds(object sender, MouseButtonEventArgs e)
    {
        InvokeControllerMethod("TestLeds", sender, e);
    }

    public void AddEffectSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        InvokeControllerMethod("AddEffectSelectionChanged", sender, e);
    }

    public void LedProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        InvokeControllerMethod("LedProfileSelectionChanged", sender, e);
    }

    #endregion

    #region ComboBox & Slider Handlers

    private void RefreshProfiles()
    {
        // The bindings read all four from the device, so the control announces them again after
        // the device or the profile list changes.
        OnPropertyChanged(nameof(LedProfiles));
        OnPropertyChanged(nameof(SelectedLedProfile));
        OnPropertyChanged(nameof(Brightness));
        OnPropertyChanged(nameof(FilteredLedEffects));
    }

    public void RefreshProfilesExternal()
    {
        // The announcements come first, then the ComboBox is forced to show the device's selected
        // profile again.
        RefreshProfiles();
        
        // Force the profile ComboBox to update its display
        if (FindName("ProfileComboBox") is ComboBox profileCB && LedDevice?.SelectedLedProfile != null)
        {
            // Store the selected profile name before clearing
            string selectedProfileName = LedDevice.SelectedLedProfile.Name;
            
            // Find the matching profile instance in LedProfiles
            var matchingProfile = LedProfiles?.FirstOrDefault(p => p.Name == selectedProfileName);
            if (matchingProfile != null)
            {
                // Find the index of the matching profile
                var matchingIndex = LedProfiles.ToList().IndexOf(matchingProfile);
                
                // Clear the ComboBox selection first to force a change notification
                profileCB.SelectedItem = null;
                profileCB.SelectedIndex = -1;
                
                // Update the LedDevice to use the matching profile instance
                LedDevice.SelectedLedProfile = matchingProfile;
                OnPropertyChanged(nameof(SelectedLedProfile));
                
                // Then set it to the matching profile
                if (matchingIndex >= 0)
                {
                    profileCB.SelectedIndex = matchingIndex;
                }
                else
                {
                    // Fallback to SelectedItem if index is not found
                    profileCB.SelectedItem = matchingProfile;
                }
                
                // Force the ComboBox to refresh its display
                profileCB.UpdateLayout();
                profileCB.InvalidateVisual();
                
                // Update the binding to ensure ComboBox shows the correct selected item
                var bindingExpression = profileCB.GetBindingExpression(System.Windows.Controls.Primitives.Selector.SelectedItemProperty);
                // UpdateTarget re-reads the bound source into SelectedItem, after the manual index
                // change.
                bindingExpression?.UpdateTarget();
            }
        }
    }

    private void InvokeControllerMethod(string methodName, params object[] parameters)
    {
        if (LedController != null)
        {
            try
            {
                // Lookup by name only; the parameters are passed through as given, so a method
                // with a different signature throws and the error is logged below.
                var method = LedController.GetType().GetMethod(methodName);
                if (method != null)
                {
                    method.Invoke(LedController, parameters);
                }
                else
                {
                    // Method not found - fail silently
                }
            }
            catch (Exception ex)
            {
                // Both lookup and invocation failures are logged with the method name and are not
                // rethrown.
                Logging.Error($"Error invoking method '{methodName}': {ex.Message}");
            }
        }
        else
        {
            // LedController is null - fail silently
        }
    }

    /// <summary>
    /// "SelectedMldUnit" is a controller property name as it stands; changing it may change which
    /// copy targets are offered, so both copy properties are announced again.
    /// </summary>
    private void LedController_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Forward property changes from LedController to UI
        if (e.PropertyName == nameof(SupportsUnitCopy) || e.PropertyName == nameof(UnitCopyTargets) ||
            e.PropertyName == "SelectedMldUnit")
        {
            OnPropertyChanged(nameof(SupportsUnitCopy));
            OnPropertyChanged(nameof(UnitCopyTargets));
        }
        else if (e.PropertyName == nameof(IsButtonboxAdvancedMode))
        {
            OnPropertyChanged(nameof(IsButtonboxAdvancedMode));
            OnPropertyChanged(nameof(ButtonboxPageCount));
            // Goes through the setter so any open effect closes and the combo follows. The
            // IsButtonboxAdvancedMode notice above has already rebuilt the combo through
            // OnSelfPropertyChanged.
            SelectedPageFilter = 1; // Reset to the first page on mode change
            OnPropertyChanged(nameof(FilteredLedEffects));
        }
        else if (e.PropertyName == nameof(ButtonboxPageCount))
        {
            OnPropertyChanged(nameof(ButtonboxPageCount));
            // For example, a filter on page 5 with the count dropping to 3 resets to page 1;
            // filter 0 ("All pages") never exceeds the count.
            if (_selectedPageFilter > ButtonboxPageCount)
                SelectedPageFilter = 1; // Fallback to the first page if page count drops
        }
        else if (e.PropertyName == nameof(ButtonboxPageNames))
        {
            OnPropertyChanged(nameof(ButtonboxPageNames));
        }
    }

    private void LedDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Forward property changes from LedDevice to UI
        if (e.PropertyName == nameof(Brightness))
        {
            // "Brightness" is the same name on the device and on this control, so the device's
            // name can be re-raised as this control's property.
            OnPropertyChanged(nameof(Brightness));
        }
        else if (e.PropertyName == nameof(LedDevice.SelectedLedProfile))
        {
            OnPropertyChanged(nameof(SelectedLedProfile));
            OnPropertyChanged(nameof(Brightness));
            OnPropertyChanged(nameof(FilteredLedEffects));
            // A new selection moves the effect handlers to that profile and restores its saved
            // dirty state.
            SubscribeToProfileEffects();
        }
        else if (e.PropertyName == nameof(LedDevice.LedProfiles))
        {
            OnPropertyChanged(nameof(LedProfiles));
        }
    }

    private void SubscribeToProfileEffects()
    {
        // Unsubscribe from old profile's effects
        UnsubscribeFromProfileEffects();

        // Subscribe to new profile's effects
        if (SelectedLedProfile?.LedEffects != null)
        {
            // Remembered so UnsubscribeFromProfileEffects later detaches from this same instance.
            _currentProfile = SelectedLedProfile;
            _currentProfile.LedEffects.CollectionChanged += LedEffects_CollectionChanged;
            
            // Subscribe to each effect's property changes
            foreach (var effect in _currentProfile.LedEffects)
            {
                // Only effects present now are covered here; effects added later get the handler
                // in LedEffects_CollectionChanged.
                effect.PropertyChanged += LedEffect_PropertyChanged;
            }
        }
        
        // Always restore the dirty flag for the newly selected profile
        if (SelectedLedProfile != null && _profileDirtyStates.TryGetValue(SelectedLedProfile.Name, out bool wasDirty))
        {
            _isDirty = wasDirty;
            UpdateNotSavedVisibility();
        }
        else
        {
            ClearDirtyFlag();
        }
    }

    private void UnsubscribeFromProfileEffects()
    {
        if (_currentProfile?.LedEffects != null)
        {
            _currentProfile.LedEffects.CollectionChanged -= LedEffects_CollectionChanged;
            
            // Unsubscribe from each effect's property changes
            foreach (var effect in _currentProfile.LedEffects)
            {
                effect.PropertyChanged -= LedEffect_PropertyChanged;
            }
        }
        // Set to null even when nothing was subscribed, so a second call does nothing.
        _currentProfile = null;
    }

    private void LedEffects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Refresh the filtered view when effects are added/removed
        OnPropertyChanged(nameof(FilteredLedEffects));
        
        // Subscribe/unsubscribe from effect property changes
        if (e.NewItems != null)
        {
            // NewItems and OldItems hold the added and removed effects for Add, Remove and
            // Replace; each item is cast to LedEffect.
            foreach (LedEffect effect in e.NewItems)
            {
                effect.PropertyChanged += LedEffect_PropertyChanged;
            }
        }
        
        if (e.OldItems != null)
        {
            foreach (LedEffect effect in e.OldItems)
            {
                effect.PropertyChanged -= LedEffect_PropertyChanged;
            }
        }
        
        // Mark as dirty when effects collection changes
        SetDirtyFlag();
    }

    private void LedEffect_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Ignore UI-only property changes (Editing is only for UI state, not LED rendering)
        if (e.PropertyName == nameof(LedEffect.Editing))
        {
            // Don't mark as dirty or trigger any updates - this is purely UI state
            return;
        }
        
        // When an effect's Page changes, refresh the filtered list asynchronously
        if (e.PropertyName == nameof(LedEffect.Page))
        {
            // BeginInvoke puts the refresh in the dispatcher queue, so the list is rebuilt after
            // the current property change has finished, not in the middle of it.
            Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(FilteredLedEffects))));
        }

        // Mark as dirty when a property changes
        SetDirtyFlag();
    }

    /// <summary>
    /// Force a refresh of the effects list display
    /// Called when effects are imported directly into the device
    /// </summary>
    public void RefreshEffectsList()
    {
        // Notify UI that FilteredLedEffects should be re-evaluated
        OnPropertyChanged(nameof(FilteredLedEffects));
    }

    private void BrightnessSlider_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Slider slider)
        {
            // Find the Track and its repeat buttons
            var track = FindVisualChild<System.Windows.Controls.Primitives.Track>(slider);
            if (track != null)
            {
                // Handle mouse down on repeat buttons to jump to position
                if (track.DecreaseRepeatButton != null)
                {
                    // Preview handlers run before the repeat button's own handling; setting
                    // Handled replaces the usual step-by-step movement with a jump to the point
                    // clicked.
                    track.DecreaseRepeatButton.PreviewMouseLeftButtonDown += (s, args) =>
                    {
                        JumpToMousePosition(slider, track, args);
                        args.Handled = true;
                    };
                }

                if (track.IncreaseRepeatButton != null)
                {
                    track.IncreaseRepeatButton.PreviewMouseLeftButtonDown += (s, args) =>
                    {
                        JumpToMousePosition(slider, track, args);
                        args.Handled = true;
                    };
                }
            }
        }
    }

    private void BrightnessSlider_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is Slider slider)
        {
            // Scroll up = increase, scroll down = decrease
            double delta = e.Delta > 0 ? 1 : -1;
            double newValue = slider.Value + delta;

            // Clamp to slider bounds
            if (newValue < slider.Minimum)
                newValue = slider.Minimum;
            if (newValue > slider.Maximum)
                newValue = slider.Maximum;

            slider.Value = newValue;
            
            // Manually update the source binding
            var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
            // UpdateSource writes the value to the bound Brightness property, whose setter writes
            // the device and marks the profile dirty.
            bindingExpression?.UpdateSource();
            
            OnPropertyChanged(nameof(Brightness));
            
            // Marking the event handled keeps the wheel from also scrolling a parent.
            e.Handled = true;
        }
    }

    private void JumpToMousePosition(Slider slider, System.Windows.Controls.Primitives.Track track, MouseButtonEventArgs e)
    {
        // Get mouse position relative to track
        var mousePosition = e.GetPosition(track);
        
        // Calculate value based on mouse position
        double value = track.ValueFromPoint(mousePosition);
        
        // Snap to tick if enabled
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            // Math.Round rounds halves to even by default. For example, with TickFrequency 5, 12.5
            // gives 2.5, which rounds to 2, so the value is 10; 12.6 gives 15.
            value = Math.Round(value / slider.TickFrequency) * slider.TickFrequency;
        }
        
        // Clamp to min/max
        if (value < slider.Minimum) value = slider.Minimum;
        // Clamping comes after snapping, since rounding to a tick can land outside the minimum or
        // maximum.
        if (value > slider.Maximum) value = slider.Maximum;
        
        slider.Value = value;
        
        // Manually update the source binding
        var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
        // As in the wheel handler, the source is written at once instead of waiting for the
        // binding.
        bindingExpression?.UpdateSource();
        
        OnPropertyChanged(nameof(Brightness));
    }

    private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first pre-order: it returns the first matching node, and null when nothing
        // matches.
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T result)
            {
                return result;
            }

            var childResult = FindVisualChild<T>(child);
            if (childResult != null)
            {
                return childResult;
            }
        }

        return null;
    }

    private void TrashBin_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Passes no arguments, so the controller method must take no parameters.
        InvokeControllerMethod("ResetTrashBinFromMouseLeave");
    }

    #endregion
}
