/*
 * Turns a binding expression string into an NCalc expression plus reflected field lookups, then
 * evaluates it against live sim data. EvaluateExpression registers three custom functions,
 * collects the bracketed parameter names and maps each "dd." name to a public field of DataStruct.
 * The returned ElementBinding keeps that expression and map. Each GetValue call copies the current
 * field values from SimConnectorManager.SimDataStruct into the expression's parameters, evaluates
 * it, and converts the result according to Type. The "changed" function stores its state in the
 * same binding instance, so each binding tracks its own last value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NCalc;
using Expression = NCalc.Expression;
using System.Windows;
using System.Windows.Media;
using SimDataStruct;


namespace RaceDirector.Classes.LedEffects
{
    public class LedBindings
    {

        public static ElementBinding EvaluateExpression(string expression)
        {
            ElementBinding binding = new ElementBinding();

            binding.Parameters = new Dictionary<string, System.Reflection.FieldInfo>();

            var expr = new Expression(expression);

            // Functions are resolved only when the expression is evaluated. Names other than these
            // three cases set no result in this handler.
            expr.EvaluateFunction += (name, args) =>
            {
                switch (name)
                {
                    case "Array":
                        // Array(arr, i) returns element i of the array argument. The index must
                        // evaluate to a boxed int, because the cast unboxes it.
                        var array = args.Parameters.Evaluate(0) as Array;
                        var index = (int)args.Parameters.Evaluate(1);
                        args.Result = array.GetValue(index);
                        break;

                    case "toTimeSpan":
                        // toTimeSpan treats its argument as milliseconds, so toTimeSpan(1500)
                        // gives 1.5 seconds. Any non-numeric argument gives zero.
                        var val = args.Parameters.Evaluate(0);
                        switch (val)
                        {
                            case double millisDouble:
                                args.Result = TimeSpan.FromMilliseconds(millisDouble);
                                break;
                            case int millisInt:
                                args.Result = TimeSpan.FromMilliseconds(millisInt);
                                break;
                            case long millisLong:
                                args.Result = TimeSpan.FromMilliseconds(millisLong);
                                break;
                            case float millisFloat:
                                args.Result = TimeSpan.FromMilliseconds(millisFloat);
                                break;
                            default:
                                args.Result = TimeSpan.FromMilliseconds(0);
                                break;
                        }
                        break;

                    // changed(value, ms) only records the value on the first call and returns
                    // false. A later value that differs returns true and stamps the time. An
                    // unchanged value stays true until ms have passed since the last change. For
                    // example, with ms = 500 and a change at t = 0, it reads true at t = 400 and
                    // false at t = 600.
                    case "changed":
                        var input = args.Parameters.Evaluate(0);
                        var minMs = (int)args.Parameters.Evaluate(1);
                        if (binding.LastValue == null)
                        {
                            binding.LastValue = input;
                            // LastChanged starts at default, so a value that never changes keeps
                            // returning false.
                            binding.LastChanged = default;
                            args.Result = false;
                        }
                        else
                        {
                            if (!input.Equals(binding.LastValue))
                            {
                                binding.LastValue = input;
                                binding.LastChanged = DateTime.Now;
                                args.Result = true;
                            }
                            else
                            {
                                args.Result = (DateTime.Now - binding.LastChanged) <= TimeSpan.FromMilliseconds(minMs);
                            }
                        }
                        break;
                }
            };

            // Parameter names are the text between '[' and ']'. For example, "[dd.Speed] > 100"
            // yields "dd.Speed". Pieces without a closing ']' are dropped.
            var targets = expression.Split('[').Where(x => x.Contains(']')).Select(x => x.Split(']')[0]).ToList();

            foreach (var target in targets)
            {
                // Names must have the form source.key. Only the first two dot-separated parts are
                // read.
                var parts = target.Split('.');
                var source = parts[0];
                var key = parts[1];

                switch (source)
                {
                    // Game Data (DataStruct)
                    case "dd":
                        // The lookup matches public fields by exact key. A name that appears twice
                        // in the expression is added only once.
                        var currentFi = typeof(DataStruct).GetField(key);

                        if (currentFi != null && !binding.Parameters.ContainsKey(target))
                            binding.Parameters.Add(target, currentFi);

                        if (currentFi == null && key != "alwaysOn") // event or always ON effect don't need a GameData property obv
                            Logging.Error("Sim game data property not found: " + key);
                        break;
                }
            }
            binding.Expression = expr;
            return binding;
        }

        public class ElementBinding
        {
            public Type Type { get; set; }
            public Expression Expression { get; set; }
            public Dictionary<string, System.Reflection.FieldInfo> Parameters { get; set; }
            public object Fallback { get; set; }
            public string Format { get; set; }
            
            /// <summary>
            /// These two properties are read and written only by the "changed" function.
            /// </summary>
            public object LastValue { get; set; }
            public DateTime LastChanged { get; set; }

            public object GetValue()
            {
                // Field values are read by reflection on every call, so each evaluation sees the
                // current sim data. Parameter values are keyed by the full bracketed name, for
                // example "dd.Speed".
                foreach (var p in Parameters)
                    Expression.Parameters[p.Key] = p.Value.GetValue(SimConnectorManager.SimDataStruct);

                try
                {
                    var val = Expression.Evaluate();

                    // A true result maps to Visible. Anything else maps to Hidden rather than
                    // Collapsed, so the element still takes up layout space.
                    if (Type == typeof(Visibility))
                        return Convert.ToBoolean(val) ? Visibility.Visible : Visibility.Hidden;
                    else if (Type == typeof(string))
                    {
                        // Handle custom string formats (double, int, long, float, TimeSpan and DateTime)
                        if (Format != "null" && !string.IsNullOrEmpty(Format))
                        {

                            switch (val)
                            {
                                case double valD:
                                    return valD.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);
                                case int valI:
                                    return valI.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);
                                case long valL:
                                    return valL.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);
                                case float valF:
                                    return valF.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);
                                case decimal valDec:
                                    return valDec.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);
                                    
                                case TimeSpan valTimeSpan:
                                    return valTimeSpan.ToString(Format);
                                case DateTime valDateTime:
                                    return valDateTime.ToString(Format);
                                case DateTimeOffset valDateOffset:
                                    return valDateOffset.UtcDateTime.ToString(Format);
                                default:
                                    return val.ToString();
                            }
                        }

                        return val.ToString();
                    }
                    else if (Type == typeof(SolidColorBrush))
                    {
                        SolidColorBrush brush = new SolidColorBrush();

                        // The color is parsed and the brush built on the application dispatcher,
                        // so the returned brush belongs to the UI thread. The value's text must be
                        // a WPF color string such as "#FF0000" or a named color.
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            var c = (Color)ColorConverter.ConvertFromString(val.ToString());
                            brush = new SolidColorBrush(c);
                        }));                     

                        return brush;
                    }

                    return val;
                }
                catch (NullReferenceException)
                {
                    // Return a "fallback" value when the expression evaluates to null resulting from missing datacell 
                    return Fallback;
                }
                catch (Exception e)
                {
                    // Any other evaluation or conversion error is logged and also falls back.
                    // Exceptions from the parameter-copy loop above are raised outside this try
                    // block, so they propagate to the caller.
                    Logging.Error(e.ToString());
                    return Fallback;
                }
            }
        }
    }
}
