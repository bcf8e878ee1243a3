/*
 * Registers an attached boolean property named Button, which defaults to false and can be set on
 * Ellipse elements from XAML.
 */
using System;
using System.Windows;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Path = System.Windows.Shapes.Path;

namespace RaceDirector.Views.P911
{
    /// <summary>
    /// Attached property handler for DirectInput button LED indicators (P911)
    /// </summary>
    public class DirectInput
    {
        public static readonly DependencyProperty ButtonProperty =
            DependencyProperty.RegisterAttached("Button", typeof(bool), typeof(DirectInput), new FrameworkPropertyMetadata(false));

        public static void SetButton(Ellipse element, Boolean value)
        {
            // Stores the flag in the element's own dependency-property storage, so each ellipse
            // keeps its own value.
            element.SetValue(ButtonProperty, value);
        }
        public static Boolean GetButton(Ellipse element)
        {
            // An ellipse with no value set returns the registered default false, so the unboxing
            // cast succeeds.
            return (bool)element.GetValue(ButtonProperty);
        }
    }
}
