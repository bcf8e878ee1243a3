/*
 * Edits a StaticEffect's blink frequency and triggering condition from a WPF user control.
 * Blinking is stored by reflection in the effect's public int field "Frequency", where 0 means
 * steady and a positive value is the blink interval; the view remembers the last interval so that
 * switching blinking back on restores it. The condition is a Binding string of the form "[dd.Name]
 * op value". The Loaded handler parses it back into property, operator and value, and the setters
 * rebuild it and compile it through LedBindings.EvaluateExpression whenever the selection changes.
 * Properties with predefined values swap the free-text value box for a combo box of keys and fix
 * the operator to "=".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;

using RaceDirector.Views.popups;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using PropertyInfo = RaceDirector.Classes.PropertyInfo;

namespace RaceDirector.Views.LedEffects
{
    public partial class StaticEffectView : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Mirrors whether the effect's Frequency is above zero. Loaded sets it directly so that
        /// reading the effect does not write back to it.
        /// </summary>
        private bool _isBlinking = false;
        private PropertyInfo _selectedProperty;
        private List<string> _availableOperators;
        private string _selectedOperator;

        /// <summary>
        /// Key/label pairs taken from the selected property's PredefinedValues; null when the
        /// property has none.
        /// </summary>
        private List<KeyValuePair<int, string>> _predefinedValuesList;
        /// <summary>
        /// A key from that list, or null; a non-null value is mirrored into _numericValue.
        /// </summary>
        private int? _selectedPredefinedValue;

        public List<PropertyInfo> AvailableProperties { get; }

        /// <summary>
        /// Turning blinking off stores 0 in Frequency. Turning it on restores _blinkFrequency only
        /// when the field is 0, so an interval already in the effect is kept. The field is unboxed
        /// with an int cast, so it must be an int.
        /// </summary>
        public bool IsBlinking
        {
            get { return _isBlinking; }
            set
            {
                if (_isBlinking != value)
                {
                    _isBlinking = value;
                    OnPropertyChanged(nameof(IsBlinking));


                    if (DataContext is StaticEffect staticEffect)
                    {
                        var frequencyField = staticEffect.GetType().GetField("Frequency",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                        if (frequencyField != null)
                        {
                            if (!value)
                            {
                                frequencyField.SetValue(staticEffect, 0);
                            }
                            else if ((int)frequencyField.GetValue(staticEffect) == 0)
                            {
                                frequencyField.SetValue(staticEffect, _blinkFrequency);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Negative values are ignored. The new interval reaches the effect only while blinking;
        /// with blinking off it is only remembered, and IsBlinking writes it later.
        /// </summary>
        public int BlinkFrequency
        {
            get { return _blinkFrequency; }
            set
            {
                if (_blinkFrequency != value && value >= 0)
                {
                    _blinkFrequency = value;
                    OnPropertyChanged(nameof(BlinkFrequency));

                    if (IsBlinking && DataContext is StaticEffect staticEffect)
                    {
                        var frequencyField = staticEffect.GetType().GetField("Frequency",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                        if (frequencyField != null)
                        {
                            frequencyField.SetValue(staticEffect, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Operator lists handed out by SelectedProperty and Loaded: bool properties get the two
        /// truth values, all others get the comparison symbols.
        /// </summary>
        public List<string> NumericOperators { get; } = new List<string> { ">", "<", "=", ">=", "<=" };
        public List<string> BooleanOperators { get; } = new List<string> { "True", "False" };

        /// <summary>
        /// Interval used when blinking is switched on over a zero Frequency; Loaded replaces it
        /// with any positive stored frequency.
        /// </summary>
        private int _blinkFrequency = 500;
        /// <summary>
        /// Kept as text because it is placed verbatim into the binding string.
        /// </summary>
        private string _numericValue = "0";

        public StaticEffectView()
        {
            InitializeComponent();
            // The property catalogue is read once here; the getter-only property is never
            // reassigned afterwards.
            AvailableProperties = PropertyInfo.GetAllProperties();

            OnPropertyChanged(nameof(AvailableProperties));

            // Reading the effect waits for Loaded because DataContext may not be set yet while the
            // constructor runs.
            this.Loaded += StaticEffectView_Loaded;
        }
        /// <summary>
        /// Rebuilds the view state from the effect. Fields are written directly rather than through
        /// setters, so loading neither changes Frequency nor rewrites the Binding; notifications
        /// are raised by hand at the end of each part instead.
        /// </summary>
        private void StaticEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is StaticEffect staticEffect)
            {
                var frequencyField = staticEffect.GetType().GetField("Frequency",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (frequencyField != null)
                {
                    int frequency = (int)frequencyField.GetValue(staticEffect);
                    // A stored Frequency of 300 gives IsBlinking true and BlinkFrequency 300. A
                    // stored 0 gives IsBlinking false and keeps 500 for when blinking is switched
                    // on.
                    _isBlinking = frequency > 0;
                    if (frequency > 0)
                    {
                        _blinkFrequency = frequency;
                    }

                    OnPropertyChanged(nameof(IsBlinking));
                    OnPropertyChanged(nameof(BlinkFrequency));
                }

                // Parse the binding expression to extract property, operator, and value
                if (!string.IsNullOrEmpty(staticEffect.Binding))
                {
                    string binding = staticEffect.Binding;

                    // Find the property reference [dd.PropertyName]
                    int start = binding.IndexOf("[dd.");
                    // The search for the closing bracket starts at start, so a "]" earlier in the
                    // text is not taken. If none follows, end stays -1 and the binding is left
                    // unparsed.
                    int end = start >= 0 ? binding.IndexOf("]", start) : -1;
                    if (start >= 0 && end > start)
                    {
                        string propertyRefWithBrackets = binding.Substring(start, end - start + 1);
                        // For "[dd.Gear] >= 3" this yields "Gear".
                        string propertyName = propertyRefWithBrackets.Replace("[dd.", "").Replace("]", "");

                        // Find the property in available properties
                        _selectedProperty = AvailableProperties.Find(p => p.RealPropertyName == propertyName);

                        if (_selectedProperty != null)
                        {
                            bool isBooleanProperty = _selectedProperty.DataType == "bool";
                            // Set through the property so its change notification fires, while the
                            // SelectedProperty setter itself is bypassed.
                            AvailableOperators = isBooleanProperty ? BooleanOperators : NumericOperators;

                            if (_selectedProperty.HasPredefinedValues)
                            {
                                // ToList turns the property's predefined values into the
                                // int-key/label pairs the combo box lists.
                                PredefinedValuesList = _selectedProperty.PredefinedValues.ToList();
                            }

                            // Extract operator and value
                            // After the property reference
                            string remaining = binding.Substring(end + 1).Trim();

                            // Check for operators and their values in the expression
                            if (isBooleanProperty)
                            {
                                // A bool condition reads as False when it is compared to False,
                                // compared unequal to True, or negated by a leading "!" on the
                                // whole binding. Anything else, including no comparison at all,
                                // reads as True.
                                if (remaining.Contains("== False") || remaining.Contains("==False") ||
                                    remaining.Contains("!= True") || remaining.Contains("!=True") ||
                                    binding.StartsWith("!"))
                                {
                                    _selectedOperator = "False";
                                }
                                else
                                {
                                    _selectedOperator = "True"; // Default
                                }
                            }
                            else if (!string.IsNullOrEmpty(remaining))
                            {
                                // Two-character operators are tested before their one-character
                                // prefixes; tested the other way, ">= 3" would match ">" and leave
                                // "= 3" as the value. For "[dd.Gear] >= 3", remaining is ">= 3",
                                // which gives operator ">=" and value "3". Text starting with none
                                // of these leaves the operator and value as they were.
                                if (remaining.StartsWith(">="))
                                {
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
                                    _selectedOperator = "=";
                                    // Both "==" and "=" map to the "=" operator, so "== 2" and "=
                                    // 2" load the same way.
                                    _numericValue = remaining.StartsWith("==")
                                        ? remaining.Substring(2).Trim()
                                        : remaining.Substring(1).Trim();
                                }
                            }
                            else
                            {
                                // Default operator if none specified
                                _selectedOperator = isBooleanProperty ? "True" : ">";
                                // Only non-bool properties reach this branch, so the default above
                                // resolves to ">", and the value restarts at "0".
                                _numericValue = "0";
                            }

                            int selectedCompare;
                            // For a property with predefined values, any integer value selects
                            // that key if it exists and forces the operator to "=", whatever the
                            // binding said. For example, "[dd.Gear] > 3" loads as "=" with key 3
                            // chosen, and the operator combo is hidden.
                            if (_selectedProperty.HasPredefinedValues && int.TryParse(_numericValue, out selectedCompare))
                            {
                                if (_selectedProperty.PredefinedValues.ContainsKey(selectedCompare))
                                {
                                    _selectedPredefinedValue = selectedCompare;
                                }
                                _selectedOperator = "=";
                                UpdateControlVisibility(true, true);
                            }
                            else if (!isBooleanProperty)
                            {
                                // Numeric properties without predefined values show the text box
                                // and the operator combo; other cases that reach here leave
                                // visibility unchanged.
                                UpdateControlVisibility(false, false);
                            }

                            // Notify property changes to update UI
                            OnPropertyChanged(nameof(SelectedProperty));
                            OnPropertyChanged(nameof(SelectedOperator));
                            OnPropertyChanged(nameof(NumericValue));
                            OnPropertyChanged(nameof(PredefinedValuesList));
                            OnPropertyChanged(nameof(SelectedPredefinedValue));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The order matters. SelectedOperator first rebuilds the binding with the default
        /// operator. For predefined properties, selecting the first key then sets the value and
        /// rebuilds again. Only afterwards is the operator forced to "=", so the closing
        /// UpdateExpressionBinding is what stores the final "[dd.Name] = key".
        /// </summary>
        public PropertyInfo SelectedProperty
        {
            get { return _selectedProperty; }
            set
            {
                if (_selectedProperty != value)
                {
                    _selectedProperty = value;
                    OnPropertyChanged(nameof(SelectedProperty));

                    if (value != null)
                    {
                        bool isBooleanProperty = value.DataType == "bool";

                        AvailableOperators = isBooleanProperty ? BooleanOperators : NumericOperators;
                        SelectedOperator = AvailableOperators.FirstOrDefault();


                        if (value.HasPredefinedValues)
                        {
                            PredefinedValuesList = value.PredefinedValues.ToList();
                            if (PredefinedValuesList.Count > 0)
                            {
                                SelectedPredefinedValue = PredefinedValuesList[0].Key;
                            }
                            // Written to the field with a manual notification, so no rebuild
                            // happens at this point; the rebuild at the end of the setter picks up
                            // "=".
                            _selectedOperator = "=";
                            OnPropertyChanged(nameof(SelectedOperator));

                            UpdateControlVisibility(true, true);
                        }
                        else
                        {
                            // Setting SelectedPredefinedValue to null leaves _numericValue
                            // untouched, so the previous value carries over into the new
                            // expression.
                            PredefinedValuesList = null;
                            SelectedPredefinedValue = null;
                            UpdateControlVisibility(false, false);
                        }
                    }
                    else
                    {
                        // With no property, the guard in UpdateExpressionBinding makes the final
                        // call do nothing, so the effect keeps its last Binding.
                        AvailableOperators = new List<string>();
                        SelectedOperator = null;
                        PredefinedValuesList = null;
                        SelectedPredefinedValue = null;
                    }

                    UpdateExpressionBinding();
                }
            }
        }

        public List<string> AvailableOperators
        {
            get { return _availableOperators; }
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
            get { return _selectedOperator; }
            set
            {
                if (_selectedOperator != value)
                {
                    _selectedOperator = value;
                    OnPropertyChanged(nameof(SelectedOperator));
                    UpdateExpressionBinding();
                }
            }
        }

        /// <summary>
        /// The text is not validated here; whatever is typed goes into the binding and is passed to
        /// EvaluateExpression.
        /// </summary>
        public string NumericValue
        {
            get { return _numericValue; }
            set
            {
                if (_numericValue != value)
                {
                    _numericValue = value;
                    OnPropertyChanged(nameof(NumericValue));
                    UpdateExpressionBinding();
                }
            }
        }


        public List<KeyValuePair<int, string>> PredefinedValuesList
        {
            get { return _predefinedValuesList; }
            set
            {
                if (_predefinedValuesList != value)
                {
                    _predefinedValuesList = value;
                    OnPropertyChanged(nameof(PredefinedValuesList));
                }
            }
        }

        /// <summary>
        /// Choosing a key replaces NumericValue with the key's integer text and rebuilds the
        /// binding; setting null changes only the selection.
        /// </summary>
        public int? SelectedPredefinedValue
        {
            get { return _selectedPredefinedValue; }
            set
            {
                if (_selectedPredefinedValue != value)
                {
                    _selectedPredefinedValue = value;
                    OnPropertyChanged(nameof(SelectedPredefinedValue));

                    if (value.HasValue)
                    {
                        _numericValue = value.Value.ToString();
                        OnPropertyChanged(nameof(NumericValue));
                        UpdateExpressionBinding();
                    }
                }
            }
        }

        /// <summary>
        /// Looks the three controls up by name; if any is missing, nothing changes. In predefined
        /// mode the text box is collapsed and the key combo shown, with the operator combo hidden
        /// when hideOperator is true. Otherwise the text box shows only for a chosen non-bool
        /// property, and the operator combo is always visible.
        /// </summary>
        private void UpdateControlVisibility(bool showPredefinedCombo, bool hideOperator=false)
        {
            var textBox = this.FindName("NumericTextBox") as TextBox;
            var comboBox = this.FindName("PredefinedValueComboBox") as ComboBox;
            var operatorCombo = this.FindName("OperatorComboBox") as ComboBox;

            if (textBox != null && comboBox != null && operatorCombo != null)
            {
                if(showPredefinedCombo)
                {
                    textBox.Visibility = Visibility.Collapsed;
                    comboBox.Visibility = Visibility.Visible;

                    // Force a template application before the layout update
                    comboBox.ApplyTemplate();

                    // UpdateLayout makes the newly visible combo measure and arrange now rather
                    // than on a later layout pass.
                    comboBox.UpdateLayout();

                    // hide the “=” operator dropdown in this mode
                    operatorCombo.Visibility = hideOperator
                                                   ? Visibility.Collapsed
                                                   : Visibility.Visible;

                }
                else
                {
                    textBox.Visibility = (_selectedProperty != null && _selectedProperty.DataType != "bool")
                                        ? Visibility.Visible
                                        : Visibility.Collapsed;
                    comboBox.Visibility = Visibility.Collapsed;
                    operatorCombo.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Does nothing unless a property and an operator are chosen and DataContext is a
        /// LedEffect. For example, Speed with "&gt;" and "100" yields "[dd.Speed] &gt; 100", and a
        /// bool property Flag with "False" yields "[dd.Flag] == False".
        /// </summary>
        private void UpdateExpressionBinding()
        {
            if (_selectedProperty != null && _selectedOperator != null && DataContext is LedEffect ledEffect)
            {
                string propertyRef = "[dd." + _selectedProperty.RealPropertyName + "]";
                string bindingExpression;

                if (_selectedProperty.DataType == "bool")
                {
                    bindingExpression = propertyRef + (_selectedOperator == "True" ? " == True" : " == False");
                }
                else
                {
                    // The parts are joined with single spaces; the Loaded parser trims around the
                    // operator, so it reads this form back.
                    bindingExpression = propertyRef + " " + _selectedOperator + " " + _numericValue;
                }

                // Binding and Expression are set together so the stored text and its evaluated
                // form stay in step.
                ledEffect.Binding = bindingExpression;
                ledEffect.Expression = LedBindings.EvaluateExpression(bindingExpression);
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Builds a modal help popup owned by the main window; the text block goes straight into
        /// the popup content, with no scroll viewer around it.
        /// </summary>
        private void OpenHelp(object sender, RoutedEventArgs e)
        {
            popup _popup = new popup();
            _popup.popupTitle.Text = "Static Effect";
            _popup.popupContainer.Width = 600;
            _popup.popupContainer.Height = 350;

            TextBlock content = new TextBlock();
            content.Text = @"A static effect shows your selected LEDs in a solid color as long as the input signal is active. Optionally includes blinking functionality.

Frequency (milliseconds)
Controls the blinking behavior:
• 0 = No blinking (solid static light)
• Any value above 0 = Blinking interval
• Lower values = faster blinking (e.g., 200ms = rapid flash)
• Higher values = slower blinking (e.g., 1000ms = slow flash)

How it works:
• When input signal is active and frequency = 0: LEDs stay on continuously
• When input signal is active and frequency > 0: LEDs blink on/off at the set interval
• When input signal is inactive: LEDs are off

Examples:
• For solid indicator light: Frequency = 0
• For attention-grabbing alert: Frequency = 300ms
• For slow warning blink: Frequency = 1000ms
• For emergency strobe: Frequency = 100ms

Perfect for simple on/off indicators, warning lights, or status displays.";
            content.TextWrapping = TextWrapping.Wrap;
            // FindResource throws if the "FontStyleDark" style cannot be found from this control.
            content.Style = (Style)this.FindResource("FontStyleDark");
            _popup.popupContent.Children.Add(content);

            _popup.Owner = Application.Current.MainWindow;
            // ShowDialog blocks until the popup is closed.
            _popup.ShowDialog();
        }

    }
}
