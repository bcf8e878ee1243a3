/*
 * Edits a WaveEffect in two ways. Frequency and exponent are pushed into the effect's private
 * fields through reflection. A trigger condition is built from a chosen telemetry property, an
 * operator and a value, then stored on the effect both as Binding text and as the Expression
 * parsed from that text. On Loaded, the control reads the private fields back and parses the
 * existing Binding string into property, operator and value selections. It sets the backing fields
 * directly during this step so the stored binding is not rewritten. Later selection changes go
 * through the setters, which call UpdateExpressionBinding. Properties with predefined values
 * replace the numeric text box with a combo box and force the "=" operator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;

namespace RaceDirector.Views.LedEffects
{
    public partial class WaveEffectView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// GetField with these flags searches only the runtime type's own private fields; a private
        /// field declared on a base class would not be found, and the read or write is skipped.
        /// </summary>
        private const System.Reflection.BindingFlags PrivateInstance =
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

        // Backing fields
        private PropertyInfo _selectedProperty;
        /// <summary>
        /// Holds NumericOperators or BooleanOperators while a property is selected, and an empty
        /// list after the selection is cleared.
        /// </summary>
        private List<string> _availableOperators;
        private string _selectedOperator;
        private List<KeyValuePair<int, string>> _predefinedValuesList;
        /// <summary>
        /// Null means no predefined entry is chosen; when set, it is mirrored into _numericValue as
        /// its decimal text.
        /// </summary>
        private int? _selectedPredefinedValue;
        private int _frequency = 500;
        private double _exponent = 1.0;
        /// <summary>
        /// Kept as text and inserted into the expression exactly as typed, so "0" is the starting
        /// right-hand side.
        /// </summary>
        private string _numericValue = "0";

        /// <summary>
        /// Filled once in the constructor; the Loaded parser looks up entries here by
        /// RealPropertyName.
        /// </summary>
        public List<PropertyInfo> AvailableProperties { get; }

        public int Frequency
        {
            get => _frequency;
            set
            {
                // Zero is accepted here, but the Loaded handler never copies a stored 0 back, so
                // the 500 default would show instead.
                if (_frequency != value && value >= 0)
                {
                    _frequency = value;
                    OnPropertyChanged(nameof(Frequency));
                    if (DataContext is WaveEffect effect)
                    {
                        // The field is looked up on every change; if the effect has no "frequency"
                        // field, the new value stays only in this view.
                        var field = effect.GetType().GetField("frequency", PrivateInstance);
                        if (field != null)
                        {
                            // SetValue throws if the field's type cannot accept a boxed int.
                            field.SetValue(effect, _frequency);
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
                if (_exponent != value && value >= 0)
                {
                    _exponent = value;
                    OnPropertyChanged(nameof(Exponent));
                    if (DataContext is WaveEffect effect)
                    {
                        var field = effect.GetType().GetField("exponent", PrivateInstance);
                        if (field != null)
                        {
                            field.SetValue(effect, _exponent);
                        }
                    }
                }
            }
        }

        public List<string> NumericOperators { get; } = new List<string> { ">", "<", "=", ">=", "<=" };

        /// <summary>
        /// These are words, not operators; UpdateExpressionBinding turns them into "== True" or "==
        /// False".
        /// </summary>
        public List<string> BooleanOperators { get; } = new List<string> { "True", "False" };

        public WaveEffectView()
        {
            InitializeComponent();
            AvailableProperties = PropertyInfo.GetAllProperties();
            OnPropertyChanged(nameof(AvailableProperties));
            Loaded += WaveEffectView_Loaded;
        }

        private void WaveEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            // The rest of the handler applies only to WaveEffect; any other DataContext leaves
            // every value at its default.
            if (!(DataContext is WaveEffect effect))
                return;

            // Load current values from the effect
            var frequencyField = effect.GetType().GetField("frequency", PrivateInstance);
            if (frequencyField != null)
            {
                // Unboxing with this cast throws InvalidCastException if the stored field is not
                // an int.
                int frequency = (int)frequencyField.GetValue(effect);
                // Only a positive stored value replaces the default; going through the setter also
                // writes the same value back to the effect.
                if (frequency > 0)
                {
                    Frequency = frequency;
                }
                // Raised even when the setter was skipped, so the bindings read the current value.
                OnPropertyChanged(nameof(Frequency));
            }

            var exponentField = effect.GetType().GetField("exponent", PrivateInstance);
            if (exponentField != null)
            {
                double exponent = (double)exponentField.GetValue(effect);
                if (exponent > 0)
                {
                    Exponent = exponent;
                }
                OnPropertyChanged(nameof(Exponent));
            }

            // With no binding text, the property, operator and value selections stay empty.
            if (string.IsNullOrEmpty(effect.Binding))
                return;

            // Parse the existing binding expression
            string binding = effect.Binding;
            // Takes the first "[dd." token and the first "]" after it: "[dd.X] > 100" gives start
            // 0 and end 5, token "[dd.X]", property "X" and condition "> 100".
            int start = binding.IndexOf("[dd.");
            int end = start >= 0 ? binding.IndexOf("]", start) : -1;
            if (start < 0 || end <= start)
                return;

            string token = binding.Substring(start, end - start + 1);
            string propertyName = token.Replace("[dd.", "").Replace("]", "");
            // Find returns null when no property has that name; the method then stops without
            // setting any operator list.
            _selectedProperty = AvailableProperties.Find(p => p.RealPropertyName == propertyName);
            if (_selectedProperty == null)
                return;

            bool isBool = _selectedProperty.DataType == "bool";
            // The list goes through its setter for notification, but _selectedOperator is assigned
            // directly so that loading does not call UpdateExpressionBinding.
            AvailableOperators = isBool ? BooleanOperators : NumericOperators;
            string condition = binding.Substring(end + 1).Trim();

            if (isBool)
            {
                // False is chosen for "== False" or "!= True", with or without a space, or for a
                // leading "!"; any other condition, even an empty one, reads as True.
                if (condition.Contains("== False") || condition.Contains("==False") ||
                    condition.Contains("!= True") || condition.Contains("!=True") ||
                    binding.StartsWith("!"))
                {
                    _selectedOperator = "False";
                }
                else
                {
                    _selectedOperator = "True";
                }
            }
            else if (!string.IsNullOrEmpty(condition))
            {
                // Two-character operators are tested first; otherwise ">= 5" would match ">" and
                // leave "= 5" as the value.
                if (condition.StartsWith(">="))
                {
                    _selectedOperator = ">=";
                    _numericValue = condition.Substring(2).Trim();
                }
                else if (condition.StartsWith("<="))
                {
                    _selectedOperator = "<=";
                    _numericValue = condition.Substring(2).Trim();
                }
                else if (condition.StartsWith(">"))
                {
                    _selectedOperator = ">";
                    _numericValue = condition.Substring(1).Trim();
                }
                else if (condition.StartsWith("<"))
                {
                    _selectedOperator = "<";
                    _numericValue = condition.Substring(1).Trim();
                }
                else if (condition.StartsWith("==") || condition.StartsWith("="))
                {
                    _selectedOperator = "=";
                    _numericValue = condition.StartsWith("==") ? condition.Substring(2).Trim() : condition.Substring(1).Trim();
                }
            }
            else
            {
                // Reached only for a numeric property with an empty condition, so this selects ">"
                // with value 0.
                _selectedOperator = isBool ? "True" : ">";
                _numericValue = "0";
            }

            if (_selectedProperty.HasPredefinedValues)
            {
                PredefinedValuesList = _selectedProperty.PredefinedValues.ToList();
                // A non-integer value such as "2.5" leaves no predefined entry selected, while the
                // combo box is still shown.
                if (int.TryParse(_numericValue, out int predefinedValue))
                {
                    _selectedPredefinedValue = predefinedValue;
                    OnPropertyChanged(nameof(SelectedPredefinedValue));
                }
                // Passing true for hideOperator hides the operator box, since predefined values
                // are always compared with "=".
                UpdateControlVisibility(true, true);
            }
            else
            {
                UpdateControlVisibility(false, false);
            }

            // Raised together at the end because these fields were set without their setters.
            OnPropertyChanged(nameof(SelectedProperty));
            OnPropertyChanged(nameof(SelectedOperator));
            OnPropertyChanged(nameof(NumericValue));
        }

        /// <summary>
        /// On a new property, the operator resets to the first in its list and, if the property has
        /// predefined values, to the first key. "=" is then forced for predefined values. Each of
        /// these steps may write an interim expression to the effect; the final call below writes
        /// the last one. For a property without predefined values, the numeric value keeps whatever
        /// was last entered.
        /// </summary>
        public PropertyInfo SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                if (_selectedProperty == value)
                    return;

                _selectedProperty = value;
                OnPropertyChanged(nameof(SelectedProperty));

                if (value != null)
                {
                    bool isBool = value.DataType == "bool";
                    AvailableOperators = isBool ? BooleanOperators : NumericOperators;
                    SelectedOperator = AvailableOperators.FirstOrDefault();

                    if (value.HasPredefinedValues)
                    {
                        PredefinedValuesList = value.PredefinedValues.ToList();
                        if (PredefinedValuesList.Count > 0)
                        {
                            SelectedPredefinedValue = PredefinedValuesList[0].Key;
                        }
                        // Assigned directly so that only the final UpdateExpressionBinding call
                        // writes the "=" expression.
                        _selectedOperator = "=";
                        OnPropertyChanged(nameof(SelectedOperator));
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
                    // With the operator null, the closing UpdateExpressionBinding returns early,
                    // so clearing the property leaves the effect's binding as it was.
                    AvailableOperators = new List<string>();
                    SelectedOperator = null;
                    PredefinedValuesList = null;
                    SelectedPredefinedValue = null;
                }

                UpdateExpressionBinding();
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
                // Every real change rebuilds and stores the expression; for a property with
                // predefined values it is re-forced to "=" only when the property changes again.
                if (_selectedOperator != value)
                {
                    _selectedOperator = value;
                    OnPropertyChanged(nameof(SelectedOperator));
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
                // Clearing to null changes neither the numeric value nor the binding; only a real
                // key rewrites both.
                if (_selectedPredefinedValue != value)
                {
                    _selectedPredefinedValue = value;
                    OnPropertyChanged(nameof(SelectedPredefinedValue));
                    if (value.HasValue)
                    {
                        // Sets the field directly because the NumericValue setter would call
                        // UpdateExpressionBinding a second time.
                        _numericValue = value.Value.ToString();
                        OnPropertyChanged(nameof(NumericValue));
                        UpdateExpressionBinding();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the named controls each call and does nothing if any of them is missing. Every
        /// caller passes hideOperator explicitly.
        /// </summary>
        private void UpdateControlVisibility(bool showPredefinedCombo, bool hideOperator = false)
        {
            var numericTextBox = FindName("NumericTextBox") as TextBox;
            var predefinedComboBox = FindName("PredefinedValueComboBox") as ComboBox;
            var operatorComboBox = FindName("OperatorComboBox") as ComboBox;
            if (numericTextBox == null || predefinedComboBox == null || operatorComboBox == null)
                return;

            if (showPredefinedCombo)
            {
                numericTextBox.Visibility = Visibility.Collapsed;
                predefinedComboBox.Visibility = Visibility.Visible;
                // Forces the just-shown combo box to build its template and lay out now, so it is
                // ready as soon as it appears.
                predefinedComboBox.ApplyTemplate();
                predefinedComboBox.UpdateLayout();
                operatorComboBox.Visibility = hideOperator ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                // Without predefined values, the text box appears only for non-bool properties;
                // bool conditions are set by the operator box alone.
                numericTextBox.Visibility = _selectedProperty != null && _selectedProperty.DataType != "bool"
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                predefinedComboBox.Visibility = Visibility.Collapsed;
                operatorComboBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Needs a selected property, a selected operator and any LedEffect as DataContext,
        /// otherwise the effect is left unchanged. For example, X with "&gt;=" and "120" gives
        /// "[dd.X] &gt;= 120", and a bool property with "False" gives "[dd.X] == False".
        /// </summary>
        private void UpdateExpressionBinding()
        {
            if (_selectedProperty == null || _selectedOperator == null)
                return;
            if (!(DataContext is LedEffect effect))
                return;

            string token = "[dd." + _selectedProperty.RealPropertyName + "]";
            string expression;
            if (_selectedProperty.DataType == "bool")
            {
                expression = _selectedOperator == "True" ? token + " == True" : token + " == False";
            }
            else
            {
                expression = token + " " + _selectedOperator + " " + _numericValue;
            }

            effect.Binding = expression;
            // Binding keeps the readable text that the Loaded handler parses back; Expression
            // holds what LedBindings.EvaluateExpression returns for the same text.
            effect.Expression = LedBindings.EvaluateExpression(expression);
        }

        // INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every call here passes a name explicitly, because several calls raise names other than
        /// the calling member.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OpenHelp(object sender, RoutedEventArgs e)
        {
            // Create popup window for help instructions
            var popup = new RaceDirector.Views.popups.popup
            {
                popupTitle = { Text = "Wave Effect" },
                popupContainer = { Width = 600, Height = 450 }
            };

            // The text is added straight into the popup without a scroll viewer, so it must fit
            // within the 450-high popup.
            var instructionsText = new TextBlock
            {
                Text = "Creates a wave animation that flows across your selected LEDs, where each LED fades in and out with a time delay, creating a ripple or wave motion.\n\n" +
                       "Frequency (milliseconds)\n" +
                       "Controls the speed of the wave cycle:\n" +
                       "• Lower values = faster wave (e.g., 1000ms = quick wave every second)\n" +
                       "• Higher values = slower wave (e.g., 4000ms = slow, gentle wave every 4 seconds)\n" +
                       "• This is the time for one complete wave to pass through all LEDs\n\n" +
                       "Exponent\n" +
                       "Controls the shape of each LED's fade curve:\n" +
                       "• 1.0 = Linear fade (smooth, even wave)\n" +
                       "• Less than 1.0 (e.g., 0.5) = Sharp peaks with quick fade (dramatic wave)\n" +
                       "• Greater than 1.0 (e.g., 2.0) = Gentle peaks with slow fade (soft wave)\n\n" +
                       "How it works:\n" +
                       "• Each LED starts its fade cycle with a delay based on its position\n" +
                       "• Creates a flowing motion from first to last selected LED\n" +
                       "• The wave continuously repeats in a loop\n\n" +
                       "Examples:\n" +
                       "• For a fast racing wave: Frequency = 800ms, Exponent = 0.5\n" +
                       "• For a gentle ocean wave: Frequency = 3000ms, Exponent = 2.0\n" +
                       "• For a natural flowing wave: Frequency = 2000ms, Exponent = 1.5",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource("FontStyleDark")
            };

            popup.popupContent.Children.Add(instructionsText);
            popup.Owner = Application.Current.MainWindow;
            // Blocks until the popup is closed; setting Owner on the line above keeps it above the
            // main window.
            popup.ShowDialog();
        }
    }
}
