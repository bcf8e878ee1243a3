using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.popups;

/// <summary>
/// Interaction logic for popup.xaml
/// </summary>
public partial class popup : Window
{
    public string _popupTitle = "";
    public string _popupText = "";

    // Flag to prevent re-entrant calls during size updates
    private bool _isUpdating = false;

    private bool _dimensionsInitialized = false;

    public popup()
    {
        InitializeComponent();
        // Manual sizing keeps content from overriding the Width and Height copied from the owner.
        SizeToContent = SizeToContent.Manual;

        // Subscribe to ContentRendered to ensure owner dimensions are set
        ContentRendered += OnContentRendered;
        Loaded += OnModalLoaded;
        Closed += OnModalClosed;
    }

    private void OnModalClosed(object sender, EventArgs e)
    {
        CleanupEventSubscriptions();
    }

    private void CleanupEventSubscriptions()
    {
        // Handlers are attached only once the flag is set, so they are detached only then.
        if (Owner != null && _dimensionsInitialized)
        {
            try
            {
                Owner.SizeChanged -= Owner_SizeChanged;
                Owner.LocationChanged -= Owner_LocationChanged;
                Owner.StateChanged -= Owner_StateChanged;
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
        // Clearing the flag makes the owner handlers return early, and it makes a second cleanup
        // call do nothing. CloseModal cleans up and then Closed cleans up again.
        _dimensionsInitialized = false;
    }

    private void OnModalLoaded(object sender, RoutedEventArgs e)
    {
        // Try to initialize if not done yet
        InitializeDimensions();
    }

    private void OnContentRendered(object sender, EventArgs e)
    {
        // Fallback initialization if Loaded didn't get the dimensions
        InitializeDimensions();
    }

    private void InitializeDimensions()
    {
        // Loaded and ContentRendered both call this, so the flag stops the owner handlers from
        // being attached twice.
        if (_dimensionsInitialized) return;
        // Without an owner nothing is sized or subscribed; OpenModal assigns Owner before showing
        // the dialog.
        if (Owner == null) return;

        // Force set dimensions from owner
        Width = Owner.ActualWidth;
        Height = Owner.ActualHeight;

        // Position relative to owner - account for maximized state
        var owner = Owner;
        if (owner != null && owner.WindowState == WindowState.Maximized)
        {
            // A maximized window's Left and Top keep its restored position, so the origin comes
            // from Modals.OwnerOrigin instead.
            var ownerOrigin = Modals.OwnerOrigin(Owner);
            Left = ownerOrigin.X;
            Top = ownerOrigin.Y;
        }
        else
        {
            Left = Owner.Left;
            Top = Owner.Top;
        }

        // Subscribe to owner size changes
        Owner.SizeChanged += Owner_SizeChanged;
        Owner.LocationChanged += Owner_LocationChanged;
        Owner.StateChanged += Owner_StateChanged;

        _dimensionsInitialized = true;
    }

    private void Owner_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (Owner == null || !_dimensionsInitialized) return;
        UpdateSizeAndPosition();
    }

    private void Owner_LocationChanged(object sender, EventArgs e)
    {
        if (Owner == null || !_dimensionsInitialized) return;
        UpdateSizeAndPosition();
    }

    private void Owner_StateChanged(object sender, EventArgs e)
    {
        if (Owner == null || !_dimensionsInitialized) return;
        UpdateSizeAndPosition();
    }

    private void UpdateSizeAndPosition()
    {
        if (Owner == null) return;

        // Prevent re-entrant calls - use explicit check and set
        if (_isUpdating) return;
        _isUpdating = true;

        try
        {
            // Capture values first to avoid issues if Owner becomes null
            double ownerWidth = Owner.ActualWidth;
            double ownerHeight = Owner.ActualHeight;
            double ownerLeft = Owner.Left;
            double ownerTop = Owner.Top;

            // Ensure valid values before applying
            if (double.IsNaN(ownerWidth) || double.IsInfinity(ownerWidth) || ownerWidth <= 0 ||
                double.IsNaN(ownerHeight) || double.IsInfinity(ownerHeight) || ownerHeight <= 0)
            {
                // A zero, NaN or infinite owner size leaves the popup's current size and position
                // as they are.
                return;
            }

            // Set size first (changing left/top during size change causes blinking)
            Width = ownerWidth;
            Height = ownerHeight;

            // Account for maximized state - position should be 0,0 when maximized
            var owner = Owner;
            if (owner != null && owner.WindowState == WindowState.Maximized)
            {
                // Use work area to get correct screen coordinates
                var ownerOrigin = Modals.OwnerOrigin(Owner);
                Left = ownerOrigin.X;
                Top = ownerOrigin.Y;
            }
            else
            {
                // Check for valid position values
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
            // Ignore errors during size updates (e.g., when Owner is being closed)
        }
        finally
        {
            // This runs on the early return and after a caught exception too, so later updates are
            // never blocked.
            _isUpdating = false;
        }
    }

    public void OpenModal()
    {
        // Owner must be set before the dialog shows so that Loaded can size from it.
        this.Owner = Application.Current.MainWindow;
        modalControl.ShowDialog();
    }

    private void CloseModal(object sender, ExecutedRoutedEventArgs e)
    {
        CleanupEventSubscriptions();
        modalControl.Close();
    }
}
