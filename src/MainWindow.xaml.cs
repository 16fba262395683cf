/*
 * Window code-behind that turns navigation, button and list events into calls on one shared music
 * service and shows the results as text lines in lists and labels. The constructor fills the fleet
 * list from a native self-test and puts placeholder lines in the library and explore lists.
 * Service results are mapped to display strings before they are bound. After each playback call,
 * the window reads the service's pause flag to keep the play button label in step.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalveTor.WinUI.Interop;
using JalveTor.WinUI.Services;

namespace JalveTor.WinUI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the constructor and sign-out, so both reset the explore list to the same
        /// single line.
        /// </summary>
        private const string ExplorePrompt = "Sign in with SCORPIO+ in Account to explore 4.6M MusicBrainz albums.";

        /// <summary>
        /// A single service instance holds playback, sign-in and data state for the window's
        /// lifetime.
        /// </summary>
        private readonly MusicShellService _svc = new MusicShellService();

        public MainWindow()
        {
            InitializeComponent();

            // Each self-test entry becomes one line: a passing entry with Name A, Prefix p,
            // Version 2 and Abi 1 shows "[PASS] A (p v2, ABI 1)".
            FleetList.ItemsSource = MusicCoreInterop.RunFleetSelfTest()
                .Select(e => $"[{(e.SelftestPassed ? "PASS" : "FAIL")}] {e.Name} ({e.Prefix} v{e.Version}, ABI {e.Abi})")
                .ToList();

            LibraryList.ItemsSource = new[] { "Welcome to SCORPIO MUSIC (Guest Mode) — load an RSS feed above or sign in with SCORPIO+." };
            ExploreList.ItemsSource = new[] { ExplorePrompt };

            // Ties the service's lifetime to the window by disposing it on close.
            Closed += (_, _) => _svc.Dispose();
        }

        private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            // Returns without changes when the selected item is not a NavigationViewItem, for
            // example null after the selection is cleared.
            if (args.SelectedItem is not NavigationViewItem item)
            {
                return;
            }

            // Items without a tag fall back to "library". A matching tag shows exactly one of the
            // four panels, and any other tag hides all of them.
            string page = item.Tag?.ToString() ?? "library";
            LibraryPanel.Visibility = page == "library" ? Visibility.Visible : Visibility.Collapsed;
            ExploreList.Visibility = page == "explore" ? Visibility.Visible : Visibility.Collapsed;
            SearchPanel.Visibility = page == "search" ? Visibility.Visible : Visibility.Collapsed;
            AccountPanel.Visibility = page == "account" ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void LoadRss_Click(object sender, RoutedEventArgs e)
        {
            var tracks = await _svc.LoadFeedAsync(RssUrlBox.Text.Trim());
            LibraryList.ItemsSource = tracks.Select(t => t.Title + " — " + t.Artist).ToList();
        }

        private void LibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, for example after ItemsSource is
            // replaced, so nothing is played then.
            if (LibraryList.SelectedIndex >= 0)
            {
                NowPlayingText.Text = _svc.PlayTrackAtIndex(LibraryList.SelectedIndex);
                PlayPauseBtn.Content = _svc.IsPaused ? "Resume" : "Pause";
            }
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // The returned message is shown whether or not sign-in succeeded.
            var (success, message) = await _svc.SignInAsync(EmailBox.Text.Trim(), PassBox.Password);
            AccountStatusText.Text = message;

            if (success)
            {
                // The library and explore results are awaited one after the other, and only after
                // a successful sign-in.
                var library = await _svc.LoadUserLibraryAsync();
                LibraryList.ItemsSource = library.Select(t => t.Title + " — " + t.Artist).ToList();

                var explore = await _svc.FetchExploreAsync();
                ExploreList.ItemsSource = explore.Select(r => r.Title + "  (" + r.Subtitle + ")").ToList();
            }
        }

        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // Both lists are reset to fixed placeholder lines right after the service call
            // returns.
            _svc.SignOut();
            AccountStatusText.Text = "Guest Mode — Zero Hardcoded User ID";
            LibraryList.ItemsSource = new[] { "Signed out to Guest Mode." };
            ExploreList.ItemsSource = new[] { ExplorePrompt };
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            var rows = await _svc.SearchAsync(SearchBox.Text.Trim());
            SearchList.ItemsSource = rows.Select(r => r.Title + " — " + r.Subtitle).ToList();
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            // Each play control shows the string the service returns, then sets the label to
            // "Resume" when paused and "Pause" otherwise.
            NowPlayingText.Text = _svc.PreviousTrack();
            PlayPauseBtn.Content = _svc.IsPaused ? "Resume" : "Pause";
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            NowPlayingText.Text = _svc.NextTrack();
            PlayPauseBtn.Content = _svc.IsPaused ? "Resume" : "Pause";
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // Only the button label is updated here, and the now-playing text keeps its value.
            _svc.TogglePause();
            PlayPauseBtn.Content = _svc.IsPaused ? "Resume" : "Pause";
        }
    }
}
