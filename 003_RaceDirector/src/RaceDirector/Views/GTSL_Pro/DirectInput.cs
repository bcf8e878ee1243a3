/*
 * Declares an attached boolean property, false by default, that can be set on and read from
 * Ellipse elements through static accessors.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Shapes;

namespace RaceDirector.Views.GTSL_Pro
{
    public class DirectInput
    {
        /// <summary>
        /// Registered as attached, so any Ellipse can carry the value without this class owning it.
        /// </summary>
        public static readonly DependencyProperty ButtonProperty =
             DependencyProperty.RegisterAttached("Button", typeof(bool), typeof(DirectInput), new FrameworkPropertyMetadata(false));
        public static void SetButton(Ellipse element, bool value)
        {
            element.SetValue(ButtonProperty, value);
        }
        public static bool GetButton(Ellipse element)
        {
            return (bool)element.GetValue(ButtonProperty);
        }
    }
}
