/*
 * Edits a SequentialEffect's range, direction and source property from a WPF user control. The
 * control keeps its own copies of min, max and reverse, and pushes each accepted change into the
 * effect's public fields of those names through reflection. When the control loads, it reads those
 * fields, and the property named in the effect's Binding text, back into the view and raises
 * change notifications for them. Choosing a property, operator or value rebuilds the effect's
 * Binding string and compiles it with LedBindings.EvaluateExpression. Both directions need
 * DataContext to already hold the effect; with any other object the setters only update the view.
 * A help button opens a modal popup describing the effect.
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
using PropertyInfo = RaceDirector.Classes.PropertyInfo;

namespace RaceDirector.Views.LedEffects
{
    public partial class SequentialEffectView : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Set either through SelectedProperty, which also picks operators and rewrites the
        /// binding, or directly by the Loaded handler, which does neither.
        /// </summary>
        private PropertyInfo _selectedProperty;
        /// <summary>
        /// Stays null until a property is chosen through SelectedProperty; the Loaded handler does
        /// not fill it.
        /// </summary>
        private List<string> _availableOperators;
        private string _selectedOperator;
        /// <summary>
        /// View-side starting values, kept until Loaded finds a positive value in the effect; they
        /// reach the effect only when the Min or Max setter runs.
        /// </summary>
        private double _min = 500;
        private double _max = 1;
        private bool _reverse = false;


        public List<PropertyInfo> AvailableProperties { get; }
        /// <summary>
        /// Ignores negative and unchanged values. An accepted value is copied into the effect's
        /// public instance field "min" by reflection, the same field Loaded reads back with a
        /// double cast.
        /// </summary>
        public double Min
        {
            get { return _min; }
            set
            {
                if (_min != value && value >= 0)
                {
                    _min = value;
                    OnPropertyChanged(nameof(Min));

                    if (DataContext is SequentialEffect sequentialEffect)
                    {
                        var minField = sequentialEffect.GetType().GetField("min",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (minField != null)
                        {
                            minField.SetValue(sequentialEffect, _min);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same rule and write-back as Min, applied to the effect's "max" field.
        /// </summary>
        public double Max
        {
            get { return _max; }
            set
            {
                if (_max != value && value >= 0)
                {
                    _max = value;
                    OnPropertyChanged(nameof(Max));

                    if (DataContext is SequentialEffect sequentialEffect)
                    {
                        var maxField = sequentialEffect.GetType().GetField("max",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (maxField != null)
                        {
                            maxField.SetValue(sequentialEffect, _max);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copied into the effect's "reverse" field on every change; a bool needs no range check.
        /// </summary>
        public bool Reverse
        {
            get { return _reverse; }
            set
            {
                if (_reverse != value)
                {
                    _reverse = value;
                    OnPropertyChanged(nameof(Reverse));

                    if (DataContext is SequentialEffect sequentialEffect)
                    {
                        var reverseField = sequentialEffect.GetType().GetField("reverse",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (reverseField != null)
                        {
                            reverseField.SetValue(sequentialEffect, _reverse);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Operator lists handed out by SelectedProperty: properties whose DataType is "bool" get
        /// the two truth values, all others get the comparison symbols.
        /// </summary>
        public List<string> NumericOperators { get; } = new List<string> { ">", "<", "=", ">=", "<=" };
        public List<string> BooleanOperators { get; } = new List<string> { "True", "False" };
        private string _numericValue = "0";

        public SequentialEffectView()
        {
            InitializeComponent();
            // The property catalogue is read once here; the getter-only property is never
            // reassigned, so the list is fixed for the control's lifetime.
            AvailableProperties = PropertyInfo.GetAllProperties();

            OnPropertyChanged(nameof(AvailableProperties));

            // Reading the effect waits for Loaded because DataContext may not be set yet while the
            // constructor runs.
            this.Loaded += SequentialEffectView_Loaded;
        }

        /// <summary>
        /// Copies the effect's current settings into the view when the control is shown, so the
        /// controls start from the stored effect rather than the defaults.
        /// </summary>
        private void SequentialEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is SequentialEffect sequentialEffect)
            {
                var minField = sequentialEffect.GetType().GetField("min",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (minField != null)
                {
                    double sequentialMin = (double)minField.GetValue(sequentialEffect);
                    // A stored zero or negative min leaves the view value of 500 in place. A
                    // positive one goes through the Min setter, which writes the same value back
                    // to the field.
                    if (sequentialMin > 0)
                    {
                        Min = sequentialMin;
                    }
                    // Raised even when the stored value was not taken, so bindings read the
                    // current Min once the control has loaded.
                    OnPropertyChanged(nameof(Min));
                }

                var maxField = sequentialEffect.GetType().GetField("max",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (maxField != null)
                {
                    double sequentialMax = (double)maxField.GetValue(sequentialEffect);
                    if (sequentialMax > 0)
                    {
                        Max = sequentialMax;
                    }
                    OnPropertyChanged(nameof(Max));
                }

                var reverseField = sequentialEffect.GetType().GetField("reverse",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (reverseField != null)
                {
                    bool sequentialReverse = (bool)reverseField.GetValue(sequentialEffect);
                    // Reverse is copied unconditionally, false included.
                    Reverse = sequentialReverse;
                    OnPropertyChanged(nameof(Reverse));
                }

                if (!string.IsNullOrEmpty(sequentialEffect.Binding))
                {
                    string binding = sequentialEffect.Binding;

                    // For a binding such as "[dd.Rpm] > 3000", start is 0 and end is 7, so the
                    // substring is "[dd.Rpm]" and the name becomes "Rpm". Only the first reference
                    // counts, and without a closing bracket end stays -1 and nothing is selected.
                    int start = binding.IndexOf("[dd.");
                    int end = start >= 0 ? binding.IndexOf("]", start) : -1;

                    if (start >= 0 && end > start)
                    {
                        string propertyRefWithBrackets = binding.Substring(start, end - start + 1);
                        string propertyName = propertyRefWithBrackets.Replace("[dd.", "").Replace("]", "");


                        // Assigned to the field rather than SelectedProperty, so loading does not
                        // rebuild the Binding. As a result AvailableOperators and SelectedOperator
                        // keep their previous values, and Find leaves null when no property
                        // matches.
                        _selectedProperty = AvailableProperties.Find(p => p.RealPropertyName == propertyName);
                        OnPropertyChanged(nameof(SelectedProperty));
                    }
                }

            }
        }

        /// <summary>
        /// Choosing a property swaps the operator list by DataType and selects its first entry,
        /// which already rebuilds the binding through the SelectedOperator setter. The final
        /// UpdateExpressionBinding covers the case where the operator did not change, such as
        /// moving between two numeric properties that both start at "&gt;".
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
                    }
                    else
                    {
                        // With no property, UpdateExpressionBinding does nothing because its guard
                        // needs both a property and an operator, so the effect keeps its last
                        // Binding.
                        AvailableOperators = new List<string>();
                        SelectedOperator = null;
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
        /// Changing the value triggers a rebuild, but UpdateExpressionBinding in this view leaves
        /// the value out of the expression.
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

        /// <summary>
        /// Writes the effect's Binding text and compiled Expression from the current selection. It
        /// does nothing unless a property and an operator are chosen and DataContext is a
        /// LedEffect.
        /// </summary>
        private void UpdateExpressionBinding()
        {
            if (_selectedProperty != null && _selectedOperator != null && DataContext is LedEffect ledEffect)
            {
                string propertyRef = "[dd." + _selectedProperty.RealPropertyName + "]";
                string bindingExpression;

                if (_selectedProperty.DataType == "bool")
                {
                    // For a bool property Flag, operator "True" gives "[dd.Flag] == True" and any
                    // other operator gives "[dd.Flag] == False".
                    bindingExpression = propertyRef + (_selectedOperator == "True" ? " == True" : " == False");
                }
                else
                {
                    // Numeric properties bind to the bare property reference; the chosen operator
                    // and NumericValue do not appear in it.
                    bindingExpression = propertyRef;
                }

                // Binding and Expression are set together so the stored text and its evaluated
                // form stay in step.
                ledEffect.Binding = bindingExpression;
                ledEffect.Expression = LedBindings.EvaluateExpression(bindingExpression);
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name when no argument is given, but every call in this
        /// file passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Builds a modal help popup owned by the main window. The text sits in a ScrollViewer
        /// capped at 300 units, so long text scrolls inside the 400-high container.
        /// </summary>
        private void OpenHelp(object sender, RoutedEventArgs e)
        {
            popup _popup = new popup();
            _popup.popupTitle.Text = "Sequential Effect";
            _popup.popupContainer.Width = 600;
            _popup.popupContainer.Height = 400;

            TextBlock content = new TextBlock();
            content.Text = @"Creates a progressive bar effect where LEDs light up gradually based on an input value, like an RPM gauge or progress indicator.

Min Value
Sets the minimum threshold for the input signal:
• Below this value = no LEDs are lit
• This is your starting point (0% of the range)
• Example: Min = 3000 RPM means LEDs start lighting at 3000 RPM

Max Value
Sets the maximum threshold for the input signal:
• At this value = all selected LEDs are lit
• This is your end point (100% of the range)
• Example: Max = 7000 RPM means all LEDs are on at 7000 RPM

Reverse
Sets in which way the LEDs will go on
• UnChecked: the LEDs will go on from left to right, or lower number to higher number
• Checked: The LEDs will go on from right to left, or higher number to lower number

How it works:
• Select your LEDs (e.g., 10 LEDs)
• As the input value increases from Min to Max, LEDs light up progressively
• Each LED represents a portion of the total range

Example:
• RPM input, Min = 3000, Max = 7000, 10 LEDs selected
• At 3000 RPM: no LEDs lit
• At 5000 RPM: 5 LEDs lit (halfway)
• At 7000 RPM: all 10 LEDs lit";
            content.TextWrapping = TextWrapping.Wrap;
            // FindResource throws if the "FontStyleDark" style cannot be found from this control.
            content.Style = (Style)this.FindResource("FontStyleDark");

            ScrollViewer scrollViewer = new ScrollViewer();
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scrollViewer.MaxHeight = 300;
            scrollViewer.Content = content;
            _popup.popupContent.Children.Add(scrollViewer);

            _popup.Owner = Application.Current.MainWindow;
            // ShowDialog blocks until the popup is closed.
            _popup.ShowDialog();
        }

    }
}
