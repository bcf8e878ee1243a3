/*
 * Shows a picker of dash layouts as a modal window that covers its owner window exactly and
 * follows it. Size and position are copied from the owner once, on whichever of the
 * SourceInitialized, Loaded or ContentRendered events first finds an Owner set. After that, the
 * owner's size, location and state events keep the modal aligned. Every path that closes the modal
 * detaches those owner handlers, and the two flags keep the handlers from being attached twice or
 * running again while an update is in progress. The caller reads SelectedDash after the modal
 * closes to learn which dash was picked, if any.
 */
using RaceDirector.Classes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Input;

namespace RaceDirector.Views.popups
{
    public partial class Modals_Dash : Window
    {
        /// <summary>
        /// Stays null unless a dash tile was clicked, so a null value after closing means the modal
        /// was dismissed.
        /// </summary>
        public DashMetadata SelectedDash { get; set; }
        public RelayCommand<DashMetadata> DashSelectedCommand { get; set; }

        /// <summary>
        /// Set only while UpdateSizeAndPosition runs, so a call that arrives during an update
        /// returns at once.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// True while the owner handlers are attached; it guards both attaching and detaching them.
        /// </summary>
        private bool _dimensionsInitialized = false;

        public Modals_Dash(IEnumerable<DashMetadata> dashes)
        {
            InitializeComponent();
            // The dash list itself is the binding source for the tiles.
            DataContext = dashes;

            DashSelectedCommand = new RelayCommand<DashMetadata>(DashTile_Click);
            
            
            // Manual sizing and placement keep WPF from overriding the owner-matching Width,
            // Height, Left and Top set later.
            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.Manual;
            
            
            SourceInitialized += OnSourceInitialized;
            ContentRendered += OnContentRendered;
            Loaded += OnModalLoaded;
            Closed += OnModalClosed;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            InitializeDimensions();
        }

        private void OnModalLoaded(object sender, RoutedEventArgs e)
        {
            InitializeDimensions();
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            InitializeDimensions();
        }

        private void OnModalClosed(object sender, EventArgs e)
        {
            
            CleanupEventSubscriptions();
        }

        private void CleanupEventSubscriptions()
        {
            // Handlers were attached only when the flag is set, so detaching is skipped otherwise;
            // the flag is then cleared.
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
                    
                }
            }
            _dimensionsInitialized = false;
        }

        private void InitializeDimensions()
        {
            // Runs once per attach: the first of the three startup events that finds an Owner does
            // the work, and later calls return here.
            if (_dimensionsInitialized) return;
            if (Owner == null) return;

            
            // Unlike UpdateSizeAndPosition, this first copy does not reject zero or NaN sizes.
            Width = Owner.ActualWidth;
            Height = Owner.ActualHeight;
            
            
            var ownerWindow = Owner as Window;
            // A maximized owner is positioned from Modals.OwnerOrigin rather than from its Left
            // and Top.
            if (ownerWindow != null && ownerWindow.WindowState == WindowState.Maximized)
            {
                
                var ownerOrigin = Modals.OwnerOrigin(Owner);
                Left = ownerOrigin.X;
                Top = ownerOrigin.Y;
            }
            else
            {
                Left = Owner.Left;
                Top = Owner.Top;
            }

            
            // These subscriptions are removed by CleanupEventSubscriptions when the modal closes.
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
            
            if (_isUpdating) return;
            _isUpdating = true;

            try
            {
                
                double ownerActualWidth = Owner.ActualWidth;
                double ownerActualHeight = Owner.ActualHeight;
                double ownerLeft = Owner.Left;
                double ownerTop = Owner.Top;

                
                // The window is only resized when both owner dimensions are finite and greater
                // than zero. For example, an ActualWidth of 0 or NaN leaves the modal's size and
                // position as they were.
                if (!double.IsNaN(ownerActualWidth) && !double.IsInfinity(ownerActualWidth) &&
                    ownerActualWidth > 0 &&
                    !double.IsNaN(ownerActualHeight) && !double.IsInfinity(ownerActualHeight) &&
                    ownerActualHeight > 0)
                {
                    
                    Width = ownerActualWidth;
                    Height = ownerActualHeight;

                    
                    var ownerWindow = Owner as Window;
                    if (ownerWindow != null && ownerWindow.WindowState == WindowState.Maximized)
                    {
                        
                        var ownerOrigin = Modals.OwnerOrigin(Owner);
                        Left = ownerOrigin.X;
                        Top = ownerOrigin.Y;
                    }
                    else
                    {
                        
                        // In the normal state, Left and Top are copied only when both are finite
                        // numbers.
                        if (!double.IsNaN(ownerLeft) && !double.IsInfinity(ownerLeft) &&
                            !double.IsNaN(ownerTop) && !double.IsInfinity(ownerTop))
                        {
                            Left = ownerLeft;
                            Top = ownerTop;
                        }
                    }
                }
            }
            catch
            {
                
            }
            finally
            {
                _isUpdating = false;
            }
        }

        #region Event_Handlers

        void CloseModal(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            
            // Owner handlers are detached before closing, so a later change to the owner no longer
            // reaches this window.
            CleanupEventSubscriptions();
            modalControl.Close();
        }

        private void DashTile_Click(DashMetadata dash)
        {
            // The choice is stored before closing, so it can be read once the modal has closed.
            SelectedDash = dash;
            
            
            CleanupEventSubscriptions();
            modalControl.Close();
        }

        #endregion

    }
}
