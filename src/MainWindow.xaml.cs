/*
 * Drives a radio browser in which a WebView2 globe page and a list both show stations or
 * receivers, and picking either one plays a stream or opens a receiver page in a second WebView2.
 * Each loader fetches from a client, records the results in lookup dictionaries, fills the list
 * through SetItems and sends pins as JSON through PushGlobe. PushGlobe holds the JSON until the
 * page posts "ready". A counter token lets a station pick whose URL lookup finishes late abandon
 * itself once a newer action has started. Only one source is audible at a time: playing a station
 * closes the receiver panel, and opening a receiver stops the player.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using ElnoFen.Models;
using ElnoFen.Services;

namespace ElnoFen
{
    public partial class MainWindow : Window
    {
        // How many top stations to pull for the globe.
        private const int TopLimit = 3000;

        private readonly RadioBrowserClient _api = new RadioBrowserClient();
        private readonly KiwiClient _kiwi = new KiwiClient();
        private readonly PlayerService _player = new PlayerService();
        private readonly FavoritesStore _fav = new FavoritesStore();
        private readonly ObservableCollection<object> _items = new ObservableCollection<object>();
        /// <summary>
        /// Turns a globe pin id back into a Station. Remember fills it and nothing clears it, so it
        /// keeps every station that any listing has loaded.
        /// </summary>
        private readonly Dictionary<string, Station> _known = new Dictionary<string, Station>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by Url, which is also the id a receiver pin carries.
        /// </summary>
        private readonly Dictionary<string, Receiver> _recKnown = new Dictionary<string, Receiver>(StringComparer.Ordinal);
        /// <summary>
        /// An empty list means "not fetched yet", so a failed or empty fetch is retried on the next
        /// request.
        /// </summary>
        private List<Station> _top = new List<Station>();
        private List<Receiver> _receivers = new List<Receiver>();

        private Station? _current;
        private Receiver? _kiwiCurrent;
        /// <summary>
        /// Incremented by every station play, receiver open and stop. PlayAsync captures it before
        /// awaiting and gives up if it has changed since.
        /// </summary>
        private int _token;
        /// <summary>
        /// Set only when the page posts "ready". Until then RunJs drops scripts and PushGlobe
        /// queues pins.
        /// </summary>
        private bool _webReady;
        private bool _suppressPick;
        private bool _kiwiExpanded;
        private bool _kiwiHooked;
        /// <summary>
        /// Applied to the receiver page after each navigation. OnKiwiZoom keeps it within 0.4 to
        /// 2.0.
        /// </summary>
        private double _kiwiZoom = 0.85;
        /// <summary>
        /// Only the latest pin set is kept, so an earlier queued set is replaced rather than added
        /// to.
        /// </summary>
        private string? _pendingGlobeJson;
        private CoreWebView2Environment? _webViewEnvironment;

        /// <summary>
        /// Creates the WebView2 environment on first use, with its user-data folder under local
        /// application data, and hands the same instance to both the globe and receiver controls.
        /// </summary>
        private async Task<CoreWebView2Environment> GetWebViewEnvironmentAsync()
        {
            if (_webViewEnvironment != null)
            {
                return _webViewEnvironment;
            }

            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MELDANIX Software Works",
                "MELDANIX RadioGlobe",
                "WebView2");

            // Makes sure the folder exists before WebView2 is pointed at it. This does nothing if
            // the folder is already there.
            Directory.CreateDirectory(folder);
            _webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, folder);
            return _webViewEnvironment;
        }

        public MainWindow()
        {
            InitializeComponent();
            StationList.ItemsSource = _items;

            // Starts the player at the slider's initial value so the volume matches before the
            // first OnVolume event.
            _player.Volume = (int)VolumeSlider.Value;
            // Player events are marshalled onto the UI thread with Dispatcher.BeginInvoke before
            // they touch controls.
            _player.Playing += () => Dispatcher.BeginInvoke(() => StatusText.Text = "▶ Playing");
            _player.Failed += () => Dispatcher.BeginInvoke(() => StatusText.Text = "⚠ This stream failed — try another station");
            _player.NowPlayingChanged += t => Dispatcher.BeginInvoke(() => TrackText.Text = "♪ " + t);

            Loaded += OnLoaded;
            Closed += (_, _) => _player.Dispose();
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            var about = new AboutWindow { Owner = this };
            about.ShowDialog();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A globe failure is reported but not rethrown, so the station list below still
                // loads.
                await InitWebAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("The globe could not start. Check WebView2 Runtime and user-data folder access.\n\n" + ex.Message,
                    "Radio Globe", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The app works even if the globe is offline: the list is still searchable.
            await ShowTopAsync();
        }

        private async Task InitWebAsync()
        {
            await Web.EnsureCoreWebView2Async(await GetWebViewEnvironmentAsync());

            // Serve Assets/globe.html via a virtual host.
            var folder = Path.Combine(AppContext.BaseDirectory, "Assets");
            // Maps the Assets folder to a virtual host name so globe.html and its files load over
            // https without a web server.
            Web.CoreWebView2.SetVirtualHostNameToFolderMapping("radioglobe.local", folder,
                CoreWebView2HostResourceAccessKind.Allow);

            // The handler is attached before navigation so the page's "ready" message cannot
            // arrive unheard.
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            Web.CoreWebView2.Navigate("https://radioglobe.local/globe.html");
        }

        // Messages from the globe page (a pin was clicked, or the page is ready).
        private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Each message is a JSON string with a "t" field: "ready", "play" with "id", or
            // "country" with "cc" and "name". Other values are ignored, and a parse error or
            // missing property only updates the status text, because an exception escaping an
            // async void handler would crash the app.
            try
            {
                using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                var root = doc.RootElement;

                switch (root.GetProperty("t").GetString())
                {
                    case "ready":
                        _webReady = true;
                        if (_pendingGlobeJson != null)
                        {
                            // Flushes the pin set that PushGlobe queued before the page could
                            // accept it.
                            await RunJs("setStations(" + _pendingGlobeJson + ")");
                        }
                        break;
                    case "play":
                        var id = root.GetProperty("id").GetString()!;
                        // Receivers are checked first. An id found in neither dictionary does
                        // nothing.
                        if (_recKnown.TryGetValue(id, out var rec)) { await OpenReceiverAsync(rec); break; }
                        if (_known.TryGetValue(id, out var s)) { await PlayAsync(s); }
                        break;
                    case "country":
                        var cc = root.GetProperty("cc").GetString()!;
                        var name = root.GetProperty("name").GetString()!;
                        await ShowCountryAsync(cc, name);
                        break;
                }
            }
            catch (Exception ex) { StatusText.Text = "Globe message error: " + ex.Message; }
        }

        /// <summary>
        /// Scripts sent before "ready" are dropped, not queued. Callers such as highlight do not
        /// await the returned task.
        /// </summary>
        private Task RunJs(string script) =>
            _webReady ? Web.CoreWebView2.ExecuteScriptAsync(script) : Task.CompletedTask;

        // Replace the globe's pins (or queue them until the page is ready).
        private void PushGlobe(string json)
        {
            // The pins are replayed from OnWebMessage when "ready" arrives.
            if (!_webReady) { _pendingGlobeJson = json; return; }
            RunJs("setStations(" + json + ")");
        }

        /// <summary>
        /// Serializes anonymous objects into a JSON array with lowercase field names for the page.
        /// Kind "s" marks a station pin, while receivers use "r" with an empty cc and listener
        /// counts in the country field.
        /// </summary>
        private void ShowOnGlobe(IEnumerable<Station> stations) =>
            PushGlobe(JsonSerializer.Serialize(stations.Select(s => new
            {
                id = s.Id, name = s.Display, country = s.Country,
                cc = s.CountryCode, lat = s.Lat, lng = s.Lng, kind = "s"
            })));

        // Receivers as globe pins — same pipeline as stations, different kind.
        private void ShowReceiversOnGlobe(IEnumerable<Receiver> receivers) =>
            PushGlobe(JsonSerializer.Serialize(receivers.Where(r => r.Lat.HasValue && r.Lng.HasValue).Select(r => new
            {
                id = r.Url, name = r.Display,
                country = r.UsersMax > 0 ? $"{r.Users}/{r.UsersMax} listeners" : "HF receiver",
                cc = "", lat = r.Lat, lng = r.Lng, kind = "r"
            })));

        /// <summary>
        /// Later fetches overwrite earlier entries with the same Id, so the newest copy wins.
        /// </summary>
        private void Remember(IEnumerable<Station> list)
        {
            foreach (var s in list) _known[s.Id] = s;
        }

        // Fill the result list.
        private void SetItems(IEnumerable<object> list, string title)
        {
            // Adding items one by one raises a change notification for each item in the bound
            // list.
            _items.Clear();
            foreach (var s in list) _items.Add(s);
            ListTitle.Text = title;
        }

        private async Task ShowTopAsync()
        {
            ListTitle.Text = "Loading stations…";
            try
            {
                // The top list is fetched once. Later calls reuse _top.
                if (_top.Count == 0)
                {
                    _top = await _api.TopAsync(TopLimit);
                    Remember(_top);
                }
                // The list shows at most 300 entries while the globe gets every fetched station.
                // For example, 3000 fetched stations give 300 rows and a title reading "3,000 on
                // the globe", with the separator set by the current culture.
                SetItems(_top.Take(300), $"Most popular stations ({_top.Count:N0} on the globe)");
                ShowOnGlobe(_top);
            }
            catch (Exception ex)
            {
                ListTitle.Text = "Could not reach Radio Browser";
                StatusText.Text = ex.Message;
            }
        }

        private async Task ShowCountryAsync(string cc, string name)
        {
            // A country pin without a code has no directory, so only the status changes.
            if (string.IsNullOrWhiteSpace(cc))
            {
                StatusText.Text = "No station directory for " + name + ".";
                return;
            }
            ListTitle.Text = "Loading " + name + "…";
            try
            {
                var list = await _api.ByCountryAsync(cc);
                Remember(list);
                SetItems(list, $"{name}: {list.Count} stations");
                // Keeps the top stations on the globe and adds the country's stations. DistinctBy
                // keeps the first occurrence, so the _top copy wins for duplicate ids.
                ShowOnGlobe(_top.Concat(list).DistinctBy(s => s.Id));
            }
            catch (Exception ex)
            {
                ListTitle.Text = "Could not load " + name;
                StatusText.Text = ex.Message;
            }
        }

        private async void OnSearch(object sender, RoutedEventArgs e)
        {
            var q = QueryBox.Text.Trim();
            if (q.Length == 0) return;

            // The selected mode item's Tag names the search field. It falls back to "name" when
            // nothing is selected or the Tag is not a string.
            var by = (ModeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "name";
            ListTitle.Text = "Searching…";
            try
            {
                var list = await _api.SearchAsync(by, q);
                Remember(list);
                SetItems(list, $"{list.Count} results for “{q}”");
                ShowOnGlobe(list);
            }
            catch (Exception ex)
            {
                ListTitle.Text = "Search failed";
                StatusText.Text = ex.Message;
            }
        }

        private void OnQueryKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter reuses the search button handler. KeyEventArgs is a RoutedEventArgs, so it can
            // be passed through.
            if (e.Key == System.Windows.Input.Key.Enter) OnSearch(sender, e);
        }

        private async void OnTop(object sender, RoutedEventArgs e) => await ShowTopAsync();

        private void OnFavorites(object sender, RoutedEventArgs e)
        {
            // Favorites are remembered so that clicking one of their pins resolves to a Station.
            Remember(_fav.Items);
            SetItems(_fav.Items, $"Favorites ({_fav.Items.Count})");
            ShowOnGlobe(_fav.Items);
        }

        // HF receiver directory — loaded on demand, cached after the first call.
        private async void OnReceivers(object sender, RoutedEventArgs e)
        {
            ListTitle.Text = "Loading HF receivers…";
            try
            {
                if (_receivers.Count == 0)
                {
                    _receivers = await _kiwi.GetPublicAsync();
                    // Later entries with the same Url overwrite earlier ones.
                    foreach (var r in _receivers) _recKnown[r.Url] = r;
                }
                // Keeps online receivers, puts those with free slots first, then sorts by Snr,
                // highest first. For example, A (Free 0, Snr 30) and B (Free 2, Snr 10) sort as B,
                // A. The list shows up to 400, and the globe gets every receiver that has
                // coordinates.
                var list = _receivers.Where(r => !r.Offline)
                    .OrderByDescending(r => r.Free > 0).ThenByDescending(r => r.Snr).ToList();
                SetItems(list.Take(400), $"HF receivers: {list.Count} online. Pick one, then choose a band.");
                ShowReceiversOnGlobe(list);
            }
            catch (Exception ex)
            {
                ListTitle.Text = "Could not load the receiver list";
                StatusText.Text = ex.Message;
            }
        }

        private async void OnPick(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressPick) return;
            // A null selection, as after the list is cleared, matches neither case and does
            // nothing.
            switch (StationList.SelectedItem)
            {
                case Station s: await PlayAsync(s); break;
                case Receiver r: await OpenReceiverAsync(r); break;
            }
        }

        // Move the list selection without re-triggering playback.
        private void SelectInList(Func<object, bool> match)
        {
            // Setting SelectedItem raises SelectionChanged, so the flag makes OnPick return early
            // instead of starting playback again. If nothing matches, the selection is cleared.
            _suppressPick = true;
            StationList.SelectedItem = _items.FirstOrDefault(match);
            if (StationList.SelectedItem != null) StationList.ScrollIntoView(StationList.SelectedItem);
            _suppressPick = false;
        }

        private async Task PlayAsync(Station s)
        {
            // A receiver page may be playing its own audio, so it is closed before a station
            // starts.
            CloseReceiver();
            var token = ++_token;
            _current = s;
            NowText.Text = s.Display;
            TrackText.Text = "";
            StatusText.Text = "Connecting…";
            UpdateFavButton();
            RunJs("highlight(" + JsonSerializer.Serialize(s.Id) + ")");
            SelectInList(x => x is Station st && st.Id == s.Id);

            // Resolve the real stream URL through Radio Browser.
            string? url = null;
            // A failed lookup is ignored so that the stored URLs can be used instead.
            try { url = await _api.ResolveUrlAsync(s.Id); } catch { }
            if (token != _token) return;             // user picked something else meanwhile
            // Fallback order is the freshly resolved URL, then UrlResolved if it is not blank,
            // then Url.
            url ??= !string.IsNullOrWhiteSpace(s.UrlResolved) ? s.UrlResolved : s.Url;

            try { await _player.PlayAsync(url); }
            catch (Exception ex) { StatusText.Text = "Playback error: " + ex.Message; }
        }

        private async void OnResume(object sender, RoutedEventArgs e)
        {
            // Replays the station if one is current. Otherwise it reloads the open receiver with
            // the current frequency fields.
            if (_current != null) await PlayAsync(_current);
            else if (_kiwiCurrent != null) NavigateKiwi();
        }

        private async void OnStop(object sender, RoutedEventArgs e)
        {
            // Abandons any PlayAsync still waiting on URL resolution, so it will not start
            // playback after the stop.
            _token++;
            await _player.StopAsync();
            CloseReceiver();
            NowText.Text = "Nothing playing";
            StatusText.Text = "Stopped";
            TrackText.Text = "";
        }

        private void OnVolume(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _player.Volume = (int)e.NewValue;
        }

        private void OnToggleFav(object sender, RoutedEventArgs e)
        {
            // Does nothing while a receiver is open, because OpenReceiverAsync clears _current.
            if (_current == null) return;
            _fav.Toggle(_current);
            UpdateFavButton();
        }

        private void UpdateFavButton()
        {
            FavButton.Content = _current != null && _fav.Contains(_current.Id) ? "★" : "☆";
        }

        // ---- Kiwi receivers -------------------------------------------------

        private async Task OpenReceiverAsync(Receiver r)
        {
            _token++;                                   // cancel any pending radio play
            await _player.StopAsync();                  // only one audible thing at a time
            // Clearing the station lets Resume reopen the receiver and shows an empty favourite
            // star.
            _current = null;
            UpdateFavButton();
            _kiwiCurrent = r;
            NowText.Text = "📡 " + r.Display;
            TrackText.Text = "";
            KiwiTitle.Text = r.Display + "  ·  " + r.Loc;
            KiwiPanel.Visibility = Visibility.Visible;
            // Reapplies the remembered expanded or shrunk layout for the newly opened receiver.
            SetExpanded(_kiwiExpanded);
            SelectInList(x => x is Receiver rc && rc.Url == r.Url);
            RunJs("highlight(" + JsonSerializer.Serialize(r.Url) + ")");

            try
            {
                await Kiwi.EnsureCoreWebView2Async(await GetWebViewEnvironmentAsync());
                // The same CoreWebView2 stays alive across receivers, so the zoom handler is
                // attached only once. It reapplies the zoom after each page load.
                if (!_kiwiHooked)
                {
                    _kiwiHooked = true;
                    Kiwi.CoreWebView2.NavigationCompleted += (_, _) => Kiwi.ZoomFactor = _kiwiZoom;
                }
                NavigateKiwi();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not open the receiver: " + ex.Message;
            }
        }

        private void NavigateKiwi()
        {
            // Does nothing until a receiver is chosen and its WebView2 has been initialized.
            if (_kiwiCurrent == null || Kiwi.CoreWebView2 == null) return;
            // Accepts a decimal comma, so "7,074" becomes "7.074". The regex then requires digits
            // with an optional fractional part.
            var freq = KiwiFreq.Text.Trim().Replace(',', '.');
            if (!Regex.IsMatch(freq, @"^\d+(\.\d+)?$")) { StatusText.Text = "Enter a frequency in kHz, e.g. 14200"; return; }
            var mode = (KiwiMode.SelectedItem as ComboBoxItem)?.Content as string ?? "usb";
            // Appends the frequency and the mode text straight after "/?f=", so 14200 kHz in usb
            // mode gives "/?f=14200usb".
            Kiwi.CoreWebView2.Navigate(_kiwiCurrent.Url + "/?f=" + freq + mode);
            StatusText.Text = $"{freq} kHz {mode.ToUpperInvariant()} — if it is silent, click the receiver page's start/audio prompt. Receiver volume is on its own page.";
        }

        private void OnKiwiPreset(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not string f) return;
            // A preset Tag looks like "7074lsb": digits and dots, then lowercase letters. If no
            // mode item's Content equals the letters, the current mode stays selected.
            var m = Regex.Match(f, @"^([\d.]+)([a-z]+)$");
            if (!m.Success) return;
            KiwiFreq.Text = m.Groups[1].Value;
            foreach (ComboBoxItem item in KiwiMode.Items)
                if ((string)item.Content == m.Groups[2].Value) KiwiMode.SelectedItem = item;
            NavigateKiwi();
        }

        private void OnKiwiGo(object sender, RoutedEventArgs e) => NavigateKiwi();

        private void OnKiwiClose(object sender, RoutedEventArgs e)
        {
            CloseReceiver();
            NowText.Text = "Nothing playing";
            StatusText.Text = "";
        }

        // Expanding hides the globe so the receiver page gets the whole window.
        private void SetExpanded(bool on)
        {
            _kiwiExpanded = on;
            Web.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            GlobeRow.Height = on ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            // When shrunk, the receiver row gets 2 star against the globe's 1, which is two thirds
            // of the height. When expanded, the globe row is 0 and the receiver fills the space.
            KiwiRow.Height = new GridLength(on ? 1 : 2, GridUnitType.Star);
            KiwiExpandBtn.Content = on ? "⤡ Shrink" : "⤢ Expand";
        }

        private void OnKiwiExpand(object sender, RoutedEventArgs e) => SetExpanded(!_kiwiExpanded);

        private void OnKiwiZoom(object sender, RoutedEventArgs e)
        {
            // The Tag holds a signed step parsed with the invariant culture, so "0.1" reads the
            // same in any locale.
            if ((sender as Button)?.Tag is not string t
                || !double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d)) return;
            // For example, 0.85 + 0.1 gives 0.95. Rounding to two decimals stops repeated steps
            // from drifting, and the clamp holds the result between 0.4 and 2.0.
            _kiwiZoom = Math.Clamp(Math.Round(_kiwiZoom + d, 2), 0.4, 2.0);
            if (Kiwi.CoreWebView2 != null) Kiwi.ZoomFactor = _kiwiZoom;
        }

        /// <summary>
        /// Loading about:blank unloads the receiver page and its audio. Unlike SetExpanded(false),
        /// this sets the receiver row to 0 so the panel takes no space. NowText is left for callers
        /// to set.
        /// </summary>
        private void CloseReceiver()
        {
            _kiwiCurrent = null;
            Kiwi.CoreWebView2?.Navigate("about:blank");
            KiwiPanel.Visibility = Visibility.Collapsed;
            _kiwiExpanded = false;
            Web.Visibility = Visibility.Visible;
            GlobeRow.Height = new GridLength(1, GridUnitType.Star);
            KiwiRow.Height = new GridLength(0);
            KiwiExpandBtn.Content = "⤢ Expand";
        }
    }
}
