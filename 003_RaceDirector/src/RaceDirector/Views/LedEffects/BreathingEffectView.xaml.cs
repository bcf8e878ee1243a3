/*
 * Lets the user edit a breathing LED effect's timing and the condition that turns it on. Frequency
 * and Exponent are copied into the effect's private fields by reflection. The condition is stored
 * on the effect as a text Binding plus a compiled Expression. When the control loads, it reads the
 * effect's existing fields and Binding string back into the selection state. After that, any
 * change to the property, operator, numeric value or predefined value goes through
 * UpdateExpressionBinding, which rebuilds both the Binding and the Expression from the current
 * selection.
 */
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.LedEffects
{
    public partial class BreathingEffectView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Every selectable property comes from PropertyInfo.GetAllProperties once, in the
        /// constructor; Loaded and SelectedProperty both look up entries in this list.
        /// </summary>
        public List<PropertyInfo> AvailableProperties { get; }

        /// <summary>
        /// Backing fields for the selection state. Loaded writes these directly instead of going
        /// through the setters, because every setter rebuilds the effect's Binding.
        /// </summary>
        private PropertyInfo _selectedProperty;
        private List<string> _availableOperators;
        private string _selectedOperator;
        private List<KeyValuePair<int, string>> _predefinedValuesList;
        private int? _selectedPredefinedValue;

        /// <summary>
        /// Defaults stay in place when the effect's own stored frequency or exponent is zero or
        /// negative, since Loaded copies only values above zero.
        /// </summary>
        private int _frequency = 500;
        private double _exponent = 1.0;

        public int Frequency
        {
            get => _frequency;
            set
            {
                // Negative values and unchanged values are ignored. Zero is accepted here,
                // although Loaded will not copy a stored zero back in.
                if (_frequency != value && value >= 0)
                {
                    _frequency = value;
                    OnPropertyChanged(nameof(Frequency));
                    
                    if (DataContext is BreathingEffect breathing)
                    {
                        // The value goes into the effect's non-public instance field named
                        // "frequency". If no such field exists, only the view's copy changes.
                        var field = breathing.GetType().GetField("frequency",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance);
                        if (field != null)
                        {
                            field.SetValue(breathing, _frequency);
                        }
                    }
                }
            }
        }

        public double Exponent
        {
            get => _exponent;
            set
            {
                // Same guard as Frequency: a negative exponent is rejected and an unchanged one
                // does nothing.
                if (_exponent != value && value >= 0)
                {
                    _exponent = value;
                    OnPropertyChanged(nameof(Exponent));
                    
                    // The exponent is mirrored into the effect's non-public "exponent" field; a
                    // missing field leaves the effect untouched.
                    if (DataContext is BreathingEffect breathing)
                    {
                        var field = breathing.GetType().GetField("exponent",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance);
                        if (field != null)
                        {
                            field.SetValue(breathing, _exponent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The numeric list offers "=", while parsing in Loaded accepts both "=" and "==". The
        /// boolean list holds the two target values rather than comparison operators.
        /// </summary>
        public List<string> NumericOperators { get; } = new List<string> { ">", "<", "=", ">=", "<=" };
        public List<string> BooleanOperators { get; } = new List<string> { "True", "False" };

        // Track the current numeric value
        private string _numericValue = "0";

        public BreathingEffectView()
        {
            InitializeComponent();
            // Notifies bindings of the property list, which is filled only here.
            AvailableProperties = PropertyInfo.GetAllProperties();
            OnPropertyChanged(nameof(AvailableProperties));

            // Reading from the effect is deferred to Loaded because DataContext is not yet known
            // in the constructor.
            Loaded += BreathingEffectView_Loaded;
        }

        private void BreathingEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            // Effect state is read once, on load, and only when the DataContext is a
            // BreathingEffect.
            if (DataContext is BreathingEffect breathing)
            {
                // Initialize timing values
                var frequencyField = breathing.GetType().GetField("frequency",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                if (frequencyField != null)
                {
                    var value = (int)frequencyField.GetValue(breathing);
                    // A stored value of 0 or less keeps the default of 500. The change
                    // notification below is still raised so the field shows whatever Frequency
                    // holds.
                    if (value > 0)
                    {
                        Frequency = value;
                    }
                    // Raised unconditionally because the setter stays silent when the value equals
                    // the current one.
                    OnPropertyChanged(nameof(Frequency));
                }

                var exponentField = breathing.GetType().GetField("exponent",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                if (exponentField != null)
                {
                    var value = (double)exponentField.GetValue(breathing);
                    if (value > 0)
                    {
                        Exponent = value;
                    }
                    OnPropertyChanged(nameof(Exponent));
                }

                // Parse existing binding expression
                if (!string.IsNullOrEmpty(breathing.Binding))
                {
                    var bindingStr = breathing.Binding;
                    // Only the first "[dd." token is used, together with the first "]" after it; a
                    // string without both selects nothing.
                    var propStart = bindingStr.IndexOf("[dd.");
                    var propEnd = propStart >= 0 ? bindingStr.IndexOf("]", propStart) : -1;
                    
                    if (propStart >= 0 && propEnd > propStart)
                    {
                        // For example, "[dd.Gear] >= 3" gives propStart 0 and propEnd 8, so the
                        // substring is "[dd.Gear]", the name is "Gear" and the remaining text is
                        // ">= 3".
                        var propString = bindingStr.Substring(propStart, propEnd - propStart + 1);
                        var propertyName = propString.Replace("[dd.", "").Replace("]", "");
                        
                        // Find and select the matching property
                        _selectedProperty = AvailableProperties.Find(p => p.RealPropertyName == propertyName);
                        // A name that matches no entry in AvailableProperties leaves the selection
                        // empty and raises no notifications.
                        if (_selectedProperty != null)
                        {
                            // Set operators list based on data type
                            var isBoolean = _selectedProperty.DataType == "bool";
                            // Set through the property so the operator list notifies the UI, but
                            // without choosing an operator as the SelectedProperty setter would.
                            AvailableOperators = isBoolean ? BooleanOperators : NumericOperators;

                            // Parse the rest of the expression for operator and value
                            var remainingExpr = bindingStr.Substring(propEnd + 1).Trim();
                            
                            // In boolean mode, "False" is chosen for an explicit "== False" or "!=
                            // True", or when the whole Binding starts with "!". Anything else,
                            // including a bare "[dd.X]", reads as "True".
                            if (isBoolean)
                            {
                                if (remainingExpr.Contains("== False") || remainingExpr.Contains("==False") ||
                                    remainingExpr.Contains("!= True") || remainingExpr.Contains("!=True") ||
                                    bindingStr.StartsWith("!"))
                                {
                                    _selectedOperator = "False";
                                }
                                else
                                {
                                    _selectedOperator = "True";
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(remainingExpr))
                                {
                                    // Two-character operators are tested before ">" and "<".
                                    // Otherwise ">= 3" would match ">" and leave "= 3" as the
                                    // value.
                                    if (remainingExpr.StartsWith(">="))
                                    {
                                        _selectedOperator = ">=";
                                        _numericValue = remainingExpr.Substring(2).Trim();
                                    }
                                    else if (remainingExpr.StartsWith("<="))
                                    {
                                        _selectedOperator = "<=";
                                        _numericValue = remainingExpr.Substring(2).Trim();
                                    }
                                    else if (remainingExpr.StartsWith(">"))
                                    {
                                        _selectedOperator = ">";
                                        _numericValue = remainingExpr.Substring(1).Trim();
                                    }
                                    else if (remainingExpr.StartsWith("<"))
                                    {
                                        _selectedOperator = "<";
                                        _numericValue = remainingExpr.Substring(1).Trim();
                                    }
                                    else if (remainingExpr.StartsWith("==") || remainingExpr.StartsWith("="))
                                    {
                                        // "==" is checked before "=" so that both "== 5" and "= 5"
                                        // give the value "5". Text that starts with no known
                                        // operator leaves the operator unchanged and the value at
                                        // "0".
                                        _selectedOperator = "=";
                                        _numericValue = remainingExpr.StartsWith("==") ? 
                                            remainingExpr.Substring(2).Trim() : 
                                            remainingExpr.Substring(1).Trim();
                                    }
                                }
                                else
                                {
                                    // An empty remainder, as in a bare "[dd.X]", defaults to
                                    // greater than zero.
                                    _selectedOperator = ">";
                                    _numericValue = "0";
                                }
                            }

                            if (_selectedProperty.HasPredefinedValues)
                            {
                                PredefinedValuesList = _selectedProperty.PredefinedValues.ToList();
                                // The predefined selection is restored only when the parsed value
                                // is an integer. A value such as "2.5" leaves it null, while the
                                // list still shows.
                                if (int.TryParse(_numericValue, out int predefinedValue))
                                {
                                    _selectedPredefinedValue = predefinedValue;
                                    OnPropertyChanged(nameof(SelectedPredefinedValue));
                                }
                                // The operator combo is hidden here, but the parsed operator is
                                // kept rather than being forced to "=".
                                UpdateControlVisibility(true, true);
                            }

                            // Update UI properties but don't trigger new binding
                            OnPropertyChanged(nameof(SelectedProperty));
                            OnPropertyChanged(nameof(SelectedOperator));
                            OnPropertyChanged(nameof(NumericValue));
                        }
                    }
                }
            }
        }

        public PropertyInfo SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                if (_selectedProperty != value)
                {
                    _selectedProperty = value;
                    OnPropertyChanged(nameof(SelectedProperty));
                    
                    // Choosing a property resets the operator to the first one in its list. Each
                    // setter used below may already rebuild the Binding with partly updated state;
                    // the call at the end writes the final form.
                    if (value != null)
                    {
                        var isBoolean = value.DataType == "bool";
                        AvailableOperators = isBoolean ? BooleanOperators : NumericOperators;
                        SelectedOperator = AvailableOperators.FirstOrDefault();
                        
                        if (value.HasPredefinedValues)
                        {
                            PredefinedValuesList = value.PredefinedValues.ToList();
                            if (PredefinedValuesList.Count > 0)
                            {
                                // The first predefined key becomes the value, and this setter
                                // rebuilds the Binding. At that moment the operator is still the
                                // numeric default ">".
                                SelectedPredefinedValue = PredefinedValuesList[0].Key;
                            }
                            // Set operator to "=" for predefined values
                            _selectedOperator = "=";
                            // The field is written directly, so no rebuild happens here; the
                            // UpdateExpressionBinding call at the end produces "[dd.X] = key".
                            OnPropertyChanged(nameof(SelectedOperator));
                            UpdateControlVisibility(true, true); // Pass true to hide operator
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
                        AvailableOperators = new List<string>();
                        SelectedOperator = null;
                        PredefinedValuesList = null;
                        SelectedPredefinedValue = null;
                    }
                    
                    // With a null property this returns without touching the effect, so clearing
                    // the selection leaves the last Binding on the effect.
                    UpdateExpressionBinding();
                }
            }
        }

        public List<string> AvailableOperators
        {
            get => _availableOperators;
            set
            {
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
                    // Changing the operator alone regenerates the Binding with the current numeric
                    // value.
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
                    // The text is inserted into the Binding as typed and is not checked as a
                    // number here.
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
                if (_selectedPredefinedValue != value)
                {
                    _selectedPredefinedValue = value;
                    OnPropertyChanged(nameof(SelectedPredefinedValue));
                    
                    // Clearing the selection to null leaves NumericValue and the Binding as they
                    // were. Choosing a key turns it into the numeric text, for example 4 becomes
                    // "4".
                    if (value.HasValue)
                    {
                        // Update numeric value when predefined value is selected
                        _numericValue = value.Value.ToString();
                        OnPropertyChanged(nameof(NumericValue));
                        UpdateExpressionBinding();
                    }
                }
            }
        }

        /// <summary>
        /// Switches between the free-text value box and the predefined-value combo, and optionally
        /// hides the operator combo.
        /// </summary>
        private void UpdateControlVisibility(bool showPredefinedCombo, bool hideOperator = false)
        {
            var numericTextBox = FindName("NumericTextBox") as TextBox;
            var predefinedCombo = FindName("PredefinedValueComboBox") as ComboBox;
            var operatorCombo = FindName("OperatorComboBox") as ComboBox;

            // If any of the three named controls cannot be found, visibility is left unchanged.
            if (numericTextBox != null && predefinedCombo != null && operatorCombo != null)
            {
                if (showPredefinedCombo)
                {
                    numericTextBox.Visibility = Visibility.Collapsed;
                    predefinedCombo.Visibility = Visibility.Visible;
                    // Builds the combo's template and runs a layout pass straight away, rather
                    // than waiting for the next layout cycle after it becomes visible.
                    predefinedCombo.ApplyTemplate();
                    predefinedCombo.UpdateLayout();
                    operatorCombo.Visibility = hideOperator ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    // The text box shows only for a selected non-boolean property. Boolean
                    // properties use the operator combo alone, whose "True"/"False" entries act as
                    // the value.
                    numericTextBox.Visibility = _selectedProperty != null && _selectedProperty.DataType != "bool" ? 
                        Visibility.Visible : Visibility.Collapsed;
                    predefinedCombo.Visibility = Visibility.Collapsed;
                    operatorCombo.Visibility = Visibility.Visible;
                }
            }
        }

        private void UpdateExpressionBinding()
        {
            // Nothing is written until both a property and an operator are chosen and the
            // DataContext is a LedEffect.
            if (_selectedProperty != null && _selectedOperator != null &&
                DataContext is LedEffect effect)
            {
                var propertyPart = $"[dd.{_selectedProperty.RealPropertyName}]";
                string bindingStr;

                if (_selectedProperty.DataType == "bool")
                {
                    // A boolean always becomes an equality test, for example "[dd.X] == False"
                    // when "False" is selected.
                    bindingStr = _selectedOperator == "True" ? 
                        $"{propertyPart} == True" : 
                        $"{propertyPart} == False";
                }
                else
                {
                    // For a numeric property this gives, for example, "[dd.Gear] >= 3"; the "="
                    // operator gives "[dd.Gear] = 3".
                    bindingStr = $"{propertyPart} {_selectedOperator} {_numericValue}";
                }

                // The text form is what Loaded parses the next time the view opens, so this format
                // and that parser have to stay in step.
                effect.Binding = bindingStr;
                // The compiled expression is stored alongside the text, so the two are always
                // replaced together.
                effect.Expression = LedBindings.EvaluateExpression(bindingStr);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When no name is passed, CallerMemberName supplies the caller's name; every call in this
        /// class passes a name explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OpenHelp(object sender, RoutedEventArgs e)
        {
            // Builds a help dialog on demand with a fixed title, size and text. FindResource
            // throws if the "FontStyleDark" style is missing.
            var popup = new RaceDirector.Views.popups.popup();
            popup.popupTitle.Text = "Breathing Effect";
            popup.popupContainer.Width = 600;
            popup.popupContainer.Height = 450;
            popup.popupContent.Children.Add(new TextBlock
            {
                Text = "Creates a smooth \"breathing\" animation where LEDs gradually fade in and out, like gentle breathing.\n\n" +
                       "Frequency (milliseconds)\n" +
                       "Controls how fast the breathing cycle is:\n" +
                       "• Lower values = faster breathing (e.g., 1000ms = quick breath every second)\n" +
                       "• Higher values = slower breathing (e.g., 4000ms = slow, relaxed breath every 4 seconds)\n\n" +
                       "Exponent\n" +
                       "Controls the shape of the breathing curve:\n" +
                       "• 1.0 = Linear fade (steady, even breathing)\n" +
                       "• Less than 1.0 (e.g., 0.5) = Quick fade in/out with long pause (sharp inhale/exhale)\n" +
                       "• Greater than 1.0 (e.g., 2.0) = Slow fade in/out with short pause (gentle, smooth breathing)\n\n" +
                       "Examples:\n" +
                       "• For a calm, relaxed effect: Frequency = 3000ms, Exponent = 2.0\n" +
                       "• For an alert, active effect: Frequency = 1000ms, Exponent = 0.5\n" +
                       "• For natural breathing: Frequency = 2000ms, Exponent = 1.5\n\n" +
                       "The effect fades between black (off) and your chosen LED colors in a continuous loop.",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource("FontStyleDark")
            });
            // Owned by the main window and shown modally, so this call blocks until the dialog
            // closes.
            popup.Owner = Application.Current.MainWindow;
            popup.ShowDialog();
        }
    }
}
