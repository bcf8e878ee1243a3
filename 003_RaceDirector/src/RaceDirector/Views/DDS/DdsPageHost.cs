using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Resources;
using RaceDirector.Classes;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// The hosting glue every DDS page needs in common: the shared page
    /// font, attaching the page to the controller and lending it the
    /// profile bar while it is shown, binding its rows to the controller's
    /// sliders and toggles, and showing the sent-value readouts in debug
    /// mode. When the page really leaves the screen, the bar is returned
    /// and the page detached.
    /// </summary>
    internal sealed class DdsPageHost
    {
        public static readonly FontFamily Font = LoadFont();

        /// <summary>
        /// The resource key DDS pages bind their FontFamily to.
        /// </summary>
        public const string FontKey = "DdsPageFont";

        private readonly FrameworkElement _page;
        private readonly DDS_controller _controller;
        private readonly Decorator _profileBarHost;
        private readonly string _writeSource;
        private readonly bool _wheelImage;
        private readonly System.Collections.Generic.List<DdsParamRow> _sentRows =
            new System.Collections.Generic.List<DdsParamRow>();

        /// <summary>
        /// The page was shown.
        /// </summary>
        public event Action Shown;

        /// <summary>
        /// The page went off screen.
        /// </summary>
        public event Action Hidden;

        public DdsPageHost(FrameworkElement page, DDS_controller controller,
            Decorator profileBarHost, string writeSource, bool wheelImage = false)
        {
            _page = page;
            _controller = controller;
            _profileBarHost = profileBarHost;
            _writeSource = writeSource;
            _wheelImage = wheelImage;
            page.Loaded += Page_Loaded;
            page.Unloaded += Page_Unloaded;
        }

        private static FontFamily LoadFont()
        {
            // Arimo from the Fonts folder beside the executable, with Arial
            // as the fallback.
            try
            {
                string fontDirectory = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "Fonts");
                if (System.IO.File.Exists(System.IO.Path.Combine(fontDirectory, "Arimo-Regular.ttf")))
                {
                    return new FontFamily(new Uri(fontDirectory
                        + System.IO.Path.DirectorySeparatorChar),
                        "./#Arimo, Arial");
                }
            }
            catch (Exception ex)
            {
                Logging.Warn("DDS pages: Arimo font not loaded, using Arial: " + ex.Message);
            }
            return new FontFamily("Arial");
        }

        /// <summary>
        /// On screen in the window right now.
        /// </summary>
        private bool IsOnScreen
        {
            get => _page.IsLoaded &&
                   System.Windows.Media.VisualTreeHelper.GetParent(_page) != null;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Only a page that is actually in the visual tree counts.
            if (System.Windows.Media.VisualTreeHelper.GetParent(_page) == null)
            {
                return;
            }
            if (_controller != null)
            {
                _controller.AttachHost(_page, _wheelImage);
                _controller.LendProfileBar(_profileBarHost);
            }
            bool debugMode = SettingsManager.ActiveSettings?.DebugMode ?? false;
            foreach (DdsParamRow row in _sentRows)
            {
                row.ShowSentValue(debugMode);
            }
            Shown?.Invoke();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Deferred: a tab switch or split can unload and reload the page
            // in the same batch, so the page is only left if it is still off
            // screen once that has settled.
            _page.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsOnScreen)
                {
                    return;
                }
                if (_controller != null)
                {
                    _controller.ReturnProfileBar(_profileBarHost);
                    _controller.DetachHost(_page);
                }
                Hidden?.Invoke();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Binds a ticked row's write path together: writing its displayed
        /// value to the drive through the mapping, with the row showing the
        /// reading instead if the write fails.
        /// </summary>
        public void BindDrive(DdsParamRow row, DdsDriveState.Param param)
        {
            if (_controller != null)
            {
                row.BindTo(_controller.SliderFor(param), false);
            }
            row.Committed += r => CommitDrive(r, param);
            ShowSent(row, param.SliderToReal);
        }

        /// <summary>
        /// Has a row show what it sent under it, in debug mode only, using
        /// the given mapping from slider position to real value.
        /// </summary>
        public void ShowSent(DdsParamRow row, Func<double, double> sliderToReal)
        {
            row.SentValue = sliderToReal;
            if (!_sentRows.Contains(row))
            {
                _sentRows.Add(row);
            }
        }

        /// <summary>
        /// Binds a row to another live slider; such rows carry no sent value.
        /// </summary>
        public void BindLive(DdsParamRow row, Slider source)
        {
            if (_controller != null)
            {
                row.BindTo(source, true);
            }
        }

        /// <summary>
        /// Binds a sub-page's toggle to the main window's twin toggle.
        /// </summary>
        public void BindToggle(DdsToggleRow row, ToggleButton source)
        {
            if (_controller != null)
            {
                row.BindTo(source);
            }
        }

        /// <summary>
        /// Mirrors an element's property off a source control's property.
        /// </summary>
        public static void Mirror(FrameworkElement target,
            DependencyProperty property, DependencyObject source, string sourceProperty)
        {
            if (target == null || source == null)
            {
                return;
            }
            target.SetBinding(property, new System.Windows.Data.Binding(sourceProperty)
            {
                Source = source,
                Mode = System.Windows.Data.BindingMode.OneWay
            });
        }

        /// <summary>
        /// Raises a button's Click on its host window's twin: the event
        /// routes through, so the window's existing handler does the work.
        /// </summary>
        public static void Click(ButtonBase source)
        {
            source?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, source));
        }

        private async void CommitDrive(DdsParamRow row,
            DdsDriveState.Param param)
        {
            if (!SoloManager.IsConnected)
            {
                return;
            }

            try
            {
                double real = param.SliderToReal(row.Value);
                bool ok = await DdsDriveState.WriteAsync(param, real, _writeSource);
                if (!ok)
                {
                    ShowDriveValue(row, param);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("DDS " + _writeSource + ": write of " + param.Name + " failed: " + ex.Message);
                ShowDriveValue(row, param);
            }
        }

        private static void ShowDriveValue(DdsParamRow row, DdsDriveState.Param param)
        {
            double real;
            if (DdsDriveState.TryGetReal(param, out real))
                row.SetValueSilently(param.RealToSlider(real));
        }
    }
}
