/*
 * Runs a modal window for a community profile hub. In it a user can browse and search shared DDS
 * profiles page by page, download one into local storage, log in or register, upload a local
 * profile, and list or delete their own uploads. The window covers its owner and follows it
 * through the owner's SizeChanged, LocationChanged and StateChanged events, which are hooked on
 * SourceInitialized and unhooked on Closed. Five panels share the window, and each Show method
 * makes exactly one of them visible. Browse loads carry a request number so that only the newest
 * response fills the list.
 */
using RaceDirector.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SizeChangedEventArgs = System.Windows.SizeChangedEventArgs;

namespace RaceDirector.Views.DDS
{
    public partial class DDS_SharingHub : Window
    {
        /// <summary>
        /// Raised only after a downloaded profile has been saved, just before the window closes.
        /// Subscribers get the renamed copy with IsProtected cleared.
        /// </summary>
        public event Action<DDSProfile> ProfileDownloaded;

        /// <summary>
        /// The profile the opener passed in. It is offered as the first upload choice, and
        /// UploadProfileCombo_SelectionChanged recognises it by reference, not by name.
        /// </summary>
        private readonly DDSProfile _currentProfile;
        /// <summary>
        /// One-based page index sent to the search call. Every filter change resets it to 1; Prev
        /// and Next move it within 1.._totalPages.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Taken from the server's pagination only when a search returns at least one profile.
        /// Until then it stays 1, which disables Next.
        /// </summary>
        private int _totalPages = 1;
        /// <summary>
        /// Chooses between the register and login form in AuthSubmit_Click and UpdateAuthFormMode.
        /// Every route into the auth view resets it to false, so the form always opens in login
        /// mode.
        /// </summary>
        private bool _isRegistering = false;
        /// <summary>
        /// Re-entry guard for UpdateSizeAndPosition. While it is true, further owner events are
        /// dropped instead of nesting.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// True while this window is subscribed to the owner's events. It keeps
        /// InitializeDimensions from subscribing twice and lets cleanup unsubscribe only what was
        /// added.
        /// </summary>
        private bool _dimensionsInitialized = false;
        /// <summary>
        /// Increases with every LoadProfilesAsync call. A response is applied only if this number
        /// has not moved on while it was awaited.
        /// </summary>
        private int _loadRequestId = 0;

        public DDS_SharingHub(DDSProfile currentProfile)
        {
            InitializeComponent();
            _currentProfile = currentProfile;
            
            // Manual sizing and placement make WPF keep the Width, Height, Left and Top values
            // that InitializeDimensions later copies from the owner, instead of sizing to content
            // or centring.
            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.Manual;
            
            SourceInitialized += OnSourceInitialized;
            Closed += OnClosed;
            
            // The auth header is set before the loads start, so the button reads Log in or Log out
            // from the first frame.
            UpdateAuthUI();
            // Both loads are started without awaiting so the constructor returns at once. Their
            // results fill the controls when the server answers.
            _ = LoadProfilesAsync();
            _ = CheckStatusNotificationsAsync();
        }
        
        /// <summary>
        /// SourceInitialized fires while ShowDialog is opening the window. By then OpenModal has
        /// already assigned Owner, so the owner's size and position can be copied.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            InitializeDimensions();
        }
        
        private void OnClosed(object sender, EventArgs e)
        {
            CleanupEventSubscriptions();
        }
        
        private void InitializeDimensions()
        {
            // With no owner there is nothing to cover or follow, so no size is set and no events
            // are hooked.
            if (_dimensionsInitialized || Owner == null) return;
            
            Width = Owner.ActualWidth;
            Height = Owner.ActualHeight;
            
            // A maximized owner's Left and Top do not give its on-screen origin, so the origin
            // comes from popups.Modals.OwnerOrigin in that case.
            if (Owner.WindowState == WindowState.Maximized)
            {
                var ownerOrigin = popups.Modals.OwnerOrigin(Owner);
                Left = ownerOrigin.X;
                Top = ownerOrigin.Y;
            }
            else
            {
                Left = Owner.Left;
                Top = Owner.Top;
            }
            
            // These subscriptions keep the hub matched to the owner whenever the owner is resized,
            // moved, maximized or restored. CleanupEventSubscriptions removes them on close.
            Owner.SizeChanged += Owner_SizeChanged;
            Owner.LocationChanged += Owner_LocationChanged;
            Owner.StateChanged += Owner_StateChanged;
            
            _dimensionsInitialized = true;
        }
        
