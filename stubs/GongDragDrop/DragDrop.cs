// Stand-in for GongSolutions.Wpf.DragDrop (package gong-wpf-dragdrop, not served here): the drop-target
// interfaces and the attached properties RaceDirector uses. IsDropTarget routes WPF's drag events to the
// DropHandler (or a DataContext that is an IDropTarget); IsDragSource drags the item under the mouse.
// No adorners are drawn.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// The public IDropInfo has many more members, such as the drag info, the target collection and
    /// the target item; this stub offers only these five.
    /// </summary>
    public interface IDropInfo
    {
        object Data { get; }
        int InsertIndex { get; }
        UIElement VisualTarget { get; }
        DragDropEffects Effects { get; set; }
        Type DropTargetAdorner { get; set; }
    }

    public interface IDropHintInfo
    {
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);
        void DragOver(IDropInfo dropInfo);
        void DragLeave(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public static class DropTargetAdorners
    {
        /// <summary>
        /// Returns the type of this class itself, a fixed value from which no adorner is drawn; the
        /// public library returns its insertion adorner type, which draws a line at the drop point.
        /// </summary>
        public static Type Insert => typeof(DropTargetAdorners);
    }

    internal class DropInfo : IDropInfo
    {
        public object Data { get; set; }
        public int InsertIndex { get; set; }
        public UIElement VisualTarget { get; set; }
        public DragDropEffects Effects { get; set; }
        public Type DropTargetAdorner { get; set; }
    }

    public static class DragDrop
    {
        /// <summary>Data format under which a drag started here carries its item.</summary>
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";

        private static Point _dragStartPoint;
        private static object _dragItem;

        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
                new PropertyMetadata(false, IsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop),
                new PropertyMetadata(false, IsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void IsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
                return;
            element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= DragSource_PreviewMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += DragSource_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
                return;
            element.DragEnter -= DropTarget_DragEnter;
            element.DragOver -= DropTarget_DragOver;
            element.DragLeave -= DropTarget_DragLeave;
            element.Drop -= DropTarget_Drop;
            element.AllowDrop = (bool)e.NewValue;
            if (element.AllowDrop)
            {
                element.DragEnter += DropTarget_DragEnter;
                element.DragOver += DropTarget_DragOver;
                element.DragLeave += DropTarget_DragLeave;
                element.Drop += DropTarget_Drop;
            }
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var element = (UIElement)sender;
            _dragStartPoint = e.GetPosition(element);
            _dragItem = ItemUnderMouse(element, e.OriginalSource as DependencyObject);
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var element = (UIElement)sender;
            if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector moved = e.GetPosition(element) - _dragStartPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            object item = _dragItem;
            _dragItem = null;
            System.Windows.DragDrop.DoDragDrop(element, new DataObject(DataFormat, item),
                DragDropEffects.Copy | DragDropEffects.Move);
        }

        private static void DropTarget_DragEnter(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.DragEnter(i));
        private static void DropTarget_DragOver(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.DragOver(i));
        private static void DropTarget_DragLeave(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.DragLeave(i));
        private static void DropTarget_Drop(object sender, DragEventArgs e) => Route(sender, e, (h, i) => h.Drop(i));

        /// <summary>Hands a WPF drag event to the element's drop handler and copies its effects back.</summary>
        private static void Route(object sender, DragEventArgs e, Action<IDropTarget, IDropInfo> call)
        {
            var element = (UIElement)sender;
            IDropTarget handler = GetDropHandler(element) ?? (element as FrameworkElement)?.DataContext as IDropTarget;
            // With neither a DropHandler nor a DataContext that is an IDropTarget, the event goes
            // unhandled here. The public library instead falls back to its default drop handler,
            // which moves or copies the dragged item into the target collection.
            if (handler == null)
                return;
            var dropInfo = new DropInfo
            {
                Data = e.Data.GetDataPresent(DataFormat) ? e.Data.GetData(DataFormat) : e.Data,
                InsertIndex = InsertIndex(element, e),
                VisualTarget = element,
                Effects = DragDropEffects.None
            };
            call(handler, dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        /// <summary>
        /// The index in the items control at which a drop under the mouse inserts: before the item under the
        /// mouse if it is over its upper half, after it if over its lower half, and at the end past the last item.
        /// </summary>
        private static int InsertIndex(UIElement element, DragEventArgs e)
        {
            if (element is not ItemsControl itemsControl)
                return 0;
            if (e.OriginalSource is not DependencyObject source ||
                ItemsControl.ContainerFromElement(itemsControl, source) is not FrameworkElement container)
                return itemsControl.Items.Count;
            int index = itemsControl.ItemContainerGenerator.IndexFromContainer(container);
            if (index < 0)
                return itemsControl.Items.Count;
            return e.GetPosition(container).Y > container.ActualHeight / 2 ? index + 1 : index;
        }

        private static object ItemUnderMouse(UIElement element, DependencyObject source)
        {
            if (element is not ItemsControl itemsControl || source == null)
                return null;
            DependencyObject container = ItemsControl.ContainerFromElement(itemsControl, source);
            if (container == null)
                return null;
            object item = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            return item == DependencyProperty.UnsetValue ? null : item;
        }
    }
}
