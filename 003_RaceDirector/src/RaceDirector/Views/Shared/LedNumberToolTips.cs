using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using RaceDirector.Views.Converters;

namespace RaceDirector.Views.Shared
{
    /// <summary>
    /// Attaches a tooltip to every rendered LED in a view, showing the LED's number
    /// on hover.
    /// </summary>
    internal static class LedNumberToolTips
    {
        private const int FunkyLedIndexOffset = 25;
        private const int InitialShowDelayMs = 200;

        private static readonly IntegerIncrementConverter NumberConverter = new IntegerIncrementConverter();

        private static readonly Regex IndexPattern =
            new Regex("(Funky)?LedColours\\[(\\d+)\\]", RegexOptions.Compiled);

        public static void Attach(DependencyObject root)
        {
            // Walks the logical tree, not the visual tree, so this works before templates are
            // applied.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is Shape led)
                {
                    // A Shape whose Fill is unbound or bound to another path gets a null or
                    // unmatched path, yields -1 and gets no tooltip.
                    int ledIndex = ParseLedIndex(BindingOperations.GetBinding(led, Shape.FillProperty)?.Path?.Path);
                    if (ledIndex >= 0)
                    {
                        AddToolTip(ClickTarget(led), ledIndex);
                    }
                }

                // The LED itself is also recursed into, and logical children can be plain content
                // such as strings, so only DependencyObjects are walked.
                if (child is DependencyObject dependencyObject)
                {
                    Attach(dependencyObject);
                }
            }
        }

        /// <summary>
        /// The LED's canvas, when a cursor is set locally on it, so the tooltip shares
        /// the canvas' mouse bounds; otherwise the LED itself.
        /// </summary>
        private static FrameworkElement ClickTarget(Shape led)
        {
            // ReadLocalValue returns UnsetValue unless the cursor was set directly on the canvas,
            // so inherited or styled cursors do not redirect the tooltip.
            return led.Parent is Canvas canvas && canvas.ReadLocalValue(FrameworkElement.CursorProperty) is Cursor
                       ? canvas
                       : (FrameworkElement)led;
        }

        /// <summary>
        /// Assigns the tooltip and re-applies it each time the tooltip opens.
        /// </summary>
        private static void AddToolTip(FrameworkElement element, int ledIndex)
        {
            element.ToolTip = ToolTipText(ledIndex);
            ToolTipService.SetInitialShowDelay(element, InitialShowDelayMs);
            element.ToolTipOpening += (s, e) => element.ToolTip = ToolTipText(ledIndex);
        }

        /// <summary>
        /// Goes from a binding path such as "RawLeCircuitSetup.BackgroundLedColours[3]" or
        /// "RawLeCircuitSetup.FunkyLedColours[3]" to the LED index; funky LEDs are offset
        /// by 25. -1 for every other bound Fill.
        /// </summary>
        internal static int ParseLedIndex(string bindingPath)
        {
            if (bindingPath == null)
            {
                return -1;
            }

            Match match = IndexPattern.Match(bindingPath);
            if (!match.Success)
            {
                return -1;
            }

            int index = int.Parse(match.Groups[2].Value);
            // Group 1 only succeeds when the "Funky" prefix matched; "FunkyLedColours[3]" gives 25
            // + 3 = 28.
            return match.Groups[1].Success ? FunkyLedIndexOffset + index : index;
        }

        /// <summary>
        /// "LED N" - the number produced by the same converter that formats an LED setup
        /// textbox.
        /// </summary>
        internal static string ToolTipText(int ledIndex)
        {
            return $"LED {NumberConverter.Convert(ledIndex, typeof(object), null, CultureInfo.InvariantCulture)}";
        }
    }
}
