/*
 * WPF code-behind for a control that edits a FlagWaveEffect held in its DataContext. It turns the
 * effect's condition into a chosen property, an operator and a value, and back again. On load it
 * parses the effect's existing Binding string into those choices. Each later user change rebuilds
 * Binding and Expression through UpdateExpressionBinding. While the control is loaded it listens
 * to the effect, and when the pattern or a colour changes it previews the colours on the LED
 * device of the nearest ILedControl ancestor. The two colour pickers write their results straight
 * to the effect.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Hardware;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.LedEffects
{
    public partial class FlagWaveEffectView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The one effect whose PropertyChanged is hooked right now; null before the first load and
        /// after unload.
        /// </summary>
        private FlagWaveEffect _subscribedEffect;

        // Add property to expose available properties for XAML binding
        public List<PropertyInfo> AvailableProperties { get; }
        
        /// <summary>
        /// Backing fields for the bindable properties below. The Loaded handler writes these fields
        /// directly, so parsing an existing binding does not go through the setters that would
        /// rebuild it.
        /// </summary>
        private PropertyInfo _selectedProperty;
        private List<string> _availableOperators;
        private string _selectedOperator;
        private List<KeyValuePair<int, string>> _predefinedValuesList;
        private int? _selectedPredefinedValue;
        
        // Comparison operators for numeric properties (>, <, =, >=, <=).
        public List<string> NumericOperators { get; } = new List<string>
        {
            ">", "<", "=", ">=", "<="
        };

        // Boolean has no comparison operators -- a single True/False dropdown
        // is enough.
        public List<string> BooleanOperators { get; } = new List<string>
        {
            "True", "False"
        };

        // Wave direction options.
        public List<KeyValuePair<bool, string>> DirectionOptions { get; } = new List<KeyValuePair<bool, string>>
        {
            new KeyValuePair<bool, string>(false, "Left → Right"),
            new KeyValuePair<bool, string>(true, "Right → Left")
        };

        // Pattern options.
        public List<KeyValuePair<bool, string>> PatternOptions { get; } = new List<KeyValuePair<bool, string>>
        {
            new KeyValuePair<bool, string>(false, "Solid"),
            new KeyValuePair<bool, string>(true, "Checkered")
        };

        /// <summary>
        /// Kept as text and put into the binding string as it is, with no numeric check here; a
        /// predefined value selection overwrites it with the integer key as a string.
        /// </summary>
        private string _numericValue = "0";

        /// <summary>
        /// Fills the property list once, then ties the effect subscription to the control's Loaded
        /// and Unloaded events.
        /// </summary>
        public FlagWaveEffectView()
        {
            InitializeComponent();
            
            // Get all available properties from PropertyInfo class
            AvailableProperties = PropertyInfo.GetAllProperties();
            
            // Notify the UI that AvailableProperties has changed
            OnPropertyChanged(nameof(AvailableProperties));

            Loaded += FlagWaveEffectView_Loaded;
            Unloaded += FlagWaveEffectView_Unloaded;
        }

        /// <summary>
        /// Idempotent: passing the effect already hooked does nothing, so a repeated Loaded adds no
        /// duplicate handler. Any previous effect is unhooked before the new one is hooked, and
        /// passing null only unhooks.
        /// </summary>
        private void SubscribeEffect(FlagWaveEffect effect)
        {
            if (ReferenceEquals(_subscribedEffect, effect)) return;
            if (_subscribedEffect != null) _subscribedEffect.PropertyChanged -= Effect_PropertyChanged;
            _subscribedEffect = effect;
            if (_subscribedEffect != null) _subscribedEffect.PropertyChanged += Effect_PropertyChanged;
        }

        /// <summary>
        /// Unhooks the effect so its changes no longer repaint the device through a control that is
        /// off screen.
        /// </summary>
        private void FlagWaveEffectView_Unloaded(object sender, RoutedEventArgs e)
        {
            SubscribeEffect(null);
        }

        // Re-paint the device image when the pattern or a colour of the effect
        // changes, only while the effect is being edited.
        private void Effect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the pattern and the two colours trigger a repaint; every other property change
            // of the effect is ignored.
            if (e.PropertyName == nameof(FlagWaveEffect.Checkered) ||
                e.PropertyName == nameof(FlagWaveEffect.FlagColor) ||
                e.PropertyName == nameof(FlagWaveEffect.SecondColor))
            {
                RefreshDeviceImage(sender as FlagWaveEffect);
            }
        }

        // Walk up the visual tree for the parent control that owns the LED
        // device, then preview the current effect colours on it.
        private void RefreshDeviceImage(FlagWaveEffect effect)
        {
            // No preview unless the effect is being edited, and nothing when the sender is not a
            // FlagWaveEffect.
            if (effect == null || !effect.Editing) return;

            DependencyObject parent = this;
            // Starts at this control itself and climbs until an ILedControl is found; at the root
            // GetParent returns null, the device stays null and the method returns.
            while (parent != null && !(parent is ILedControl))
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);

            LedDevice device = (parent as ILedControl)?.GetLedDevice();
            if (device == null) return;

            device.BlockLeds();
            // Shows the effect's TargetColours as a preview, passing null as the second argument.
            device.ShowPreview(effect.TargetColours, null);
        }

        private void FlagWaveEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext is read only at load time; the effect found here is the one hooked for
            // change events.
            FlagWaveEffect flagWaveEffect = DataContext as FlagWaveEffect;
            SubscribeEffect(flagWaveEffect);
            // A null or empty binding leaves every selection at its default.
            if (flagWaveEffect != null && !string.IsNullOrEmpty(flagWaveEffect.Binding))
            {
                // Parse the binding to set the UI controls
                string binding = flagWaveEffect.Binding;
                
                // Do not try to parse the alwaysOn bindings
                if (binding.Contains("alwaysOn"))
                    return;
                
                // Extract property name between [dd. and ]
                int startIndex = binding.IndexOf("[dd.");
                // The closing bracket is searched from the marker onwards. For "[dd.Speed] >=
                // 120", startIndex is 0, endIndex is 9, the property name becomes "Speed" and the
                // remaining text is ">= 120".
                int endIndex = startIndex >= 0 ? binding.IndexOf("]", startIndex) : -1;
                // Without the "[dd." marker or a following "]", the UI stays unselected.
                if (startIndex >= 0 && endIndex > startIndex)
                {
                    string fullProperty = binding.Substring(startIndex, endIndex - startIndex + 1);
                    string propertyName = fullProperty.Replace("[dd.", "").Replace("]", "");
                    
                    // Find and select the property
                    _selectedProperty = AvailableProperties.Find(p => p.RealPropertyName == propertyName);
                    
                    // A name that matches no RealPropertyName leaves the selection null and skips
                    // the rest of the parse.
                    if (_selectedProperty != null)
                    {
                        bool isBoolProperty = (_selectedProperty.DataType == "bool");

                        // Set available operators FIRST
                        AvailableOperators = isBoolProperty ? BooleanOperators : NumericOperators;

                        // Get the remaining part of the expression
                        string remaining = binding.Substring(endIndex + 1).Trim();

                        // For "[dd.InPit] == False", or a binding that starts with "!", the
                        // operator becomes "False". For "[dd.InPit] == True", or a bare
                        // "[dd.InPit]", it becomes "True".
                        if (isBoolProperty)
                        {
                            // A comparison against False (or != True), or a leading
                            // negation, selects False; anything else selects True.
                            bool falsy = remaining.Contains("== False") || remaining.Contains("==False")
                                       || remaining.Contains("!= True") || remaining.Contains("!=True");
                            bool negated = binding.StartsWith("!");

                            if (falsy || negated)
                            {
                                _selectedOperator = "False";
                            }
                            else
                            {
                                _selectedOperator = "True";
                            }
                        }
                        else if (!string.IsNullOrEmpty(remaining))
                        {
                            // Parse the operator (check bigger operators first)
                            if (remaining.StartsWith(">="))
                            {
                                // Two-character operators are tested before their one-character
                                // prefixes. Otherwise ">= 120" would match ">" and leave "= 120"
                                // as the value.
                                _selectedOperator = ">=";
                                _numericValue = remaining.Substring(2).Trim();
                            }
                            else if (remaining.StartsWith("<="))
                            {
                                _selectedOperator = "<=";
                                _numericValue = remaining.Substring(2).Trim();
                            }
                            else if (remaining.StartsWith(">"))
                            {
                                _selectedOperator = ">";
                                _numericValue = remaining.Substring(1).Trim();
                            }
                            else if (remaining.StartsWith("<"))
                            {
                                _selectedOperator = "<";
                                _numericValue = remaining.Substring(1).Trim();
                            }
                            else if (remaining.StartsWith("==") || remaining.StartsWith("="))
                            {
                                // Accepts both "==" and the single "=" that
                                // UpdateExpressionBinding writes for the "=" operator. Remaining
                                // text that starts with none of these leaves the operator and
                                // value unchanged.
                                _selectedOperator = "=";
                                _numericValue = remaining.StartsWith("==") ? 
                                    remaining.Substring(2).Trim() : remaining.Substring(1).Trim();
                            }
                        }
                        else
                        {
                            // No operator found, set defaults
                            _selectedOperator = isBoolProperty ? "True" : ">";
                            // Reached when nothing follows the closing bracket, e.g. "[dd.Speed]",
                            // which gives operator ">" and value "0".
                            _numericValue = "0";
                        }

                        // For properties with a fixed set of values, the parsed number selects the
                        // matching item. A value that does not parse as an integer leaves the item
                        // selection as it was, and the operator combo is hidden.
                        if (_selectedProperty.HasPredefinedValues)
                        {
                            PredefinedValuesList = _selectedProperty.PredefinedValues.ToList();
                            int parsedValue;
                            if (int.TryParse(_numericValue, out parsedValue))
                            {
                                _selectedPredefinedValue = parsedValue;
                                OnPropertyChanged(nameof(SelectedPredefinedValue));
                            }
                            UpdateControlVisibility(true, true);
                        }

                        // Now notify property changes
                        OnPropertyChanged(nameof(SelectedProperty));
                        OnPropertyChanged(nameof(SelectedOperator));
                        OnPropertyChanged(nameof(NumericValue));
                    }
                }
            }
        }

        /// <summary>
        /// Opens the modal colour picker over the main window, seeded with the current colour. Only
        /// a true dialog result writes FlagColor, the change Effect_PropertyChanged listens for to
        /// repaint the preview.
        /// </summary>
        private void ColorPicker_Click(object sender, MouseButtonEventArgs e)
        {
            var flagWaveEffect = DataContext as FlagWaveEffect;
            if (flagWaveEffect == null) return;

            var picker = new Modals_ColorPicker();
            picker.SelectedColor = flagWaveEffect.FlagColor;
            picker.Owner = Application.Current.MainWindow;

            if (picker.ShowDialog() == true)
            {
                flagWaveEffect.FlagColor = picker.SelectedColor;
            }
        }

        /// <summary>
        /// Same flow as the first picker, but it reads and writes SecondColor.
        /// </summary>
        private void SecondColorPicker_Click(object sender, MouseButtonEventArgs e)
        {
            var flagWaveEffect = DataContext as FlagWaveEffect;
            if (flagWaveEffect == null) return;

            var picker = new Modals_ColorPicker();
            picker.SelectedColor = flagWaveEffect.SecondColor;
            picker.Owner = Application.Current.MainWindow;

            if (picker.ShowDialog() == true)
            {
                flagWaveEffect.SecondColor = picker.SelectedColor;
            }
        }

        /// <summary>
        /// Choosing a new property resets the operator list and value choice for its type, then
        /// rebuilds the binding. For a predefined-value property the sequence runs as follows.
        /// SelectedOperator first takes "&gt;" and writes an interim binding. The first item's key
        /// then rewrites it. Finally the operator is forced to "=" and the rebuild below writes,
        /// for example, "[dd.Gear] = 1".
        /// </summary>
        public PropertyInfo SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                if (_selectedProperty != value)
                {
                    _selectedProperty = value;
                    OnPropertyChanged(nameof(SelectedProperty));
                    
                    // Update available operators based on the selected property
                    if (value != null)
                    {
                        // Bool properties carry a True/False value; everything else
                        // uses the numeric comparison operators.
                        bool isBoolProperty = (value.DataType == "bool");
                        AvailableOperators = isBoolProperty ? BooleanOperators : NumericOperators;
                        // The SelectedOperator setter already rebuilds the binding, so
                        // intermediate bindings are written before the final one.
                        SelectedOperator = AvailableOperators.FirstOrDefault();
                        
                        if (value.HasPredefinedValues)
                        {
                            PredefinedValuesList = value.PredefinedValues.ToList();
                            if (PredefinedValuesList.Count > 0)
                            {
                                // Set the first predefined value as selected by default
                                SelectedPredefinedValue = PredefinedValuesList[0].Key;
                            }
                            
                            // Set the operator to "=" by default for predefined values
                            _selectedOperator = "=";
                            // The field is set directly, so no extra rebuild happens here; the
                            // rebuild at the end of the setter picks up "=".
                            OnPropertyChanged(nameof(SelectedOperator));
                            
                            // Update UI visibility
                            UpdateControlVisibility(true, true);
                        }
                        else
                        {
                            PredefinedValuesList = null;
                            SelectedPredefinedValue = null;
                            UpdateControlVisibility(false, false);
                        }
                    }
                    else
                    {
                        // With no property selected the rebuild at the end does nothing, so the
                        // effect keeps its last binding.
                        AvailableOperators = new List<string>();
                        SelectedOperator = null;
                        PredefinedValuesList = null;
                        SelectedPredefinedValue = null;
                    }

                    // Runs once after the operator and value state are settled for the new
                    // property.
                    UpdateExpressionBinding();
                }
            }
        }

        public List<string> AvailableOperators
        {
            get => _availableOperators;
            set
            {
                // Compared by reference, so assigning the same list instance raises no
                // notification.
                if (_availableOperators != value)
                {
                    _availableOperators = value;
                    OnPropertyChanged(nameof(AvailableOperators));
                }
            }
        }

        public string SelectedOperator
        {
            get => _selectedOperator;
            set
            {
                if (_selectedOperator != value)
                {
                    _selectedOperator = value;
                    OnPropertyChanged(nameof(SelectedOperator));
                    // Every operator change rewrites Binding and Expression on the effect.
                    UpdateExpressionBinding();
                }
            }
        }

        public string NumericValue
        {
            get => _numericValue;
            set
            {
                if (_numericValue != value)
                {
                    _numericValue = value;
                    OnPropertyChanged(nameof(NumericValue));
                    // Rebuilt on every change, so each keystroke that reaches this setter produces
                    // a new binding string.
                    UpdateExpressionBinding();
                }
            }
        }

        public List<KeyValuePair<int, string>> PredefinedValuesList
        {
            get => _predefinedValuesList;
            set
            {
                if (_predefinedValuesList != value)
                {
                    _predefinedValuesList = value;
                    OnPropertyChanged(nameof(PredefinedValuesList));
                }
            }
        }

        public int? SelectedPredefinedValue
        {
            get => _selectedPredefinedValue;
            set
            {
                // Setting null only clears the selection; it leaves the numeric value and the
                // binding untouched.
                if (_selectedPredefinedValue != value)
                {
                    _selectedPredefinedValue = value;
                    OnPropertyChanged(nameof(SelectedPredefinedValue));
                    
                    if (value.HasValue)
                    {
                        // Update numeric value to the selected predefined value
                        _numericValue = value.Value.ToString();
                        OnPropertyChanged(nameof(NumericValue));
                        UpdateExpressionBinding();
                    }
                }
            }
        }

        /// <summary>
        /// Looks the controls up by their XAML names; if any of the three is missing, nothing
        /// changes. Every call in this control passes true for hideOperator when showing the
        /// predefined combo.
        /// </summary>
        private void UpdateControlVisibility(bool showPredefinedCombo, bool hideOperator = false)
        {
            var numericTextBox = FindName("NumericTextBox") as TextBox;
            var predefinedCombo = FindName("PredefinedValueComboBox") as ComboBox;
            var operatorCombo = FindName("OperatorComboBox") as ComboBox;
            
            if (numericTextBox != null && predefinedCombo != null && operatorCombo != null)
            {
                if (showPredefinedCombo)
                {
                    // Show predefined values combo instead of numeric textbox
                    numericTextBox.Visibility = Visibility.Collapsed;
                    predefinedCombo.Visibility = Visibility.Visible;
                    
                    // Ensure proper layout update
                    predefinedCombo.ApplyTemplate();
                    // ApplyTemplate and UpdateLayout make the newly visible combo build its
                    // template and measure at once instead of on the next layout pass.
                    predefinedCombo.UpdateLayout();
                    
                    // For components with predefined values, completely hide the operator
                    operatorCombo.Visibility = hideOperator ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    // Show numeric textbox for non-bool properties
                    numericTextBox.Visibility = (_selectedProperty != null && _selectedProperty.DataType != "bool") ? 
                        Visibility.Visible : Visibility.Collapsed;
                    predefinedCombo.Visibility = Visibility.Collapsed;
                    operatorCombo.Visibility = Visibility.Visible;
                }
            }
        }
        

        /// <summary>
        /// Writes nothing until both a property and an operator are chosen and the DataContext is
        /// an LedEffect. For property "Speed", operator "&gt;=" and value "120" it produces
        /// "[dd.Speed] &gt;= 120". That string is the same shape the Loaded parser reads back.
        /// </summary>
        private void UpdateExpressionBinding()
        {
            if (_selectedProperty != null && _selectedOperator != null)
            {
                var effect = DataContext as LedEffect;
                if (effect != null)
                {
                    // Format: [dd.PropertyName] operator value
                    string binding = $"[dd.{_selectedProperty.RealPropertyName}]";
                    
                    // Boolean properties compare against True or False.
                    if (_selectedProperty.DataType == "bool")
                    {
                        // "True" gives " == True" and any other operator text gives " == False";
                        // the load parser maps both forms back to the same selection.
                        binding += _selectedOperator == "True" ? " == True" : " == False";
                    }
                    else
                    {
                        // Numeric properties: compare against the typed value.
                        binding += $" {_selectedOperator} {_numericValue}";
                    }
                    
                    // Binding is stored before Expression, which is the result of
                    // LedBindings.EvaluateExpression on the same string.
                    effect.Binding = binding;
                    effect.Expression = LedBindings.EvaluateExpression(binding);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller in this control passes the property name through nameof, so the caller-name
        /// default is not relied on.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
} 
