using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DDU10Display
{
    /// <summary>
    /// Draws dash items as WPF elements: a text as a TextBlock, a rectangle as a Border, a group (component,
    /// instance) as a Canvas that HandleData fills with its items.
    /// </summary>
    public static class DashElements
    {
        public static UIElement GetDashElement(this PageItem item, GridDash dash)
        {
            FrameworkElement element;
            switch (item)
            {
                case PageText text:
                    element = new TextBlock
                    {
                        Text = text.text,
                        FontFamily = new FontFamily(text.font),
                        FontSize = text.fontSize,
                        Foreground = GetBrush(text.color)
                    };
                    break;
                case PageRectangle rectangle:
                    element = new Border
                    {
                        Background = GetBrush(rectangle.fill),
                        BorderBrush = GetBrush(rectangle.stroke),
                        BorderThickness = new Thickness(rectangle.strokeThickness)
                    };
                    break;
                default:
                    element = new Canvas();
                    break;
            }

            element.Width = item.width;
            element.Height = item.height;
            element.Opacity = item.opacity;
            // a "rotation" binding turns this transform
            element.RenderTransform = new RotateTransform(item.rotation);
            return element;
        }

        private static Brush GetBrush(string color)
        {
            return (Brush)new BrushConverter().ConvertFromString(color);
        }
    }
}
