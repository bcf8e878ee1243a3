using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.popups
{
    /// <summary>
    /// Shared look for the Modals dialog buttons.
    /// </summary>
    internal static class ModalButtons
    {
        /// <summary>
        /// In device-independent units, like every WPF size.
        /// </summary>
        public const double MinButtonWidth = 90;
        public const double Spacing = 10;

        /// <summary>Primary (green) action button, e.g. Save, Next, Connect.</summary>
        public static Button Primary(string label, RoutedEventHandler click = null)
            => Create(label, "PrimaryPillButton", click);

        /// <summary>Secondary (red or neutral) button, e.g. Cancel, Back, Remove.</summary>
        public static Button Secondary(string label, RoutedEventHandler click = null)
            => Create(label, "SecondaryPillButton", click);

        /// <summary>A right-aligned row of buttons with consistent spacing.</summary>
        public static StackPanel Row(params Button[] buttons)
        {
            // Only the buttons after the first get a left margin, so the spacing sits between
            // buttons and the row stays flush right. Any margin the caller set on those buttons is
            // overwritten.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            for (var i = 0; i < buttons.Length; i++)
            {
                if (i > 0) buttons[i].Margin = new Thickness(Spacing, 0, 0, 0);
                panel.Children.Add(buttons[i]);
            }
            return panel;
        }

        /// <summary>Restyle a button already passed around as a design element into a primary (green) pill.</summary>
        public static void ApplyPrimary(Button button)
            => button.Style = (Style)Application.Current.FindResource("PrimaryPillButton");

        /// <summary>Restyle a button already passed around as a design element into a secondary (red) pill.</summary>
        public static void ApplySecondary(Button button)
            => button.Style = (Style)Application.Current.FindResource("SecondaryPillButton");

        private static Button Create(string label, string styleKey, RoutedEventHandler click)
        {
            // FindResource throws when the style key is not in the application resources, and it
            // needs Application.Current.
            var button = new Button
            {
                Content = label,
                MinWidth = MinButtonWidth,
                Style = (Style)Application.Current.FindResource(styleKey),
            };

            if (click != null) button.Click += click;

            return button;
        }
    }

    /// <summary>
    /// Interaction logic for Modals.xaml
    /// </summary>
    public partial class Modals : Window
    {
        private bool _isUpdating = false;
        private bool _dimensionsInitialized = false;

        /// <summary>
        /// PointToScreen returns device pixels, while Left and Top are in device-independent units.
        /// TransformFromDevice converts between them, for example 1920 pixels at 150% scaling
        /// becomes 1280. A window with no presentation source yet falls back to its Left and Top.
        /// </summary>
        internal static Point OwnerOrigin(Window owner)
        {
            var source = PresentationSource.FromVisual(owner);
            if (source?.CompositionTarget == null)
                return new Point(owner.Left, owner.Top);
            return source.CompositionTarget.TransformFromDevice.Transform(owner.PointToScreen(new Point(0, 0)));
        }

        public Modals()
        {
            InitializeComponent();

            // Disable automatic dimension management
            SizeToContent = SizeToContent.Manual;
            // Manual placement, since the dialog is sized and positioned to cover its owner.
            WindowStartupLocation = WindowStartupLocation.Manual;

            // Initialize dimensions before showing the window
            SourceInitialized += OnSourceInitialized;
            // Three hooks call InitializeDimensions. The first one that finds an Owner does the
            // work, and the later ones return on the flag.
            ContentRendered += OnContentRendered;
            Loaded += OnModalLoaded;
            Closed += OnModalClosed;
        }

        private void OnSourceInitialized(object sender, System.EventArgs e)
        {
            InitializeDimensions();
        }

        private void OnModalClosed(object sender, System.EventArgs e)
        {
            CleanupEventSubscriptions();
        }

        private void CleanupEventSubscriptions()
        {
            // Handlers are only attached once initialization has run, so without the flag there is
            // nothing to detach.
            if (Owner != null && _dimensionsInitialized)
            {
                try
                {
                    // Unsubscribe from all owner events
                    Owner.SizeChanged -= Owner_SizeChanged;
                    Owner.LocationChanged -= Owner_LocationChanged;
                    Owner.StateChanged -= Owner_StateChanged;
                }
                catch
                {
                    // Ignore unsubscription errors during cleanup
                }
            }

            // CloseModal and Closed both call this method; clearing the flag makes the second call
            // a no-op and makes any late owner event return early.
            _dimensionsInitialized = false;
        }

        private void OnModalLoaded(object sender, RoutedEventArgs e)
        {
            // Ensure dimensions are set when modal is loaded
            InitializeDimensions();
        }

        private void OnContentRendered(object sender, System.EventArgs e)
        {
            // Ensure dimensions are set after content has been rendered
            InitializeDimensions();
        }

        private void InitializeDimensions()
        {
            if (_dimensionsInitialized) return; // Prevent multiple initializations

            // Leaves the flag false so a later event can retry once Owner is set.
            if (Owner == null) return;

            // Initialize with owner dimensions
            Width = Owner.ActualWidth;
            Height = Owner.ActualHeight;

            // Check if owner is maximized and handle accordingly
            var owner = Owner as Window;
            // A maximized window's Left and Top do not give its on-screen corner, so the screen
            // origin is used instead.
            if (owner != null && owner.WindowState == WindowState.Maximized)
            {
                // When owner is maximized, position modal at the owner's on-screen position
                var screenOrigin = OwnerOrigin(Owner);
                Left = screenOrigin.X;
                Top = screenOrigin.Y;
            }
            else
            {
                // For normal window state, position relative to owner
                Left = Owner.Left;
                Top = Owner.Top;
            }

            // Subscribe to owner's size and position changes
            Owner.SizeChanged += Owner_SizeChanged;
            Owner.LocationChanged += Owner_LocationChanged;
            Owner.StateChanged += Owner_StateChanged;

            // Mark as initialized
            _dimensionsInitialized = true;
        }

        private void Owner_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Owner == null || !_dimensionsInitialized) return;
            UpdateSizeAndPosition();
        }

        private void Owner_LocationChanged(object sender, System.EventArgs e)
        {
            if (Owner == null || !_dimensionsInitialized) return;
            UpdateSizeAndPosition();
        }

        private void Owner_StateChanged(object sender, System.EventArgs e)
        {
            if (Owner == null || !_dimensionsInitialized) return;
            UpdateSizeAndPosition();
        }

        private void UpdateSizeAndPosition()
        {
            if (Owner == null) return;
            // Setting Width, Height, Left and Top can raise events synchronously; the flag drops
            // any nested call made while an update is running.
            if (_isUpdating) return; // Prevent recursive calls

            _isUpdating = true;

            try
            {
                // Get current owner dimensions with validation
                var ownerActualWidth = Owner.ActualWidth;
                var ownerActualHeight = Owner.ActualHeight;
                var ownerLeft = Owner.Left;
                var ownerTop = Owner.Top;

                // Validate owner dimensions and position
                if (double.IsNaN(ownerActualWidth) || double.IsInfinity(ownerActualWidth) || ownerActualWidth <= 0 ||
                    double.IsNaN(ownerActualHeight) || double.IsInfinity(ownerActualHeight) || ownerActualHeight <= 0)
                {
                    return; // Skip update if owner dimensions are invalid
                }

                Width = ownerActualWidth;
                Height = ownerActualHeight;
                var owner = Owner as Window;

                // Check if owner is maximized and handle accordingly
                if (owner != null && owner.WindowState == WindowState.Maximized)
                {
                    // When owner is maximized, position modal at the owner's on-screen position
                    var screenOrigin = OwnerOrigin(Owner);
                    Left = screenOrigin.X;
                    Top = screenOrigin.Y;
                }
                else
                {
                    // For normal window state, position relative to owner
                    if (!double.IsNaN(ownerLeft) && !double.IsInfinity(ownerLeft) &&
                        !double.IsNaN(ownerTop) && !double.IsInfinity(ownerTop))
                    {
                        Left = ownerLeft;
                        Top = ownerTop;
                    }
                }
            }
            catch
            {
                // Silently ignore any positioning errors to prevent crashes
                // The modal will retain its previous size/position if update fails
            }
            finally
            {
                // Reset in finally so an exception cannot leave every later update blocked.
                _isUpdating = false;
            }
        }

        /// <summary>
        /// At this point, the Modals'
        /// position (<see cref="Window.Left"/>/<see cref="Window.Top"/>)
        /// and its size (<see cref="Window.Width"/>/<see cref="Window.Height"/>)
        /// must be already set.
        /// </summary>
        public void OpenModal()
        {
            // Set the owner before showing the dialog so it matches application modality semantics.
            Owner = Application.Current.MainWindow;

            // Show and wait the dialog to be closed
            modalControl.ShowDialog();
        }

        /// <summary>
        /// Handle the closing request comming from
        /// the close command that is sent when the close button
        /// is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseModal(object sender, ExecutedRoutedEventArgs e)
        {
            // Cleanup event subscriptions before closing
            CleanupEventSubscriptions();
            modalControl.Close();
        }
    }
}
