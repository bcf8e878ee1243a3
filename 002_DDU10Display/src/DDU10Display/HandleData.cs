/*
 * Builds a WPF dashboard from a JSON layout and ties its elements to live sim data. LoadDash
 * deserializes the layout into a GridDash, draws the requested page onto the shared display canvas
 * at once and builds the other pages on a background task; SwitchPage later swaps which prebuilt
 * page canvas is shown. DrawPage turns each page item, and the children of group-like items, into
 * UI elements, and GetDynamicElement compiles each property binding into an NCalc expression.
 * ElementBinding.GetValue then fills the expression's [dd.Field] parameters from the current sim
 * data struct and converts the result to the target property's type.
 */
using DDU10Display.DashDisplay;
using DDU10Display.SimConnector;
using JsonKnownTypes;
using NCalc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Expression = NCalc.Expression;

namespace DDU10Display
{
    public class HandleData
    {
        /// <summary>
        /// Every page built by the current load: the active one first, then the others as the
        /// background task finishes each one. SwitchPage looks pages up here by Index.
        /// </summary>
        private readonly List<DashPage> _dashPages = new List<DashPage>();
        /// <summary>
        /// Static, so the last layout loaded is shared by all instances; DrawPage reads it, so
        /// LoadDash must set it before any page is drawn.
        /// </summary>
        private static GridDash _dashContent;
        /// <summary>
        /// Bindings of the page now on screen; LoadDash and SwitchPage replace the whole list
        /// rather than editing it.
        /// </summary>
        public List<DynamicElement> dynamicElements = new List<DynamicElement>();

        /// <summary>
        /// Maps a binding's property name to the CLR type its expression result is converted to and
        /// the dependency property that value is written to. A binding whose property is not one of
        /// these ten keys throws KeyNotFoundException in GetDynamicElement.
        /// </summary>
        private readonly Dictionary<string, Tuple<Type, DependencyProperty>> _elementProperties = new Dictionary<string, Tuple<Type, DependencyProperty>>
        {
            { "x", new Tuple<Type, DependencyProperty>(typeof(double), Canvas.LeftProperty) },
            { "y", new Tuple<Type, DependencyProperty>(typeof(double), Canvas.TopProperty) },
            { "rotation", new Tuple<Type, DependencyProperty>(typeof(double), RotateTransform.AngleProperty) },
            { "width", new Tuple<Type, DependencyProperty>(typeof(double), FrameworkElement.WidthProperty) },
            { "height", new Tuple<Type, DependencyProperty>(typeof(double), FrameworkElement.HeightProperty) },
            { "text", new Tuple<Type, DependencyProperty>(typeof(string), TextBlock.TextProperty) },
            { "visibility", new Tuple<Type, DependencyProperty>(typeof(Visibility), UIElement.VisibilityProperty) },
            { "opacity", new Tuple<Type, DependencyProperty>(typeof(double), UIElement.OpacityProperty) },
            { "fill", new Tuple<Type, DependencyProperty>(typeof(SolidColorBrush), Control.BackgroundProperty) },
            { "stroke", new Tuple<Type, DependencyProperty>(typeof(SolidColorBrush), Border.BorderBrushProperty) }
        };

        /// <summary>
        /// Returns false when the path is null, the JSON fails to deserialize, or the layout has no
        /// pages. Otherwise it returns true as soon as the requested page is on screen, before the
        /// other pages exist. Example: a layout with pages 0, 1 and 2 loaded with index 1 shows
        /// page 1 at once, while 0 and 2 are drawn afterwards and reach SwitchPage only when the
        /// task adds them.
        /// </summary>
        public bool LoadDash(string usedDashLink, int dashDisplayIndex)
        {
            // State from any earlier load is reset first, so an early false return leaves an empty
            // display instead of stale pages.
            _dashPages.Clear();
            dynamicElements.Clear();
            _dashContent = null;

            // Canvas children belong to the UI thread, so every change to them goes through the
            // dispatcher; Invoke blocks until it is done, which keeps the later steps in order.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Globals.display.canvas.Children.Clear();
            });

