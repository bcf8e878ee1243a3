using System.Windows;
using System.Windows.Media;

namespace DDU10Display.DashDisplay
{
    /// <summary>
    /// Sets one dependency property of a dash element to each value its binding evaluates to.
    /// </summary>
    public class DynamicBinding<T> : DynamicBinding
    {
        private readonly DependencyObject _target;
        private readonly DependencyProperty _property;

        public DynamicBinding(UIElement element, DependencyProperty property)
        {
            // The angle belongs to the element's RotateTransform, every other property to the element itself
            _target = property.OwnerType == typeof(RotateTransform) ? element.RenderTransform : element;
            _property = property;
        }

        public override void Update(object value)
        {
            if (value is T typedValue)
            {
                _target.Dispatcher.Invoke(() => _target.SetValue(_property, typedValue));
            }
        }
    }
}
