/*
 * Each LED effect is edited inside an expander, and this control ties that expander to the LED
 * device found by walking up the visual tree to the nearest ILedControl. Expanding one effect
 * raises a static event so every other instance collapses its own expander. It then blocks the
 * device's LEDs, switches it into LED-choosing mode for that effect and scrolls the expander into
 * view with an animation driven through ScrollAnimator. Collapsing unblocks and resets the device.
 * Colour edits go through a modal picker and are written back into TargetColours before a preview
 * is pushed to the device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using RaceDirector.Views.popups;
using Wpf.Ui.Input;


namespace RaceDirector.Views
{
    public partial class LedEffectView : UserControl
    {
        /// <summary>
        /// The key of the pair identifies the entry in the effect's TargetColours list and the
        /// value is its current colour; ColorChoice matches entries by this key, not by position.
        /// </summary>
        public RelayCommand<KeyValuePair<int, System.Windows.Media.Color>> ColorChoiceCommand { get; set; }
        public RelayCommand<LedEffect> ChooseLedsCommand { get; set; }
        public RelayCommand<LedEffect> AddAllLedsCommand { get; set; }
        public RelayCommand<LedEffect> RemoveAllLedsCommand { get; set; }
        
        /// <summary>
        /// The commands are plain properties with no change notification, so they are assigned
        /// before InitializeComponent and already exist when the XAML bindings are built.
        /// </summary>
        public LedEffectView()
        {
            ColorChoiceCommand = new RelayCommand<KeyValuePair<int, Color>>(ColorChoice);
            ChooseLedsCommand = new RelayCommand<LedEffect>(ChooseLeds);
            AddAllLedsCommand = new RelayCommand<LedEffect>(AddAllLeds);
            RemoveAllLedsCommand = new RelayCommand<LedEffect>(RemoveAllLeds);
         
            InitializeComponent();

            // Subscribe to the event
            ExpanderStateChanged += OnAnotherExpanderStateChanged;

            // Unsubscribe when the control is unloaded to prevent memory leaks
            Unloaded += (s, e) =>
            {
                // The static event holds a reference to each subscribed instance, so removing the
                // handler on Unloaded lets an unloaded view be collected.
                ExpanderStateChanged -= OnAnotherExpanderStateChanged;
            };
        }
        
        // Define a static event
        public static event EventHandler<Expander> ExpanderStateChanged;
        /// <summary>
        /// These four events pass the type of the device's ParentDevice, which is null when the
        /// device has no parent device.
        /// </summary>
        public static event Action<Type> EncoderEffectOpened;
        public static event Action<Type> EncoderEffectClosed;
        public static event Action<Type> FunkySwitchEffectOpened;
        public static event Action<Type> FunkySwitchEffectClosed;

        // Event handler to respond to the expander state changes
        private void OnAnotherExpanderStateChanged(object sender, Expander expandedExpander)
        {
            // The sender is the view that raised the event, so the view whose expander just opened
            // skips its own handler.
            if (sender == this) return; // Ignore self
            
            // Collapse this expander if it's not the one that changed
            var thisExpander = FindName("effectExpander") as Expander;
            // Comparing with the opened expander as well guards against collapsing the very
            // expander that was opened.
            if (thisExpander != null && thisExpander != expandedExpander)
            {
                thisExpander.IsExpanded = false;
            }
        }
        
        /// <summary>
        /// Opens the colour picker for one LED entry and blocks until it closes. On OK it
        /// overwrites that entry, or every entry when ApplyToAll is set, and then pushes a preview
        /// to the device. Cancelling, a missing LedEffect DataContext or a key no longer in the
        /// list changes nothing.
        /// </summary>
        private void ColorChoice(KeyValuePair<int, System.Windows.Media.Color> color)
        {
            
            var picker = new Views.popups.Modals_ColorPicker();
            picker.Owner = Application.Current.MainWindow;
            
            picker.SelectedColor = color.Value;
            
            // Set the initial LED count for color mirroring
            var effect = DataContext as LedEffect;
            // SelectedLedCount is only passed on when the nearest ILedControl ancestor is an
            // MLD.BaseMldLedControl; otherwise the picker keeps its own default.
            if (effect?.TargetColours != null && FindParentLedControl() is MLD.BaseMldLedControl mldControl)
            {
                picker.SelectedLedCount = effect.TargetColours.Count;
            }
            
            // ShowDialog is modal, so DialogResult is read only after the user has closed the
            // picker.
            picker.ShowDialog();
            
            if (picker.DialogResult == true)
            {
                var tempColor = new KeyValuePair<int, System.Windows.Media.Color>(color.Key, picker.SelectedColor);
                var ledeffect = DataContext as LedEffect;
                if (ledeffect != null)
                {
                    // Find the index of the item with the matching key
                    int index = -1;
                    // The list is searched linearly and the first entry with a matching key wins.
                    // For example, clicking key 5 in [(3,red),(5,blue)] gives index 1.
                    for (int i = 0; i < ledeffect.TargetColours.Count; i++)
                    {
                        if (ledeffect.TargetColours[i].Key == color.Key)
                        {
                            index = i;
                            break;
                        }
                    }
                    
                    // Only update if a matching key was found
                    if (index >= 0)
                    {
                        // ApplyToAll keeps every key and replaces only the colours, so the list's
                        // length and order stay the same. The clicked key must still be present
                        // for this branch to run.
                        if (picker.ApplyToAll)
                        {
                            // Apply selected color to all LEDs
                            for (int i = 0; i < ledeffect.TargetColours.Count; i++)
                            {
                                int key = ledeffect.TargetColours[i].Key;
                                ledeffect.TargetColours[i] = new KeyValuePair<int, Color>(key, picker.SelectedColor);
                            }
                        }
                        else
                        {
                            // Just update the single selected color
                            ledeffect.TargetColours.RemoveAt(index);
                            // Together with the RemoveAt above, this puts the new pair back at the
                            // same index, so the LED order in the list is kept.
                            ledeffect.TargetColours.Insert(index, tempColor);
                        }
                        
                        // Find the parent LedControl first
                        DependencyObject parent = this;
                        // The walk stops at the first ancestor implementing ILedControl, or with
                        // null at the root when there is none, in which case no preview is sent.
                        while (parent != null && !(parent is ILedControl))
                        {
                            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                        }
                        
                        var ledControl = parent as ILedControl;
                        if (ledControl != null)
                        {
                            var device = ledControl.GetLedDevice();
                            if (device != null)
                            {
                                // The LEDs are blocked first, then the preview is drawn, then a
                                // frame update is forced so the new colours show on the device at
                                // once.
                                device.BlockLeds();
                                device.ShowPreview(ledeffect.TargetColours, ledeffect);
                                device.ForceFrameUpdate();

                                // Update the last used color property
                                device.UpdateLastUsedColor(picker.SelectedColor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This handles the expander opening, and async void lets it wait without blocking the UI
        /// thread. The other views are told to collapse before the device is touched. The effect is
        /// read from the expander's DataContext, not from this view's.
        /// </summary>
        private async void SelectEffect(object sender, RoutedEventArgs e)
        {

            var expander = sender as Expander;

            var effect = expander?.DataContext as LedEffect;

            // If this expander is being expanded, notify other expanders to collapse
            if (expander != null && expander.IsExpanded)
            {
                // Fire the event
                ExpanderStateChanged?.Invoke(this, expander);
            }

            DependencyObject parent = expander;

            while (parent != null && !(parent is ILedControl))
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            // Both the ancestor and its device must exist; otherwise the device steps are skipped
            // but the scroll below still runs.
            if (parent is ILedControl ledControl && ledControl.GetLedDevice() is LedDevice leddevice)
            {

                //if the ledDevice is currently in the process of blocking leds we will wait before proceeding
                if (leddevice.BlockLedsStatus == true) await Task.Delay(50);

                // If another block is in progress the handler waits 50 ms once, without checking
                // the status again, and then blocks.
                leddevice.BlockLeds();

                // A null effect leaves nothing to choose LEDs for, so the device display is reset
                // for editing instead.
                if (effect == null) leddevice.ResetShowLedsForEdit(null);

                if (effect != null)
                {
                    leddevice.EnableChooseLeds(effect);
                    
                    var deviceType = leddevice.ParentDevice?.GetType();
                    if (effect is EncoderEffect) EncoderEffectOpened?.Invoke(deviceType);
                    else if (effect is FunkySwitchEffect) FunkySwitchEffectOpened?.Invoke(deviceType);
                }
            }

            // The short delay gives the expanded content time to be laid out before its height is
            // measured for scrolling.
            await Task.Delay(100);

            // Auto-scroll to make the expander fully visible
            ScrollExpanderIntoView(expander);
            
        }
        
        /// <summary>
        /// Scrolls the smallest amount that brings the expander into view. With viewport 400 and
        /// offset 100, an expander from 450 to 650 ends below 500, so the target is 650 - 400 + 30
        /// = 280, clamped to ScrollableHeight. An expander starting at 60, above 100, gives 60 - 20
        /// = 40. An expander taller than the viewport is aligned by its bottom, so its top can end
        /// up above the view.
        /// </summary>
        private void ScrollExpanderIntoView(Expander expander)
        {
            try
            {
                // Find the ScrollViewer
                var scrollViewer = FindScrollViewer(expander);
                if (scrollViewer == null)
                {
                    Classes.Logging.Error("ScrollViewer not found");
                    return;
                }
                
                // Force layout update
                expander.UpdateLayout();
                scrollViewer.UpdateLayout();
                
                // Make sure we're actually viewing the scroll panel
                double viewportHeight = scrollViewer.ViewportHeight;
                double currentOffset = scrollViewer.VerticalOffset;

                FrameworkElement scrollContent = scrollViewer.Content as FrameworkElement;
                if (scrollContent == null)
                {
                    Classes.Logging.Error("ScrollViewer content not found");
                    return;
                }
                
                GeneralTransform transform;
                try
                {
                    // The position is taken relative to the scroll content, which uses the same
                    // coordinates as VerticalOffset. TransformToAncestor throws when the content
                    // is not an ancestor of the expander, so that case only logs and returns.
                    transform = expander.TransformToAncestor(scrollContent);
                }
                catch (Exception ex)
                {
                    Classes.Logging.Error($"Transform failed: {ex.Message}");
                    return;
                }

                var expanderPosition = transform.Transform(new Point(0, 0));
                
                double expanderHeight = expander.ActualHeight;
                
                // Calculate visible area
                double visibleAreaTop = currentOffset;
                double visibleAreaBottom = currentOffset + viewportHeight;
                double expanderTop = expanderPosition.Y;
                double expanderBottom = expanderPosition.Y + expanderHeight;
                
                // Check if expander is fully visible and NOT near the bottom - add some padding
                if (expanderBottom > visibleAreaBottom)
                {
                    // Expander bottom is below visible area - need to scroll down
                    int padding = 30;
                    double targetOffset = expanderBottom - viewportHeight + padding;
                    
                    // Make sure we don't overshoot the bottom
                    double maxScrollOffset = scrollViewer.ScrollableHeight;
                    targetOffset = Math.Max(0, Math.Min(targetOffset, maxScrollOffset));
                    
                    AnimateScrollTo(scrollViewer, targetOffset);
                }
                else if (expanderTop < visibleAreaTop)
                {
                    // Expander top is above visible area - need to scroll up
                    int padding = 20; // 20 pixels of padding
                    double targetOffset = expanderTop - padding;
                    targetOffset = Math.Max(0, targetOffset);
                    
                    AnimateScrollTo(scrollViewer, targetOffset);
                }
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Error in ScrollExpanderIntoView: {ex.Message}");
                Classes.Logging.Error($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// An enclosing ScrollViewer is preferred. Failing that, the nearest UserControl ancestor
        /// is searched, first for an element named scrollViewer and then for the first ScrollViewer
        /// found depth-first among its descendants. It returns null when all three fail.
        /// </summary>
        private ScrollViewer FindScrollViewer(DependencyObject element)
        {
            // First try to find a parent scroll viewer
            var scrollViewer = FindParentOfType<ScrollViewer>(element);
            if (scrollViewer != null)
                return scrollViewer;
            
            // If not found, look for it in the visual tree by finding the EffectInfo UserControl
            var effectInfoControl = FindParentOfType<UserControl>(element);
            if (effectInfoControl != null)
            {
                // Try to find the named scrollViewer
                var namedScrollViewer = (effectInfoControl as FrameworkElement)?.FindName("scrollViewer") as ScrollViewer;
                if (namedScrollViewer != null)
                    return namedScrollViewer;
                
                // Try to find child ScrollViewer
                return FindChildOfType<ScrollViewer>(effectInfoControl);
            }
            
            return null;
        }
        
        
        /// <summary>
        /// Scrolls smoothly from the current offset to the target over 300 ms. Moves of less than
        /// one pixel are ignored so no animation starts for nothing.
        /// </summary>
        private void AnimateScrollTo(ScrollViewer scrollViewer, double targetOffset)
        {
            double currentOffset = scrollViewer.VerticalOffset;
            double distance = targetOffset - currentOffset;
            
            // Skip tiny scrolls
            if (Math.Abs(distance) < 1.0) return;
            
            // Create storyboard for smooth scrolling
            var duration = TimeSpan.FromMilliseconds(300);
            // QuadraticEase uses its default easing mode, so the scroll speeds up and slows down
            // rather than moving at a constant rate.
            var animation = new DoubleAnimation
            {
                From = currentOffset,
                To = targetOffset,
                Duration = duration,
                EasingFunction = new QuadraticEase()
            };
            
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            
            // Use ScrollAnimator to animate the scroll offset
            var scrollAnimator = new ScrollAnimator(scrollViewer);
            // VerticalOffset on ScrollViewer is read-only and cannot be animated directly, so the
            // animation targets the helper's property and its change callback applies each value.
            Storyboard.SetTarget(animation, scrollAnimator);
            Storyboard.SetTargetProperty(animation, new PropertyPath(ScrollAnimator.ScrollOffsetProperty));
            
            storyboard.Begin();
        }

        /// <summary>
        /// Runs when the expander collapses. It unblocks the device's LEDs, resets what they show
        /// and raises the matching closed event, mirroring what SelectEffect does on opening.
        /// Nothing happens without an ILedControl ancestor or a device.
        /// </summary>
        private void UnSelectEffect(object sender, RoutedEventArgs e)
        {

            // The pattern match already excludes null, so the expander is non-null from here on.
            if (sender is not Expander expander)
                return;

            var effect = expander?.DataContext as LedEffect;

            DependencyObject parent = expander;

            while (parent != null && !(parent is ILedControl))
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            if (parent is ILedControl ledControl)
            {
                LedDevice leddevice = ledControl.GetLedDevice();

                if (leddevice != null)
                {
                    // The LEDs are unblocked before the display is reset, the reverse of the
                    // block-then-edit order used on opening.
                    leddevice.UnBlockLeds();
                    leddevice.ResetShowLeds();
                    
                    // Fire event when effect is closed
                    var deviceType = leddevice.ParentDevice?.GetType();
                    if (effect is EncoderEffect) EncoderEffectClosed?.Invoke(deviceType);
                    else if (effect is FunkySwitchEffect) FunkySwitchEffectClosed?.Invoke(deviceType);
                }
            }
        }

        // Custom scroll animator class
        public class ScrollAnimator : DependencyObject
        {
            /// <summary>
            /// A DependencyObject holding one animatable double. Each new value is forwarded to the
            /// ScrollViewer given to its constructor, and one instance is made for each scroll
            /// animation.
            /// </summary>
            public static readonly DependencyProperty ScrollOffsetProperty =
                DependencyProperty.Register(
                    nameof(ScrollOffset),
                    typeof(double),
                    typeof(ScrollAnimator),
                    new PropertyMetadata(0.0, OnScrollOffsetChanged));

            public double ScrollOffset
            {
                get => (double)GetValue(ScrollOffsetProperty);
                set => SetValue(ScrollOffsetProperty, value);
            }
            
            private readonly ScrollViewer _scrollViewer;

            public ScrollAnimator(ScrollViewer scrollViewer)
            {
                _scrollViewer = scrollViewer;
            }

            private static void OnScrollOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                var animator = (ScrollAnimator)d;
                // This runs on every animated frame, moving the ScrollViewer to the interpolated
                // offset.
                animator._scrollViewer.ScrollToVerticalOffset((double)e.NewValue);
            }
        }

        /// <summary>
        /// Builds a context menu with one "Copy to" item for each target offered by the enclosing
        /// LedEffectsControl. The click is marked handled so it stops bubbling to ancestors, and no
        /// menu opens without a LedEffect DataContext, that control or any targets.
        /// </summary>
        private void CopyToButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button button) return;

            // Get the LED effect from the DataContext
            var effect = DataContext as LedEffect;
            if (effect == null) return;

            // Find the parent LedEffectsControl
            var controlEffects = FindParentOfType<RaceDirector.Views.Shared.LedEffectsControl>(this);
            if (controlEffects == null) return;

            // The targets are copied into a list once, so the menu reflects them as they were when
            // the button was clicked.
            var targets = controlEffects.UnitCopyTargets?.ToList();
            if (targets == null || targets.Count == 0) return;

            var contextMenu = new ContextMenu { PlacementTarget = button };
            foreach (var targetData in targets)
            {
                // The label comes from a string DisplayLabel property found by reflection if the
                // target type has one, and otherwise from ToString.
                var label = targetData.GetType().GetProperty("DisplayLabel")?.GetValue(targetData) as string
                            ?? targetData.ToString();
                var menuItem = new MenuItem { Header = $"Copy to {label}" };
                // Each menu item's handler keeps its own target, so clicking it copies to that
                // item's target.
                object capturedTarget = targetData;
                menuItem.Click += (_, _) => controlEffects.CopyEffectTo(effect, capturedTarget);
                contextMenu.Items.Add(menuItem);
            }
            // Setting IsOpen shows the menu at its PlacementTarget, the clicked button.
            contextMenu.IsOpen = true;
        }

        // Helper method to find parent LedControl from any child element
        private ILedControl FindParentLedControl()
        {
            // Returns null when no ancestor implements ILedControl.
            DependencyObject parent = this;
            while (parent != null && !(parent is ILedControl))
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return parent as ILedControl;
        }

        /// <summary>
        /// Does nothing when there is no ILedControl ancestor or it returns no device.
        /// </summary>
        private void AddAllLeds(LedEffect effect)
        {
            DependencyObject parent = this;
            while (parent != null && !(parent is ILedControl))
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        
            if (parent is ILedControl ledControl)
            {
                var device = ledControl.GetLedDevice();
                device?.AddAllLeds(effect);
            }
        }
        
        /// <summary>
        /// This works like AddAllLeds but tells the device to remove every LED from the effect.
        /// </summary>
        private void RemoveAllLeds(LedEffect effect)
        {
            DependencyObject parent = this;
            while (parent != null && !(parent is ILedControl))
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        
            if (parent is ILedControl ledControl)
            {
                var device = ledControl.GetLedDevice();
                device?.RemoveAllLeds(effect);
            }
        }
        
        /// <summary>
        /// The loop breaks at the first ILedControl ancestor, so only the nearest LED control's
        /// device is switched into choosing mode.
        /// </summary>
        private void ChooseLeds(LedEffect effect)
        {
            // Look for parents that implement ILedControl
            DependencyObject parent = this;
            ILedControl ledControl = null;

            while (parent != null)
            {
                if (parent is ILedControl control)
                {
                    ledControl = control;
                    break;
                }

                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            if (ledControl != null)
            {
                LedDevice ledDevice = ledControl.GetLedDevice();
                if (ledDevice != null)
                {
                    ledDevice.EnableChooseLeds(effect);
                }
            }
        }

        // Helper methods to find children and parents in the visual tree
        private T FindChildOfType<T>(DependencyObject parent) where T : DependencyObject
        {
            // The search is depth-first in child order, so the first matching descendant is
            // returned and the parent itself is never checked.
            if (parent == null) return null;
            
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                
                var childOfChild = FindChildOfType<T>(child);
                if (childOfChild != null) return childOfChild;
            }
            
            return null;
        }
        
        /// <summary>
        /// The search starts at the parent, so the element passed in is never returned even if it
        /// is of type T; null is returned at the root.
        /// </summary>
        private T FindParentOfType<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            
            if (parent is T t) return t;
            return FindParentOfType<T>(parent);
        }
    }
}