        private void CleanupEventSubscriptions()
        {
            // Unsubscribes only if InitializeDimensions actually subscribed. Without this, a
            // closed hub would keep receiving owner events.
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
                    // Owner may already be disposed
                }
            }
            // Reset in every case, so a second cleanup call does nothing.
            _dimensionsInitialized = false;
        }
        
        private void Owner_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateSizeAndPosition();
        private void Owner_LocationChanged(object sender, EventArgs e) => UpdateSizeAndPosition();
        private void Owner_StateChanged(object sender, EventArgs e) => UpdateSizeAndPosition();
        
        /// <summary>
        /// Does the same work as InitializeDimensions on every owner change, but it skips sizes and
        /// positions that are not usable.
        /// </summary>
        private void UpdateSizeAndPosition()
        {
            // A call that arrives while an update is running is ignored rather than applied on top
            // of it.
            if (Owner == null || _isUpdating) return;
            
            _isUpdating = true;
            try
            {
                try
                {
                    var ownerWidth = Owner.ActualWidth;
                    var ownerHeight = Owner.ActualHeight;
                    
                    // A NaN or non-positive owner size is skipped, so the hub keeps its last good
                    // size instead of shrinking to nothing.
                    if (double.IsNaN(ownerWidth) || double.IsNaN(ownerHeight) || 
                        ownerWidth <= 0 || ownerHeight <= 0)
                        return;
                    
                    Width = ownerWidth;
                    Height = ownerHeight;
                    
                    if (Owner.WindowState == WindowState.Maximized)
                    {
                        var ownerOrigin = popups.Modals.OwnerOrigin(Owner);
                        Left = ownerOrigin.X;
                        Top = ownerOrigin.Y;
                    }
                    else
                    {
                        var ownerLeft = Owner.Left;
                        var ownerTop = Owner.Top;
                        
                        // Only the position is guarded here. A NaN Left or Top leaves the hub
                        // where it was, while the size has already been updated.
                        if (!double.IsNaN(ownerLeft) && !double.IsNaN(ownerTop))
                        {
                            Left = ownerLeft;
                            Top = ownerTop;
                        }
                    }
                }
                catch
                {
                    // Safety net for window being closed or disposed
                }
            }
            finally
            {
                // Runs on every exit, including the early return for a bad size, so later owner
                // events are never blocked for good.
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Closing raises Closed, which runs OnClosed and unhooks the owner events.
        /// </summary>
        private void CloseModal(object sender, ExecutedRoutedEventArgs e) => Close();

        public void OpenModal()
        {
            // Owner must be set before ShowDialog because OnSourceInitialized reads it during the
            // show. ShowDialog then blocks the caller until the hub closes.
            Owner = Application.Current.MainWindow;
            ShowDialog();
        }

        // ── View switching ───────────────────────────────────────

        private void ShowBrowseView()
        {
            // Browsing is the only view that shows the search bar and the pagination bar. Every
            // other Show method collapses both.
            BrowseView.Visibility = Visibility.Visible;
            AuthView.Visibility = Visibility.Collapsed;
            UploadView.Visibility = Visibility.Collapsed;
            SubmittedView.Visibility = Visibility.Collapsed;
            MyUploadsView.Visibility = Visibility.Collapsed;
            SearchBar.Visibility = Visibility.Visible;
            PaginationBar.Visibility = Visibility.Visible;
        }

        private void ShowAuthView()
        {
            BrowseView.Visibility = Visibility.Collapsed;
            AuthView.Visibility = Visibility.Visible;
            UploadView.Visibility = Visibility.Collapsed;
            SubmittedView.Visibility = Visibility.Collapsed;
            MyUploadsView.Visibility = Visibility.Collapsed;
            SearchBar.Visibility = Visibility.Collapsed;
            PaginationBar.Visibility = Visibility.Collapsed;
            // Old success or error messages are hidden so the form always opens clean.
            AuthErrorText.Visibility = Visibility.Collapsed;
            AuthSuccessText.Visibility = Visibility.Collapsed;
            // Don't leave one account's typed-in credentials sitting in the form when someone
            // else logs in afterwards on the same machine (e.g. registered an alt on the family PC).
            EmailBox.Text = "";
            PasswordBox.Password = "";
            UsernameBox.Text = "";
        }

        private void ShowUploadView()
        {
            BrowseView.Visibility = Visibility.Collapsed;
            AuthView.Visibility = Visibility.Collapsed;
            UploadView.Visibility = Visibility.Visible;
            SubmittedView.Visibility = Visibility.Collapsed;
            MyUploadsView.Visibility = Visibility.Collapsed;
            SearchBar.Visibility = Visibility.Collapsed;
            PaginationBar.Visibility = Visibility.Collapsed;
            UploadErrorText.Visibility = Visibility.Collapsed;
            // The combo is rebuilt each time the upload view opens, so it reflects the profiles on
            // disk at that moment.
            PopulateUploadProfileCombo();
        }

        private void ShowSubmittedView(string status)
        {
            BrowseView.Visibility = Visibility.Collapsed;
            AuthView.Visibility = Visibility.Collapsed;
            UploadView.Visibility = Visibility.Collapsed;
            SubmittedView.Visibility = Visibility.Visible;
            MyUploadsView.Visibility = Visibility.Collapsed;
            SearchBar.Visibility = Visibility.Collapsed;
            PaginationBar.Visibility = Visibility.Collapsed;

            // Only the exact status "approved" gets the published wording. Any other status, null
            // included, gets the wording about waiting for review.
            if (status == "approved")
            {
                SubmittedTitle.Text = "Profile published!";
                SubmittedText.Text = "Your profile was uploaded successfully and is now live in the Community Hub.";
            }
            else
            {
                SubmittedTitle.Text = "Profile submitted!";
                SubmittedText.Text = "Thank you! Your profile was submitted successfully.\n\nOur team will review it as soon as possible. Once approved, it will appear in the Community Hub for everyone to download.";
            }
        }

        private void SubmittedOk_Click(object sender, RoutedEventArgs e)
        {
            ShowBrowseView();
        }

        private void UpdateAuthUI()
        {
            // Reads the login state from ProfileHubAuthManager each time. Call this after every
            // login or logout so the header text and the button label stay in step.
            if (ProfileHubAuthManager.IsLoggedIn)
            {
                AuthStatusText.Text = $"Logged in as {ProfileHubAuthManager.Username}";
                LoginLogoutButton.Content = "Log out";
            }
            else
            {
                AuthStatusText.Text = "";
                LoginLogoutButton.Content = "Log in";
            }
        }

        private void LoginLogout_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileHubAuthManager.IsLoggedIn)
            {
                ProfileHubAuthManager.Logout();
                UpdateAuthUI();
                // The status banner belongs to the account that just logged out, so it is hidden.
                // My Uploads needs a login, so that view falls back to browsing.
                StatusBanner.Visibility = Visibility.Collapsed;
                if (MyUploadsView.Visibility == Visibility.Visible) ShowBrowseView();
            }
            else
            {
                // The auth form always opens in login mode. The user can switch to register with
                // the toggle link.
                _isRegistering = false;
                UpdateAuthFormMode();
                ShowAuthView();
            }
        }

        private void UpdateAuthFormMode()
        {
            if (_isRegistering)
            {
                AuthTitle.Text = "Register";
                AuthSubmitButton.Content = "Register";
                RegisterFields.Visibility = Visibility.Visible;
                AuthTogglePrefix.Text = "Already have an account? ";
                AuthToggleLink.Text = "Log in";
            }
            else
            {
                AuthTitle.Text = "Log in";
                AuthSubmitButton.Content = "Log in";
                RegisterFields.Visibility = Visibility.Collapsed;
                AuthTogglePrefix.Text = "Don't have an account? ";
                AuthToggleLink.Text = "Register";
            }
        }

        private void AuthToggle_Click(object sender, MouseButtonEventArgs e)
        {
            _isRegistering = !_isRegistering;
            UpdateAuthFormMode();
            // Messages from the other mode would be misleading, so switching modes clears them.
            AuthErrorText.Visibility = Visibility.Collapsed;
            AuthSuccessText.Visibility = Visibility.Collapsed;
        }

        private async void AuthSubmit_Click(object sender, RoutedEventArgs e)
        {
            AuthErrorText.Visibility = Visibility.Collapsed;
            AuthSuccessText.Visibility = Visibility.Collapsed;
            // The button stays disabled while a request is running, which stops double
            // submissions. The finally block turns it back on after every path, including the
            // validation returns.
            AuthSubmitButton.IsEnabled = false;

            try
            {
                if (_isRegistering)
                {
                    // Username and email are trimmed, but the password is sent exactly as typed,
                    // spaces included.
                    string username = UsernameBox.Text.Trim();
                    string email = EmailBox.Text.Trim();
                    string password = PasswordBox.Password;

                    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    {
                        ShowAuthError("Please fill in all fields.");
                        return;
                    }

                    var (success, message) = await ProfileHubApiClient.RegisterAsync(username, email, password);
                    if (success)
                    {
                        AuthSuccessText.Text = message;
                        AuthSuccessText.Visibility = Visibility.Visible;
                        // After a successful registration the form switches to login mode without
                        // clearing the fields. The email and password are still there for an
                        // immediate login.
                        _isRegistering = false;
                        UpdateAuthFormMode();
                    }
                    else
                    {
                        ShowAuthError(message);
                    }
                }
                else
                {
                    string email = EmailBox.Text.Trim();
                    string password = PasswordBox.Password;

                    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    {
                        ShowAuthError("Please fill in all fields.");
                        return;
                    }

                    var (success, message) = await ProfileHubApiClient.LoginAsync(email, password);
                    if (success)
                    {
                        // A successful login refreshes the header and returns to browsing. It also
                        // checks in the background for approval or decline results the account has
                        // not yet seen.
                        UpdateAuthUI();
                        ShowBrowseView();
                        _ = CheckStatusNotificationsAsync();
                    }
                    else
                    {
                        ShowAuthError(message);
                    }
                }
            }
            finally
            {
                AuthSubmitButton.IsEnabled = true;
            }
        }

        private void ShowAuthError(string message)
        {
            AuthErrorText.Text = message;
            AuthErrorText.Visibility = Visibility.Visible;
        }

        private void AuthBack_Click(object sender, RoutedEventArgs e) => ShowBrowseView();

        // ── Browse ───────────────────────────────────────────────

        private async System.Threading.Tasks.Task LoadProfilesAsync()
        {
            // The request number is taken before anything is awaited. For example, the page-1 load
            // takes 1, then a click on Next takes 2; if the page-1 reply arrives last, 1 != 2 and
            // it is dropped.
            int requestId = ++_loadRequestId;
            LoadingText.Visibility = Visibility.Visible;
            NoResultsText.Visibility = Visibility.Collapsed;
            // The list is emptied at once, so the previous page is never shown under the loading
            // text.
            ProfileListPanel.Children.Clear();

            string query = SearchBox.Text.Trim();
            string author = AuthorSearchBox.Text.Trim();
            string simulator = "";
            var simItem = SimulatorFilter.SelectedItem as ComboBoxItem;
            // The "All Simulators" entry, or no selection at all, sends an empty simulator filter.
            if (simItem != null && simItem.Content.ToString() != "All Simulators")
                simulator = simItem.Content.ToString();
            string carSeries = "";
            var carItem = CarTypeFilter.SelectedItem as ComboBoxItem;
            // "All Car Types" works the same way and sends an empty car-series filter.
            if (carItem != null && carItem.Content.ToString() != "All Car Types")
                carSeries = carItem.Content.ToString();
            string sort = "newest";
            var sortItem = SortCombo.SelectedItem as ComboBoxItem;
            // The sort key comes from the selected item's Tag, not its text. It falls back to
            // "newest" when there is no selection or no tag.
            if (sortItem != null && sortItem.Tag != null)
                sort = sortItem.Tag.ToString();

            // Asks for pages of 20 profiles, using the current page and every filter read above.
            var result = await ProfileHubApiClient.SearchProfilesAsync(query, simulator, sort, _currentPage, 20, author, carSeries);
            // A newer search has started, so this response is dropped and the newer one owns the
            // loading text and the list.
            if (requestId != _loadRequestId) return;

            LoadingText.Visibility = Visibility.Collapsed;

            // A null result means the request failed, which is told apart from a successful search
            // with no matches.
            if (result == null)
            {
                NoResultsText.Text = "Failed to load profiles. Check your internet connection.";
                NoResultsText.Visibility = Visibility.Visible;
                return;
            }

            if (result.profiles == null || result.profiles.Count == 0)
            {
                NoResultsText.Text = "No profiles found.";
                NoResultsText.Visibility = Visibility.Visible;
                return;
            }

            // The page count is updated only when there are results, so UpdatePagination is not
            // called in the empty or failure cases.
            _totalPages = result.pagination.total_pages;
            UpdatePagination();

            foreach (var profile in result.profiles)
            {
                var card = CreateProfileCard(profile);
                ProfileListPanel.Children.Add(card);
            }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter starts a search, so typing in the box does not send a request for every
            // key.
            if (e.Key == Key.Enter)
            {
                _currentPage = 1;
                _ = LoadProfilesAsync();
            }
        }

        private void SimulatorFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection events raised before the window has loaded, such as the first selection
            // set in XAML, are ignored. The constructor's own load already covers them.
            if (!IsLoaded) return;
            // Any filter change can alter the page count, so the search restarts at page 1.
            _currentPage = 1;
            _ = LoadProfilesAsync();
        }

        private void CarTypeFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            _currentPage = 1;
            _ = LoadProfilesAsync();
        }

        private void SortCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            _currentPage = 1;
            _ = LoadProfilesAsync();
        }

        private void UpdatePagination()
        {
            PageText.Text = $"Page {_currentPage} of {_totalPages}";
            // The buttons are enabled from the same bounds that PrevPage_Click and NextPage_Click
            // check. On a single page both are disabled.
            PrevButton.IsEnabled = _currentPage > 1;
            NextButton.IsEnabled = _currentPage < _totalPages;
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                _ = LoadProfilesAsync();
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _totalPages)
            {
                _currentPage++;
                _ = LoadProfilesAsync();
            }
        }

        /// <summary>
        /// Builds one result card in a two-column grid: the details fill the star-sized left column
        /// and the download button sits in the auto-sized right column.
        /// </summary>
        private Border CreateProfileCard(SharedProfileSummary profile)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel();

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock
            {
                Text = profile.profile_name,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The rating shows as five star glyphs followed by the exact average and the vote
            // count, for example "★★★☆☆ (3.7, 12 votes)".
            string starsText = GetStarsText(profile.avg_rating);
            nameRow.Children.Add(new TextBlock
            {
                Text = $"  {starsText} ({profile.avg_rating:F1}, {profile.rating_count} votes)",
                Foreground = new SolidColorBrush(Color.FromRgb(255, 125, 0)),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            infoPanel.Children.Add(nameRow);

            string carInfo = $"by {profile.author}";
            if (!string.IsNullOrEmpty(profile.simulator)) carInfo += $" | {profile.simulator}";
            if (!string.IsNullOrEmpty(profile.car_series)) carInfo += $" | {profile.car_series}";
            infoPanel.Children.Add(new TextBlock
            {
                Text = carInfo,
                Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0)
            });

            // The description is cut to one ellipsised line within 700 units. Its tooltip, which
            // appears without delay and lasts 15 seconds, shows the full text.
            if (!string.IsNullOrEmpty(profile.description))
            {
                var descText = new TextBlock
                {
                    Text = profile.description,
                    Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 700,
                    Margin = new Thickness(0, 3, 0, 0)
                };
                descText.ToolTip = profile.description;
                ToolTipService.SetInitialShowDelay(descText, 0);
                ToolTipService.SetShowDuration(descText, 15000);
                infoPanel.Children.Add(descText);
            }

            infoPanel.Children.Add(new TextBlock
            {
                Text = $"{profile.download_count} downloads",
                Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0)
            });

            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            var buttonPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };

            // The button's Tag carries the profile id. DownloadProfile_Click acts only when that
            // Tag is an int.
            var downloadBtn = new Button
            {
                Content = "Download",
                Style = (Style)FindResource("PrimaryPillButton"),
                Margin = new Thickness(0, 0, 0, 5),
                Tag = profile.id
            };
            downloadBtn.Click += DownloadProfile_Click;
            buttonPanel.Children.Add(downloadBtn);

            Grid.SetColumn(buttonPanel, 1);
            grid.Children.Add(buttonPanel);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Turns an average rating into a five-glyph string. For 3.7, Floor gives 3 full stars and
        /// 0.7 &gt;= 0.5 adds one hollow glyph, then padding fills to five: ★★★☆☆.
        /// </summary>
        private string GetStarsText(double rating)
        {
            int fullStars = (int)Math.Floor(rating);
            bool hasHalf = (rating - fullStars) >= 0.5;
            string text = "";
            for (int i = 0; i < fullStars; i++) text += "★";
            if (hasHalf) text += "☆";
            // The padding starts from the current length, so a rating of 5 or more adds no hollow
            // glyphs.
            for (int i = text.Length; i < 5; i++) text += "☆";
            return text;
        }

        private async void DownloadProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int profileId)
            {
                // The button is disabled for the whole attempt. On failure it stays disabled and
                // shows the result text instead of "Download".
                btn.IsEnabled = false;
                btn.Content = "Downloading...";

                try
                {
                    var downloaded = await ProfileHubApiClient.DownloadProfileAsync(profileId);
                    if (downloaded?.profile_data != null)
                    {
                        var profile = downloaded.profile_data;
                        // The saved copy is named after the shared name and its author. For
                        // example, "Rain" by "alpha" becomes "Rain (by alpha)".
                        profile.ProfileName = downloaded.profile_name + " (by " + downloaded.author + ")";
                        // The copy is stored as an ordinary user profile. That lets it appear in
                        // the upload list, which skips protected profiles.
                        profile.IsProtected = false;

                        bool saved = DDSProfileManager.SaveProfile(profile);
                        if (saved)
                        {
                            // The download is recorded and the event raised only after the save
                            // succeeds. Closing the window then hands control back to the opener.
                            ProfileHubDownloadTracker.TrackDownload(profileId, profile.ProfileName);
                            ProfileDownloaded?.Invoke(profile);
                            Close();
                        }
                        else
                        {
                            btn.Content = "Save failed";
                        }
                    }
                    else
                    {
                        btn.Content = "Failed";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the download or the save are logged, and the button shows
                    // "Error" instead of the failure escaping the async void handler.
                    Logging.Error("DDS_SharingHub: Download failed: " + ex.Message);
                    btn.Content = "Error";
                }
            }
        }

        // ── Upload ───────────────────────────────────────────────

        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            // Uploading needs a login. Otherwise the user is sent to the auth form in login mode.
            if (!ProfileHubAuthManager.IsLoggedIn)
            {
                _isRegistering = false;
                UpdateAuthFormMode();
                ShowAuthView();
                return;
            }
            ShowUploadView();
        }

        private void PopulateUploadProfileCombo()
        {
            // The combo is cleared first so that opening the upload view again does not add
            // duplicate entries.
            UploadProfileCombo.Items.Clear();

            // The profile currently loaded in the UI owns the newest live sliders even if it
            // hasn't been saved to disk yet, so it's always the most recent state to upload.
            if (_currentProfile != null)
                UploadProfileCombo.Items.Add(new ComboBoxItem { Content = "Current settings (as on the sliders)", Tag = _currentProfile });

            // Only saved profiles of the "DDS" kind are listed after the current-settings entry.
            var savedProfiles = DDSProfileManager.LoadProfilesSync("DDS");
            foreach (var profile in savedProfiles)
            {
                if (profile.IsProtected) continue; // protected profiles are the app's built-in defaults, not user creations
                UploadProfileCombo.Items.Add(new ComboBoxItem { Content = profile.ProfileName, Tag = profile });
            }

            // Selecting the first entry raises SelectionChanged, which fills the name box for that
            // choice.
            if (UploadProfileCombo.Items.Count > 0) UploadProfileCombo.SelectedIndex = 0;
        }

        private void UploadProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UploadProfileCombo.SelectedItem is ComboBoxItem item && item.Tag is DDSProfile picked)
            {
                // The live current profile leaves the name box empty, so the user has to type a
                // name. A saved profile fills in its stored name. A saved profile loaded from disk
                // is always a separate object, so it never matches here.
                UploadNameBox.Text = ReferenceEquals(picked, _currentProfile) ? "" : picked.ProfileName;
            }
        }

        private async void UploadSubmit_Click(object sender, RoutedEventArgs e)
        {
            UploadErrorText.Visibility = Visibility.Collapsed;

            // The checks run in a fixed order and each failure shows one message and stops. The
            // server is contacted only after all local checks pass.
            string profileName = UploadNameBox.Text.Trim();
            if (string.IsNullOrEmpty(profileName))
            {
                UploadErrorText.Text = "Please enter a profile name.";
                UploadErrorText.Visibility = Visibility.Visible;
                return;
            }
            // Names made only of digits and spaces, such as "12 34", are rejected. "GT3 12" passes
            // because it contains letters.
            if (profileName.All(c => char.IsDigit(c) || char.IsWhiteSpace(c)))
            {
                UploadErrorText.Text = "Profile name cannot consist of only numbers.";
                UploadErrorText.Visibility = Visibility.Visible;
                return;
            }

            string simulator = "";
            if (UploadSimCombo.SelectedItem is ComboBoxItem simItem)
                simulator = simItem.Content.ToString();
            if (string.IsNullOrEmpty(simulator))
            {
                UploadErrorText.Text = "Please select a simulator.";
                UploadErrorText.Visibility = Visibility.Visible;
                return;
            }

            // The car series is optional, and an empty value is sent as null below. The
            // description is handled the same way.
            string carSeries = "";
            if (UploadCarCombo.SelectedItem is ComboBoxItem carItem)
                carSeries = carItem.Content.ToString().Trim();

            string description = UploadDescBox.Text.Trim();

            var pickedItem = UploadProfileCombo.SelectedItem as ComboBoxItem;
            var profile = pickedItem?.Tag as DDSProfile;
            if (profile == null)
            {
                UploadErrorText.Text = "Please select a profile to upload.";
                UploadErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Block same-name re-uploads; declined profiles may be resubmitted under their old name.
            var existing = await ProfileHubApiClient.GetMyProfilesAsync();
            // The comparison ignores case, so "Monza Dry" blocks "monza dry". If the user's
            // uploads cannot be fetched, this check is skipped and the upload goes ahead.
            if (existing?.profiles != null && existing.profiles.Any(p =>
                p.status != "rejected" && string.Equals(p.profile_name, profileName, StringComparison.OrdinalIgnoreCase)))
            {
                UploadErrorText.Text = "You already uploaded a profile with this name. Please choose a different name.";
                UploadErrorText.Visibility = Visibility.Visible;
                return;
            }

            // The call returns the server's status for the new profile, which decides the wording
            // of the confirmation view.
            var (success, message, status) = await ProfileHubApiClient.UploadProfileAsync(
                profileName, simulator,
                string.IsNullOrEmpty(carSeries) ? null : carSeries,
                string.IsNullOrEmpty(description) ? null : description,
                profile);

            if (success)
            {
                // The browse list reloads from page 1 in the background, so the new profile is
                // there on returning if it went live straight away.
                _currentPage = 1;
                _ = LoadProfilesAsync();
                ShowSubmittedView(status);
            }
            else
            {
                UploadErrorText.Text = message;
                UploadErrorText.Visibility = Visibility.Visible;
            }
        }

        private void UploadBack_Click(object sender, RoutedEventArgs e) => ShowBrowseView();

        // ── Profile Hub notifications / My Uploads ──────────────

        private async Task CheckStatusNotificationsAsync()
        {
            // Without a login there are no uploads to report, so no request is made.
            if (!ProfileHubAuthManager.IsLoggedIn) return;

            var result = await ProfileHubApiClient.GetMyProfilesAsync();
            if (result?.profiles == null) return;

            List<string> messages = new List<string>();
            foreach (var p in result.profiles)
            {
                // Only uploads whose outcome the user has not seen produce a message. Entries
                // still under review are ignored, whatever their flag.
                if (p.status_seen) continue; // already notified them
                if (p.status == "approved")
                {
                    messages.Add($"Your profile \"{p.profile_name}\" was approved and is now live in the Community Hub.");
                }
                else if (p.status == "rejected")
                {
                    string msg = $"Your profile \"{p.profile_name}\" was declined.";
                    if (!string.IsNullOrEmpty(p.reject_reason))
                        msg += $" Reason: {p.reject_reason}";
                    messages.Add(msg);
                }
            }

            if (messages.Count == 0) return;

            // All messages share one banner, one line per profile.
            StatusBannerText.Text = string.Join("\n", messages);
            StatusBanner.Visibility = Visibility.Visible;

            // The outcome is acknowledged only after the banner is shown, so the same results are
            // not announced on the next open. When there is nothing to show, this call is never
            // reached.
            await ProfileHubApiClient.AcknowledgeMyProfileStatusAsync();
        }

        private void StatusBannerDismiss_Click(object sender, RoutedEventArgs e)
        {
            StatusBanner.Visibility = Visibility.Collapsed;
        }

        private void MyUploads_Click(object sender, RoutedEventArgs e)
        {
            // My Uploads needs a login. Otherwise the login form is shown instead.
            if (!ProfileHubAuthManager.IsLoggedIn)
            {
                _isRegistering = false;
                UpdateAuthFormMode();
                ShowAuthView();
                return;
            }
            ShowMyUploadsView();
        }

        private void ShowMyUploadsView()
        {
            BrowseView.Visibility = Visibility.Collapsed;
            AuthView.Visibility = Visibility.Collapsed;
            UploadView.Visibility = Visibility.Collapsed;
            SubmittedView.Visibility = Visibility.Collapsed;
            MyUploadsView.Visibility = Visibility.Visible;
            SearchBar.Visibility = Visibility.Collapsed;
            PaginationBar.Visibility = Visibility.Collapsed;
            // The banner is hidden here because this list shows the same approval and decline
            // details.
            StatusBanner.Visibility = Visibility.Collapsed;
            // Starts loading the list without awaiting, so the view appears first and the loading
            // text shows until the reply arrives.
            _ = LoadMyUploadsAsync();
        }

        private void MyUploadsBack_Click(object sender, RoutedEventArgs e) => ShowBrowseView();

        private async Task LoadMyUploadsAsync()
        {
            MyUploadsLoadingText.Visibility = Visibility.Visible;
            MyUploadsEmptyText.Visibility = Visibility.Collapsed;
            MyUploadsPanel.Children.Clear();

            var result = await ProfileHubApiClient.GetMyProfilesAsync();

            MyUploadsLoadingText.Visibility = Visibility.Collapsed;

            // A failed request and an empty list get different messages. A null result means the
            // request failed.
            if (result?.profiles == null)
            {
                MyUploadsEmptyText.Text = "Failed to load your uploads. Check your internet connection.";
                MyUploadsEmptyText.Visibility = Visibility.Visible;
                return;
            }

            if (result.profiles.Count == 0)
            {
                MyUploadsEmptyText.Text = "You haven't uploaded any profiles yet.";
                MyUploadsEmptyText.Visibility = Visibility.Visible;
                return;
            }

            foreach (var profile in result.profiles)
                MyUploadsPanel.Children.Add(CreateMyUploadCard(profile));
        }

        /// <summary>
        /// Builds one card for the user's own upload: name and status badge, a details line, the
        /// decline reason when there is one, and a Delete button.
        /// </summary>
        private Border CreateMyUploadCard(MyProfileEntry profile)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel();

            // Name + status badge
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock
            {
                Text = profile.profile_name,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });

            string badgeText;
            Color badgeColor;
            // "approved" maps to Live and "rejected" to Declined. Any other status, null included,
            // shows as Under review.
            switch (profile.status)
            {
                case "approved":
                    badgeText = "Live";
                    badgeColor = Color.FromRgb(61, 139, 64);
                    break;
                case "rejected":
                    badgeText = "Declined";
                    badgeColor = Color.FromRgb(179, 58, 58);
                    break;
                default:
                    badgeText = "Under review";
                    badgeColor = Color.FromRgb(200, 155, 60);
                    break;
            }

            var badge = new Border
            {
                Background = new SolidColorBrush(badgeColor),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = badgeText, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold }
            };
            nameRow.Children.Add(badge);
            infoPanel.Children.Add(nameRow);

            // The details line starts with the simulator and adds the car series, upload date and
            // downloads only when they apply.
            string details = profile.simulator;
            if (!string.IsNullOrEmpty(profile.car_series)) details += $" | {profile.car_series}";
            // Keeps only the text before the first space, so a date-and-time value shows just its
            // date part.
            if (!string.IsNullOrEmpty(profile.created_at)) details += $" | uploaded {profile.created_at.Split(' ')[0]}";
            // Download counts are shown only for live profiles, since uploads under review or
            // declined are not downloadable.
            if (profile.status == "approved") details += $" | {profile.download_count} downloads";
            infoPanel.Children.Add(new TextBlock
            {
                Text = details,
                Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0)
            });

            // Rejected: explain why so the user can fix it and re-upload
            if (profile.status == "rejected")
            {
                // A declined upload with no reason still gets an explanation line rather than
                // nothing.
                string reason = string.IsNullOrEmpty(profile.reject_reason)
                    ? "Declined by a moderator (no reason given)."
                    : $"Reason: {profile.reject_reason}";
                infoPanel.Children.Add(new TextBlock
                {
                    Text = reason,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 136, 136)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            }

            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            var deleteBtn = new Button
            {
                Content = "Delete",
                Style = (Style)FindResource("SecondaryPillButton"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Tag = profile
            };
            deleteBtn.Click += DeleteMyUpload_Click;
            Grid.SetColumn(deleteBtn, 1);
            grid.Children.Add(deleteBtn);

            card.Child = grid;
            return card;
        }

        private async void DeleteMyUpload_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks from anything but a button whose Tag is an upload entry.
            if (!(sender is Button btn) || !(btn.Tag is MyProfileEntry profile)) return;

            // Nothing is sent unless the user answers Yes.
            var confirm = MessageBox.Show($"Remove \"{profile.profile_name}\" from the Community Hub?", "Delete upload", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Disabled while the request runs, so a second click cannot send another delete.
            btn.IsEnabled = false;
            var (success, message) = await ProfileHubApiClient.DeleteProfileAsync(profile.id);
            if (success)
            {
                // After a successful delete the whole list reloads, which replaces this card.
                await LoadMyUploadsAsync();
            }
            else
            {
                // On failure the button is enabled again for a retry, and the server's message is
                // shown.
                btn.IsEnabled = true;
                MessageBox.Show(message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