            if (usedDashLink != null)
            {
                using (StreamReader r = new StreamReader(usedDashLink))
                {
                    try
                    {
                        _dashContent = JsonConvert.DeserializeObject<GridDash>(r.ReadToEnd());
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Error deserializing dashboard: " + ex.ToString());
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            if (_dashContent == null || _dashContent.pages == null || _dashContent.pages.Count == 0)
            {
                return false;
            }

            int pageIndex = dashDisplayIndex;

            // Load active page first
            DashPage page = DrawPage(dashDisplayIndex);
            _dashPages.Add(page);

            Application.Current.Dispatcher.Invoke(() =>
            {
                Globals.display.canvas.Children.Add(page.Canvas);
            });
            // From here the live binding list holds only the active page's bindings.
            dynamicElements = page.DynamicElements;

            Logging.Info($"Loaded active dash page: {pageIndex}");

            // Load inactive pages in the background
            Task.Run(() =>
            {
                try
                {
                    foreach (Page p in _dashContent.pages)
                    {
                        // The active page was already drawn above, so it is skipped here to avoid
                        // a second entry for the same Index.
                        if (p.page != pageIndex)
                        {
                            DashPage inactivePage = DrawPage(p.page);
                            _dashPages.Add(inactivePage);
                            Logging.Info($"Loaded inactive dash page: {p.page}");
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception ends the loop, so pages after the failing one are never built,
                    // while pages already added stay usable.
                    Logging.Error("Error loading background pages: " + e.ToString());
                }
            });
            return true;
        }

        public void SwitchPage(int pageIndex)
        {
            // Reuses the prebuilt canvas instead of redrawing, so a switch only swaps one canvas
            // child and the live binding list.
            DashPage dashPage = _dashPages.Find(p => p.Index == pageIndex);
            Application.Current.Dispatcher.Invoke(() =>
            {
                Globals.display.canvas.Children.Clear();
                Globals.display.canvas.Children.Add(dashPage.Canvas);
            });
            dynamicElements = dashPage.DynamicElements;
        }

        private DashPage DrawPage(int page)
        {
            Logging.Info(page.ToString());
            // Finds the page by its page number, not by its position in the list.
            Page pageData = _dashContent.pages.Find(p => p.page == page);

            DashPage dashPage = new DashPage();
            dashPage.Index = pageData.page;
            // WPF elements have thread affinity, and DrawPage also runs on the background task, so
            // each element is created and attached inside a dispatcher call on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                dashPage.Canvas = new Canvas();
            });

            // The list is attached to the page before it is filled, so the page holds every
            // element added below.
            List<DynamicElement> dynamicElements = new List<DynamicElement>();
            dashPage.DynamicElements = dynamicElements;

            for (int i = 0; i < pageData.items.Count; i++)
            {
                PageItem dashItem = pageData.items[i];
                UIElement uiElement = null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The element is placed at the item's X and Y on the page canvas.
                    uiElement = dashItem.GetDashElement(_dashContent); // Convert item to element
                    dashPage.Canvas.Children.Add(uiElement);
                    Canvas.SetLeft(uiElement, dashItem.X);
                    Canvas.SetTop(uiElement, dashItem.Y);
                });

                // Only one level of children is walked. Child elements are added to the parent's
                // element, so for these three types GetDashElement must return a Canvas.
                if (dashItem.GetType() == typeof(PageGroup) || dashItem.GetType() == typeof(PageComponent) || dashItem.GetType() == typeof(PageInstance))
                {
                    foreach (PageItem item in (dashItem as PageGroup).items)
                    {
                        UIElement groupUiElement = null;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Logging.Info($"{page}: Drawing group item: {item.GetType().Name}");
                            groupUiElement = item.GetDashElement(_dashContent);
                            // For a plain group, child coordinates are turned from page space into
                            // the group canvas's own space. Example: a group at (100, 50) with a
                            // child at (120, 80) places the child at (20, 30) inside the group.
                            // Components and instances keep the child coordinates as given.
                            if (dashItem.GetType() == typeof(PageGroup))
                            {
                                item.X -= dashItem.X;
                                item.Y -= dashItem.Y;
                            }
                            ((Canvas)uiElement).Children.Add(groupUiElement);
                            Canvas.SetLeft(groupUiElement, item.X);
                            Canvas.SetTop(groupUiElement, item.Y);
                        });
                        // Each bound child gets its own DynamicElement tied to its own UI element,
                        // separate from any binding on the parent.
                        if (item.bindings.Count > 0)
                        {
                            dashPage.DynamicElements.Add(GetDynamicElement(item.bindings, groupUiElement));
                        }
                    }
                }
                if (dashItem.bindings.Count > 0)
                {
                    dashPage.DynamicElements.Add(GetDynamicElement(dashItem.bindings, uiElement));
                }
                Logging.Info($"{page}: ({i + 1}/{pageData.items.Count}) {dashItem.GetType().Name}");
            }

            return dashPage;
        }

        /// <summary>
        /// Compiles each binding into an ElementBinding that holds three things: an NCalc
        /// expression with custom functions, the sim data fields named by its bracketed parameters,
        /// and a DynamicBinding for the target property.
        /// </summary>
        private DynamicElement GetDynamicElement(List<PropertyBinding> bindings, UIElement uiElement)
        {
            DynamicElement dynamicElement = new DynamicElement();
            dynamicElement.Bindings = new List<ElementBinding>();

            foreach (PropertyBinding binding in bindings)
            {
                ElementBinding elementBinding = new ElementBinding();
                elementBinding.Parameters = new Dictionary<string, FieldInfo>();

                Expression expr = new Expression(binding.expression);
                // The handler closes over this elementBinding, so the state kept by changed()
                // belongs to one binding and is not shared.
                expr.EvaluateFunction += (name, args) =>
                {
                    if (name == "Array")
                    {
                        // Array(values, i) returns element i of an array-valued argument; the
                        // index must evaluate to a boxed int for the cast to succeed.
                        Array arr = (args.Parameters.Evaluate(0) as Array);

                        int index = (int)args.Parameters.Evaluate(1);
                        args.Result = arr.GetValue(index);
                    }
                    else if (name == "toTimeSpan")
                    {
                        // toTimeSpan reads its argument as milliseconds, and any non-numeric value
                        // gives a zero span. Example: toTimeSpan(90500) gives 1 minute 30.5
                        // seconds.
                        object val = args.Parameters.Evaluate(0);

                        // Handle different numeric types
                        if (val is double dVal)
                            args.Result = TimeSpan.FromMilliseconds(dVal);
                        else if (val is int iVal)
                            args.Result = TimeSpan.FromMilliseconds(iVal);
                        else if (val is long lVal)
                            args.Result = TimeSpan.FromMilliseconds(lVal);
                        else if (val is float fVal)
                            args.Result = TimeSpan.FromMilliseconds(fVal);
                        else
                            args.Result = TimeSpan.FromMilliseconds(0);

                    }
                    else if (name == "toTimeSpanSeconds")
                    {
                        // Same as toTimeSpan, except that the argument is in seconds.
                        object val = args.Parameters.Evaluate(0);

                        // Handle different numeric types
                        if (val is double dVal)
                            args.Result = TimeSpan.FromSeconds(dVal);
                        else if (val is int iVal)
                            args.Result = TimeSpan.FromSeconds(iVal);
                        else if (val is long lVal)
                            args.Result = TimeSpan.FromSeconds(lVal);
                        else if (val is float fVal)
                            args.Result = TimeSpan.FromSeconds(fVal);
                        else
                            args.Result = TimeSpan.FromSeconds(0);
                    }
                    else if (name == "changed")
                    {
                        // changed(value, ms) is true when value differs from the previous call's
                        // value, and stays true for ms milliseconds afterwards. Example with 500:
                        // a change at 0 ms gives true, the same value at 300 ms is still true, and
                        // at 600 ms it is false.
                        object tracked = args.Parameters.Evaluate(0);
                        int windowMs = (int)args.Parameters.Evaluate(1);

                        // The first call only records the value and returns false. LastChanged
                        // stays at its default, so an unchanged value before any real change falls
                        // outside every window and gives false.
                        if (elementBinding.LastValue == null)
                        {
                            elementBinding.LastValue = tracked;
                            elementBinding.LastChanged = default;
                            args.Result = false;
                            return;
                        }

                        // if the value has changed, record new stamp and return true
                        if (!tracked.Equals(elementBinding.LastValue))
                        {
                            elementBinding.LastValue = tracked;
                            elementBinding.LastChanged = DateTime.Now;
                            args.Result = true;
                        }
                        else
                        {
                            // return true until window elapses
                            args.Result = (DateTime.Now - elementBinding.LastChanged) <= TimeSpan.FromMilliseconds(windowMs);
                        }
                    }
                };

                // Collects the text inside each [...] pair. Example: "[dd.Speed] * 3.6" splits on
                // '[' into "" and "dd.Speed] * 3.6"; only the second contains ']', and it yields
                // "dd.Speed".
                var parameters = binding.expression
                    .Split('[')
                    .Where(x => x.Contains(']'))
                    .Select(x => x.Split(']')[0])
                    .ToList();

                foreach (string param in parameters)
                {
                    // Each bracketed name must contain a dot, because the part after it is read
                    // without a check. Only names prefixed dd are bound, each to the public field
                    // of the same name on the sim data struct.
                    string[] paramParts = param.Split('.');
                    string objName = paramParts[0];
                    string propertyName = paramParts[1];
                    if (objName == "dd")
                    {
                        FieldInfo fieldInfo = typeof(SimDataStruct.DataStruct).GetField(propertyName);
                        // A parameter used twice in one expression is registered once. The key is
                        // the full dd.Field text so that it matches the bracketed NCalc parameter
                        // name.
                        if (fieldInfo != null && !elementBinding.Parameters.ContainsKey(param))
                        {
                            elementBinding.Parameters.Add(param, fieldInfo);
                        }
                        else if (fieldInfo == null)
                        {
                            Logging.Error("Sim game data property not found: " + propertyName);
                        }
                    }
                }

                elementBinding.Expression = expr;
                elementBinding.UpdateRate = binding.updateInterval;

                // Closes the generic DynamicBinding over the target CLR type, for example
                // DynamicBinding<double> for x or DynamicBinding<string> for text.
                Type dynamicBindingType = typeof(DynamicBinding<>).MakeGenericType(_elementProperties[binding.property].Item1);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Built on the UI thread with the element and its dependency property as
                    // constructor arguments. Because Invoke is synchronous, bindings are added in
                    // source order.
                    DynamicBinding dynamicBinding = Activator.CreateInstance(dynamicBindingType, uiElement, _elementProperties[binding.property].Item2) as DynamicBinding;
                    elementBinding.Binding = dynamicBinding;
                    elementBinding.Type = _elementProperties[binding.property].Item1;
                    elementBinding.Format = binding.format;
                    elementBinding.Fallback = binding.fallback;

                    dynamicElement.Bindings.Add(elementBinding);
                });
            }

            return dynamicElement;
        }
    }

    /// <summary>
    /// Groups every binding that drives one UI element.
    /// </summary>
    public class DynamicElement
    {
        public List<ElementBinding> Bindings { get; set; }
    }

    /// <summary>
    /// One compiled binding from an expression to a single property of a UI element, with the
    /// conversion and fallback rules used when it is evaluated.
    /// </summary>
    public class ElementBinding
    {
        public Type Type { get; set; }
        public DynamicBinding Binding { get; set; }
        public Expression Expression { get; set; }
        public Dictionary<string, FieldInfo> Parameters { get; set; }
        public object Fallback { get; set; }
        public string Format { get; set; }
        /// <summary>
        /// Copied from the binding's update interval; GetValue does not read it.
        /// </summary>
        public int UpdateRate { get; set; }

        // for .changed() function
        public object LastValue { get; set; }
        /// <summary>
        /// Time of the last change seen by changed(); it keeps the DateTime default until the first
        /// change after the initial value.
        /// </summary>
        public DateTime LastChanged { get; set; }

        /// <summary>
        /// Loads every parameter from the current sim data, evaluates the expression and converts
        /// the result to Type. A failure while reading a parameter or while evaluating returns
        /// Fallback instead of throwing.
        /// </summary>
        public object GetValue()
        {
            foreach (var param in Parameters)
            {
                try
                {
                    // SimData.data is nullable; while it has no value, every parameter is set to
                    // Fallback.
                    var simData = SimData.data;
                    if (simData != null)
                    {
                        // FieldInfo.GetValue takes an object, so the struct is boxed before the
                        // field is read.
                        object boxedStruct = simData.Value;
                        var val = param.Value.GetValue(boxedStruct);
                        Expression.Parameters[param.Key] = val ?? Fallback;
                    }
                    else
                    {
                        Expression.Parameters[param.Key] = Fallback;
                    }
                }
                catch (Exception e)
                {
                    // Returns at the first failing parameter, so the expression is not evaluated
                    // at all.
                    Logging.Error("Error getting parameter " + param.Key + ": " + e.Message);
                    return Fallback;
                }
            }

            try
            {
                object value = Expression.Evaluate();

                if (Type == typeof(Visibility))
                {
                    // A true result shows the element; any other result gives Hidden, which in WPF
                    // keeps the element's layout space.
                    return Convert.ToBoolean(value) ? Visibility.Visible : Visibility.Hidden;
                }
                else if (Type == typeof(string))
                {
                    // A Format that is empty or holds the literal text null means the value is not
                    // formatted.
                    if (Format != "null" && !string.IsNullOrEmpty(Format))
                    {
                        // Formatting numbers
                        switch (value)
                        {
                            // Numbers use invariant culture, so format "0.0" on 12.345 gives
                            // "12.3" with a dot on every machine.
                            case double dblVal:
                                return dblVal.ToString(Format, CultureInfo.InvariantCulture);
                            case int intVal:
                                return intVal.ToString(Format, CultureInfo.InvariantCulture);
                            case long lngVal:
                                return lngVal.ToString(Format, CultureInfo.InvariantCulture);
                            case float fltVal:
                                return fltVal.ToString(Format, CultureInfo.InvariantCulture);
                            case decimal decVal:
                                return decVal.ToString(Format, CultureInfo.InvariantCulture);

                            // Formatting TimeSpan
                            case TimeSpan tsVal:
                                // TimeSpan and DateTime use the current culture, and custom
                                // TimeSpan formats need literal separators escaped, for example
                                // mm\:ss.
                                return tsVal.ToString(Format);

                            // Formatting DateTime
                            case DateTime dtVal:
                                return dtVal.ToString(Format);

                            // Formatting DateTimeOffset
                            case DateTimeOffset dtoVal:
                                // Offsets are turned into UTC before formatting.
                                return dtoVal.UtcDateTime.ToString(Format);

                            default:
                                return value.ToString();
                        }
                    }
                    else
                    {
                        return value.ToString();
                    }
                }
                else if (Type == typeof(SolidColorBrush))
                {
                    // Brushes are DispatcherObjects, so the brush is built on the UI thread. A
                    // value that is not a color string becomes Transparent rather than Fallback.
                    SolidColorBrush brush = new SolidColorBrush();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            Color color = (Color)ColorConverter.ConvertFromString(value.ToString());
                            brush = new SolidColorBrush(color);
                        }
                        catch
                        {
                            brush = new SolidColorBrush(Colors.Transparent);
                        }
                    });
                    return brush;
                }
                else
                {
                    // The remaining mapped types are doubles, converted with invariant culture, so
                    // a string result of "1.5" becomes 1.5.
                    return Convert.ChangeType(value, Type, CultureInfo.InvariantCulture);
                }
            }
            catch (NullReferenceException nre)
            {
                Logging.Error("NullReferenceException in binding expression: " + nre.Message);
                return Fallback;
            }
            catch (Exception e)
            {
                Logging.Error("Error evaluating binding expression: " + e.Message);
                return Fallback;
            }
        }
    }
    /// <summary>
    /// One prebuilt page: its number, its canvas, and the bindings that update it.
    /// </summary>
    public class DashPage
    {
        public int Index { get; set; }
        public Canvas Canvas { get; set; }
        public List<DynamicElement> DynamicElements { get; set; }
    }
}
