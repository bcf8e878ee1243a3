/*
 * Defines two attachable boolean flags, Button and Button2, that any UIElement can carry. Each
 * flag has a static setter and getter pair that reads or writes the value stored on the element
 * itself.
 */
using System.Windows;

namespace RaceDirector.Views.P963
{
    public class DirectInput
    {
        /// <summary>
        /// Registered with a default of false, so GetButton returns false for any element where it
        /// was never set.
        /// </summary>
        public static readonly DependencyProperty ButtonProperty =
             DependencyProperty.RegisterAttached("Button", typeof(bool), typeof(DirectInput),
                 new FrameworkPropertyMetadata(false));

        public static void SetButton(UIElement element, bool value)
        {
            element.SetValue(ButtonProperty, value);
        }

        public static bool GetButton(UIElement element)
        {
            return (bool)element.GetValue(ButtonProperty);
        }

        public static readonly DependencyProperty Button2Property =
         DependencyProperty.RegisterAttached("Button2", typeof(bool), typeof(DirectInput),
             new FrameworkPropertyMetadata(false));


        public static void SetButton2(UIElement element, bool value)
        {
            element.SetValue(Button2Property, value);
        }

        public static bool GetButton2(UIElement element)
        {
            return (bool)element.GetValue(Button2Property);
        }
    }
}
