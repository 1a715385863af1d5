/*
 * Builds the whole window in code: each Render call clears the navigation bar and page grid, then
 * rebuilds either the login page or one of three pages (game boost, account, settings) from fields
 * such as _page, _game, _preset, _access and _installations. Account state comes from the auth
 * service through LiteAccount.CheckAsync into _access, which gates every page; RefreshAccount runs
 * after the session restore on load, after each sign-in and on a two-minute timer. Dialogs, boost
 * results and the boost flight animation share one Overlay: OpenOverlay clears and shows it,
 * Present adds a dialog card and focuses it, and CloseOverlay hides it and rerenders the page. The
 * flags _busy, _checkingAccount, _visualDialog and _updating are shared across these paths and
 * block re-entry, closing, Escape and overlay dismissal. Preferences are loaded once in the
 * constructor and saved after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ellerio.Lite.Account;
using Ellerio.Lite.Games;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using Path = System.IO.Path;

namespace Ellerio.Lite.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per game id, the full-colour artwork and a grayscale copy, filled lazily by ArtImage on
    /// first use. It is static, so every window instance shares it, and entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, (ImageSource Full, ImageSource Muted)> Artwork = [];

    /// <summary>
    /// Brushes built once through Paint, which freezes them so the same instance can be set on any
    /// number of elements.
    /// </summary>
    private static readonly Brush Ticket = Paint("#152236");
    private static readonly Brush TicketInk = Paint("#EAF5FF");
    private static readonly Brush Bright = Paint("#9CDEFF");
    private static readonly Brush Muted = Paint("#C2D2E5");
    private static readonly Brush Panel = Paint("#152236");
    private static readonly Brush Line = Paint("#070D18");
    private static readonly Brush Ink = Paint("#0B1220");
    private static readonly Brush Warning = Paint("#FFD09B");
    private static readonly Brush Online = Paint("#91E5C5");
    /// <summary>
    /// Default data folder under local application data; the internal constructor can take another
    /// folder, and preferences, the boost journal, the session file and account data all live in
    /// whichever folder is passed.
    /// </summary>
    private static readonly string DefaultData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalnoTra");
    /// <summary>
    /// Fixed destinations opened through Open: the product page from upgrade prompts, the full
    /// download offered to owners of the full edition, and the support invite used by two settings
    /// links.
    /// </summary>
    private static readonly Uri Product = new("https://vendor.example/tweaker");
    private static readonly Uri FullDownload = new("https://vendor.example/downloads/tweaker/");
    private static readonly Uri Support = new("https://chat.example/invite");

    private readonly Locale _locale = new();
    /// <summary>
    /// One client shared by the auth service and the account object, disposed in the Closed
    /// handler.
    /// </summary>
    private readonly HttpClient _http = AuthService.CreateHttpClient();
    private readonly string _prefsPath;
    private readonly Preferences _preferences;
    private readonly JournalStore _journal;
    private readonly AuthService _auth;
    private readonly LiteAccount _account;
    /// <summary>
    /// Started only when the Loaded handler restores the account; each tick calls RefreshAccount
    /// without force.
    /// </summary>
    private readonly DispatcherTimer _accountTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Loaded at most once per window, after the first allowed account check; _promotionRequested
    /// is set before the request so later refreshes don't start another.
    /// </summary>
    private Promotion? _promotion;
    private bool _promotionRequested;
    /// <summary>
    /// Ensures the silent update check after sign-in runs once per window.
    /// </summary>
    private bool _updateChecked;
    /// <summary>
    /// Set for the whole of Boost. While set, RefreshAccount returns early, the window refuses to
    /// close, and CloseOverlay and Escape do nothing, so the flight scene can't be dismissed
    /// mid-run.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Guards RefreshAccount against overlapping runs and makes SignIn return early while a check
    /// is running.
    /// </summary>
    private bool _checkingAccount;
    /// <summary>
    /// True while the overlay shows anything; it enables Escape, holds back the full-ownership
    /// notice, and stops LoadPromotion from rerendering under a dialog.
    /// </summary>
    private bool _visualDialog;
    /// <summary>
    /// While set, the Closing handler cancels every close.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Locale key of the warning shown on the login page; null shows no warning.
    /// </summary>
    private string? _loginMessage;
    private Dictionary<string, Installation> _installations = [];
    /// <summary>
    /// Starts with both flags false and ownership unknown (null), so Render shows the login page
    /// until a check succeeds.
    /// </summary>
    private LiteAccess _access = new(false, false, null);
    private SoundPlayer? _sound;
    /// <summary>
    /// Page keys double as locale keys for the navigation labels; any value other than Account or
    /// Settings renders the home page.
    /// </summary>
    private string _page = "GameBoost";
    /// <summary>
    /// Defaults to the first catalog entry; Rescan moves it to the first installed game when the
    /// current one isn't detected.
    /// </summary>
    private Game _game = GameCatalog.All[0];
    private Preset _preset = Preset.Medium;
    /// <summary>
    /// Kept across rebuilds so focus can be put back on the replacement control after Render
    /// recreates it.
    /// </summary>
    private ComboBox? _languageSelector;
    private Button? _selectedGameButton;

    /// <summary>
    /// Uses the default data folder and restores the saved account on load.
    /// </summary>
    public MainWindow() : this(DefaultData)
    {
    }

    /// <summary>
    /// With restoreAccount false, the Loaded handler does nothing: no timer, no audio, no restore,
    /// so the window stays on the login page.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The window owns the articulated plate for its lifetime.")]
    internal MainWindow(string data, bool restoreAccount = true)
    {
        InitializeComponent();
        _prefsPath = Path.Combine(data, "preferences.json");
        // Preferences must be loaded before the locale is set, since the language comes from them.
        _preferences = Preferences.Load(_prefsPath);
        _journal = new(data);
        _locale.Set(_preferences.Language);
        // The caption buttons show maximize or restore depending on WindowState, so they are
        // rebuilt on every state change as well as here.
        RenderCaption();
        StateChanged += (_, _) => RenderCaption();
        // Auth service built on the shared client, with the session file in the data folder, the
        // system browser for sign-in and a no-op log.
        _auth = new(
            _http,
            new SecureSessionStore(Path.Combine(data, "account.session")),
            new SystemBrowser(),
            new NullLog(),
            54389);
        _account = new(_http, _auth, data);
        // Ticks that land during a boost, a running check or a sign-in are dropped by
        // RefreshAccount's own guard rather than queued.
        _accountTimer.Tick += async (_, _) => await RefreshAccount();
        // Session restore waits for Loaded so the window has already rendered the login page
        // before any network work starts.
        Loaded += async (_, _) =>
        {
            if (!restoreAccount) return;
            _accountTimer.Start();
            try
            {
                // Prime WAV metadata as restore proceeds without putting audio IO on the first-render path.
                if (_preferences.Sound) PrepareAudio();
                // If the restore finds no user, the forced refresh returns at once and the login
                // page stays.
                await _auth.RestoreAsync();
                await RefreshAccount(true);
            }
            catch (Exception ex) when (LocalError(ex))
            {
                // A local failure during restore leaves the login page with the
                // account-unavailable warning.
                _loginMessage = "AccountUnavailable";
                Render();
            }
        };
        // InstallUpdate clears _updating just before calling Close, so its own close is not
        // cancelled here.
        Closing += (_, args) => args.Cancel = _busy || _updating;
        // The timer is stopped first so no tick runs against disposed services; any pending
        // sign-in is cancelled before the auth service is disposed, and the shared client goes
        // after the objects that use it.
        Closed += (_, _) =>
        {
            _accountTimer.Stop();
            _auth.CancelSignIn();
            _auth.Dispose();
            _sound?.Dispose();
            _http.Dispose();
        };
        // First render shows the login page because _access is not yet allowed.
        Render();
    }

    /// <summary>
    /// Looks up a key in the current language and formats it with args; every visible string goes
    /// through here, so a language change needs a full Render.
    /// </summary>
    private string T(string key, params object[] args) => _locale.Text(key, args);

    /// <summary>
    /// Brings _access in line with the signed-in user and handles first-time work after access is
    /// granted.
    /// </summary>
    private async Task RefreshAccount(bool force = false)
    {
        // Returns silently instead of waiting, so a timer tick during a boost, a check or a
        // sign-in is simply skipped.
        if (_checkingAccount || _busy || _auth.State.IsBusy) return;
        var user = _auth.State.User;
        // Signed out: if access had been granted it is dropped and CloseOverlay both hides any
        // dialog and rerenders into the login page; if access was already denied nothing is
        // rerendered.
        if (user is null)
        {
            if (_access.Allowed)
            {
                _access = new(false, false, null);
                CloseOverlay();
            }
            return;
        }
        _checkingAccount = true;
        // Captured before the check so the first grant (denied to allowed) can be told apart from
        // a routine refresh.
        var wasAllowed = _access.Allowed;
        try
        {
            // force is true from the load and sign-in paths and false from timer ticks.
            _access = await _account.CheckAsync(force);
            // CloseOverlay is used here because it also rerenders; _busy was false on entry, so it
            // does not return early.
            if (!_access.Allowed)
            {
                _loginMessage = "AccountUnavailable";
                CloseOverlay();
                return;
            }
            _loginMessage = null;
            // On the first grant the installs are scanned before the home page is shown, so the
            // game list and the selected game are current.
            if (!wasAllowed)
            {
                await Rescan();
                Go("GameBoost");
            }
            // Promotion and update check are started without awaiting; the flags are set first so
            // an overlapping refresh can't start them twice.
            if (!_promotionRequested)
            {
                _promotionRequested = true;
                _ = LoadPromotion();
            }
            if (!_updateChecked)
            {
                _updateChecked = true;
                _ = CheckUpdates(true);
            }
            // The full-edition notice is shown once per user id, recorded in preferences before
            // the dialog opens; if another overlay is open it waits for a later refresh.
            if (_access.OwnsFull is true && !_preferences.FullNoticeSeen.Contains(user.Id) && !_visualDialog)
            {
                _preferences.FullNoticeSeen.Add(user.Id);
                SavePreferences();
                ShowDialog("OwnFullTitle", "OwnFullBody", "DownloadFull", () => Open(FullDownload), "ContinueLite");
            }
        }
        catch (Exception ex) when (LocalError(ex))
        {
            _loginMessage = "AccountUnavailable";
            Render();
        }
        finally { _checkingAccount = false; }
    }

    /// <summary>
    /// The result is kept even when not rendered; if the home page is hidden or covered, the strip
    /// appears at the next home render.
    /// </summary>
    private async Task LoadPromotion()
    {
        _promotion = await _account.GetPromotionAsync(_preferences.Language);
        if (_access.Allowed && !_busy && !_visualDialog && _page == "GameBoost") Render();
    }

    private async Task CheckUpdates(bool silent = false)
    {
        // A silent check, the one after sign-in, speaks only when there is a release to offer.
        if (!UpdateService.Configured)
        {
            if (!silent) ShowDialog("UpdatesUnavailable", "UpdatesUnavailableBody");
            return;
        }
        try
        {
            var release = await UpdateService.CheckAsync();
            // A null release means the running version is current; the manual path shows that
            // version.
            if (release is null)
            {
                if (!silent) ShowDialog("UpToDate", "UpToDateBody", extra: UpdateService.CurrentVersion);
                return;
            }
            // Install starts only after ShowDialog's primary button has closed the overlay, so
            // InstallUpdate's error dialog is not cleared by it.
            ShowDialog("UpdateAvailable", "UpdateAvailableBody", "InstallUpdate", () => _ = InstallUpdate(release), "Later", extra: release.Version);
        }
        catch (Exception ex) when (LocalError(ex) || ex is HttpRequestException or TaskCanceledException)
        {
            if (!silent) ShowDialog("UpdateError", "UpdateErrorBody");
        }
    }

    private async Task InstallUpdate(Release release)
    {
        // The window refuses to close while _updating is set, and closes itself once the installer
        // has started.
        _updating = true;
        try
        {
            await UpdateService.InstallAsync(release);
            // Cleared before Close because the Closing handler cancels any close while _updating
            // is set.
            _updating = false;
            Close();
        }
        catch (Exception ex) when (LocalError(ex) || ex is HttpRequestException or TaskCanceledException)
        {
            // Cleared on failure so the window can be closed again.
            _updating = false;
            ShowDialog("UpdateError", "UpdateErrorBody");
        }
    }

    private static async Task LoadAvatar(Uri address, Image avatar)
    {
        // Any failure leaves the brand mark in place.
        try
        {
            // A separate short-lived client with a ten-second timeout, disposed when this method
            // ends.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad makes the decoder read the whole stream during EndInit, and Freeze lets the
            // finished bitmap be shared; NotSupportedException below covers data no decoder
            // accepts.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(await http.GetByteArrayAsync(address));
            bitmap.EndInit();
            bitmap.Freeze();
            // Runs after the await on the UI thread, replacing the brand mark only when the
            // download and decode both worked.
            avatar.Source = bitmap;
        }
        catch (Exception ex) when (LocalError(ex) || ex is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
        }
    }

    private async Task Rescan()
    {
        // The paths are copied so the background scan reads a snapshot rather than the preferences
        // dictionary that SetFolder may change meanwhile.
        var paths = new Dictionary<string, string>(_preferences.Paths);
        _installations = await Task.Run(() => Discovery.Find(paths));
        // If the selected game wasn't found, the first installed game in catalog order is chosen;
        // with nothing installed the selection stays.
        if (!_installations.ContainsKey(_game.Id)) _game = GameCatalog.All.FirstOrDefault(g => _installations.ContainsKey(g.Id)) ?? _game;
    }

    /// <summary>
    /// Rebuilds the navigation bar and the page from scratch on every call; nothing is reused from
    /// the previous render.
    /// </summary>
    private void Render()
    {
        // Checked before clearing, because clearing removes the focused nav button; the new button
        // for the current page takes focus again so keyboard navigation isn't lost.
        var restoreNavigation = Keyboard.FocusedElement is Button { Parent: StackPanel { } parent } && ReferenceEquals(parent, Navigation);
        Navigation.Children.Clear();
        Page.Children.Clear();
        Page.ColumnDefinitions.Clear();
        // Every rebuild starts scrolled to the top.
        PageScroll.ScrollToTop();
        NavBar.Visibility = _access.Allowed ? Visibility.Visible : Visibility.Collapsed;
        if (!_access.Allowed)
        {
            RenderLogin();
            return;
        }
        // The three page keys are also locale keys and the values stored in _page.
        foreach (var page in new[] { "GameBoost", "Account", "Settings" })
        {
            var icon = page == "Account" ? "user" : page == "Settings" ? "settings" : "game";
            var nav = StyledAction(WithIcon(T(page), icon, null, 13), () => Go(page), "NavButton", T(page));
            // Only the current page's button carries the "Selected" tag.
            nav.Tag = page == _page ? "Selected" : null;
            Navigation.Children.Add(nav);
            if (page == _page && restoreNavigation) nav.Focus();
        }
        // Unknown page values fall through to the home page.
        switch (_page)
        {
            case "Account": RenderAccount(); break;
            case "Settings": RenderSettings(); break;
            default: RenderHome(); break;
        }
    }

    private void Go(string page) { _page = page; Render(); }

    private void RenderAccount()
    {
        var panel = new StackPanel { MaxWidth = 645, VerticalAlignment = VerticalAlignment.Center };
        Add(Page, panel, 0);
        panel.Children.Add(TitleText(T("Account"), 36));
        var user = _auth.State.User;
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 9) };
        // Starts with the brand mark; LoadAvatar replaces it later only when the download
        // succeeds.
        var avatar = new Image { Width = 49, Height = 49, Source = BrandPlate.LoadMark() };
        var frame = Frame(avatar, Ink, new Thickness(6));
        frame.Margin = new Thickness(0, 0, 11, 0);
        DockPanel.SetDock(frame, Dock.Left);
        row.Children.Add(frame);
        // The avatar is fetched only for an absolute https address on the default port, without
        // user info, on one of two exact hosts; anything else keeps the brand mark.
        if (user is not null && Uri.TryCreate(user.AvatarUrl, UriKind.Absolute, out var avatarUri) &&
            avatarUri.Scheme == "https" && avatarUri.IsDefaultPort && avatarUri.UserInfo.Length == 0 &&
            (avatarUri.Host is "lh3.googleusercontent.com" or "cdn.discordapp.com")) _ = LoadAvatar(avatarUri, avatar);
        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Shows the display name, else the email, else a generic account label.
        identity.Children.Add(TitleText(user?.DisplayName ?? user?.Email ?? T("EllerioAccount"), 26));
        var status = StatusMark(T(_access.Offline ? "Offline" : "SignedIn"), !_access.Offline);
        identity.Children.Add(status);
        row.Children.Add(identity);
        var identityPanel = new StackPanel { Margin = new Thickness(13, 0, 13, 8) };
        var framedRow = Frame(row, Paint("#112036"), new Thickness(9, 0, 9, 0));
        framedRow.Margin = new Thickness(0, 8, 0, 9);
        identityPanel.Children.Add(framedRow);
        if (user is not null) identityPanel.Children.Add(InfoRow(T("Provider", user.Provider ?? T("Unknown")), "user"));
        identityPanel.Children.Add(InfoRow(T("ProductLite"), "game"));
        // Ownership is three-way: owned, not owned, or unknown when the check gave no answer.
        identityPanel.Children.Add(InfoRow(T(_access.OwnsFull switch { true => "FullOwned", false => "FullNotOwned", null => "FullUnknown" }), "lock"));
        panel.Children.Add(Frame(identityPanel, Panel, new Thickness(0, 4, 0, 0)));
        // Sign-out resets access, the promotion and the login message, then rerenders, which lands
        // on the login page.
        var signOut = StyledAction(WithIcon(T("SignOut"), "logout", null, 13), async () =>
        {
            try
            {
                await _account.SignOutAsync();
                _access = new(false, false, null);
                _promotion = null;
                _loginMessage = null;
                Render();
            }
            catch (Exception ex) when (LocalError(ex))
            {
                // A local failure during sign-out keeps the user signed in and shows the
                // preferences error dialog.
                ShowDialog("PreferencesError", "PreferencesErrorBody");
            }
        }, "QuietButton", T("SignOut"));
        signOut.HorizontalAlignment = HorizontalAlignment.Left;
        signOut.Margin = new Thickness(0, 9, 0, 0);
        panel.Children.Add(signOut);
    }

    private void RenderSettings()
    {
        var panel = new StackPanel { MaxWidth = 890 };
        Add(Page, panel, 0);
        panel.Children.Add(TitleText(T("Settings"), 36));
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Star columns at 1.17 to 1; at 870 pixels the left column gets about 469 and the right
        // about 401.
        Split(grid, 1.17, 1);
        panel.Children.Add(grid);
        var left = new StackPanel { Margin = new Thickness(0, 0, 13, 0) };
        var right = new StackPanel();
        Add(grid, left);
        Add(grid, right, 1);
        var general = Group(left, "General");
        var languageRow = new DockPanel();
        var languages = new ComboBox
        {
            ItemsSource = Locale.Languages.Select(item => item.Name),
            Width = 126,
            Margin = new Thickness(7, 0, 0, 0)
        };
        // Selects the language whose code matches Locale.Match of the stored preference; FindIndex
        // gives -1 when none matches, leaving the box empty.
        languages.SelectedIndex = Array.FindIndex(Locale.Languages, item => item.Code == Locale.Match(_preferences.Language));
        AutomationProperties.SetName(languages, T("Language"));
        // A cleared selection (index -1) is ignored so it can't overwrite the saved language.
        languages.SelectionChanged += (_, _) =>
        {
            if (languages.SelectedIndex < 0) return;
            _preferences.Language = Locale.Languages[languages.SelectedIndex].Code;
            _locale.Set(_preferences.Language);
            RenderCaption();
            SavePreferences();
            // Render is queued rather than called inside the handler, so the page isn't torn down
            // during the combo box's own event; the rebuild stores the new combo box in
            // _languageSelector, which then takes focus.
            Dispatcher.BeginInvoke(() =>
            {
                Render();
                _languageSelector?.Focus();
            });
        };
        _languageSelector = languages;
        DockPanel.SetDock(languages, Dock.Right);
        languageRow.Children.Add(languages);
        var languageLabel = WithIcon(T("Language"), "language", null, 13);
        languageLabel.VerticalAlignment = VerticalAlignment.Center;
        languageRow.Children.Add(languageLabel);
        general.Children.Add(languageRow);
        general.Children.Add(Rule());
        // Only persisted here; the sound is prepared and played by the next boost.
        general.Children.Add(SettingSwitch("Sound", "sound", _preferences.Sound, value => { _preferences.Sound = value; SavePreferences(); }));
        general.Children.Add(Rule());
        // ReducedMotion is read by AnimateIn, OpenOverlay and the flight scene.
        general.Children.Add(SettingSwitch("Motion", "motion", _preferences.ReducedMotion, value => { _preferences.ReducedMotion = value; SavePreferences(); }));
        var privacy = Group(left, "Privacy");
        // Analytics consent is stored per user id, so the switch appears only when someone is
        // signed in and Track checks the same set.
        if (_auth.State.User is { } user)
        {
            privacy.Children.Add(SettingSwitch("Analytics", "privacy", _preferences.AnalyticsUsers.Contains(user.Id), value =>
            {
                if (value) _preferences.AnalyticsUsers.Add(user.Id); else _preferences.AnalyticsUsers.Remove(user.Id);
                SavePreferences();
            }));
        }
        privacy.Children.Add(Label(T("AnalyticsBody"), 12, Muted, bottom: 3));
        privacy.Children.Add(SettingsLink("PrivacyPolicy", "external", () => Open(new("https://vendor.example/privacy"))));
        var support = Group(right, "Support");
        support.Children.Add(SettingsLink("Report", "support", () => Open(Support)));
        support.Children.Add(Rule());
        support.Children.Add(SettingsLink("JoinDiscord", "discord", () => Open(Support)));
        support.Children.Add(Rule());
        support.Children.Add(SettingsLink("Website", "external", () => Open(new("https://vendor.example/"))));
        var about = Group(right, "About");
        about.Children.Add(InfoRow(T("Version", UpdateService.CurrentVersion), "info"));
        // The Updates link runs a non-silent check, so every outcome shows a dialog.
        about.Children.Add(SettingsLink("Updates", "refresh", () => CheckUpdates()));
        about.Children.Add(Rule());
        about.Children.Add(SettingsLink("Legal", "external", () => Open(new("https://vendor.example/terms"))));
    }

    /// <summary>
    /// Adds a titled section to parent and returns the inner content panel for the caller to fill.
    /// </summary>
    private StackPanel Group(StackPanel parent, string key)
    {
        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var title = Frame(TitleText(T(key), 20, Ink), Paint("#84D7FF"), new Thickness(9, 1, 9, 1));
        title.HorizontalAlignment = HorizontalAlignment.Left;
        section.Children.Add(title);
        var content = new StackPanel();
        var group = Frame(content, Panel, new Thickness(8, 6, 8, 6));
        group.Margin = new Thickness(0, 4, 0, 0);
        section.Children.Add(group);
        parent.Children.Add(section);
        return content;
    }

    private FrameworkElement SettingSwitch(string key, string glyph, bool current, Action<bool> change)
    {
        // The toggle's plain label is replaced with an icon and text; the automation name set by
        // Toggle stays.
        var toggle = Toggle(key, current, change);
        toggle.Content = WithIcon(T(key), glyph, null, 13);
        return toggle;
    }

    private Button SettingsLink(string key, string glyph, Action action)
    {
        var button = StyledAction(WithIcon(T(key), glyph, null, 13), action, "QuietButton", T(key));
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(4, 3, 5, 3);
        button.MinHeight = 29;
        return button;
    }

    /// <summary>
    /// One-pixel divider that takes no mouse input.
    /// </summary>
    private static FrameworkElement Rule() => new Border
    {
        Background = Line,
        Height = 1,
        Margin = new Thickness(0, 3, 0, 3),
        IsHitTestVisible = false
    };

    /// <summary>
    /// Icon and text row in the muted colour, with fixed spacing.
    /// </summary>
    private static FrameworkElement InfoRow(string value, string glyph)
    {
        var info = WithIcon(value, glyph, Muted, 13);
        info.Margin = new Thickness(3, 4, 0, 7);
        return info;
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The overlay takes ownership before any dialog action can run.")]
    private void Upgrade(bool restore)
    {
        ShowDialog("UpgradeTitle", "UpgradeBody", "Upgrade", () =>
        {
            Track("upgrade_click");
            Open(Product);
        }, "ContinueLite", restore
            ? () => Open(new("https://support.microsoft.com/en-us/windows/experience/backup-recovery/system-protection"))
            : null);
    }

    /// <summary>
    /// A backup exists when the journal holds graphics data or an active entry for the selected
    /// game; a journal that can't be read counts as none, which hides the Revert menu item.
    /// </summary>
    private bool HasBackup()
    {
        try
        {
            var current = _journal.Load();
            return current.Graphics.ContainsKey(_game.Id) || current.ActiveGames.Contains(_game.Id);
        }
        catch (Exception ex) when (LocalError(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Lets the user pick a game folder by hand; a folder that Discovery.Validate rejects (null)
    /// shows the invalid-folder dialog and changes nothing.
    /// </summary>
    private void SetFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = T("ChooseFolder", _game.Name),
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var installation = Discovery.Validate(_game, dialog.FolderName, "manual", null);
            if (installation is null) { ShowDialog("FolderInvalid", "FolderInvalidBody"); return; }
            // Stored in both preferences (for later scans) and the current install map (for this
            // render) using the folder Validate returned.
            _preferences.Paths[_game.Id] = installation.Folder;
            SavePreferences();
            _installations[_game.Id] = installation;
            Render();
        }
        catch (Exception ex) when (LocalError(ex))
        {
            ShowDialog("FolderInvalid", "FolderInvalidBody");
        }
    }

    /// <summary>
    /// Applies the selected preset, or reverts with revert true, then shows the results overlay.
    /// </summary>
    private async Task Boost(bool revert = false)
    {
        // A second boost, or one without access, is ignored.
        if (_busy || !_access.Allowed) return;
        // Game, preset and install are captured up front so a change made while the awaits run
        // can't mix into this run.
        var game = _game;
        var preset = _preset;
        _installations.TryGetValue(game.Id, out var install);
        // Reverting needs no detected install; boosting does.
        if (!revert && install is null) return;
        // Set before the first await so clicks, timer refreshes, closing and overlay dismissal are
        // all blocked for the whole run.
        _busy = true;
        SpaceScene? flight = null;
        IReadOnlyList<BoostStep> results;
        try
        {
            // Access is checked again right before changing anything; a denial returns to the
            // login page and the finally still clears _busy.
            _access = await _account.CheckAsync();
            if (!_access.Allowed)
            {
                _loginMessage = "AccountUnavailable";
                Render();
                return;
            }
            // The game must not be running; the dialog replaces the boost and nothing is changed.
            if (Discovery.Running(game))
            {
                ShowDialog("CloseGame", "CloseGameBody");
                return;
            }
            // Only a boost gets the flight scene and launch sound; a revert goes straight to the
            // results.
            if (!revert)
            {
                flight = ShowFlight(game);
                if (_preferences.Sound)
                {
                    // A sound failure is ignored so the boost still runs.
                    try
                    {
                        PrepareAudio();
                        _sound?.Play();
                    }
                    catch (Exception ex) when (LocalError(ex))
                    {
                    }
                }
            }
            var engine = new BoostEngine(_journal);
            // The engine runs on the thread pool; revert is synchronous, apply is awaited inside
            // the same task.
            results = await Task.Run(async () =>
                revert ? engine.Revert(game) : await engine.ApplyAsync(game, install!, preset));
            // The flight leaves only after the engine finishes, and its outcome follows
            // BoostWorked.
            if (flight is not null) await flight.DepartAsync(BoostWorked(results));
        }
        catch (Exception ex) when (LocalError(ex))
        {
            // Any local failure becomes a single failed step so the results overlay still appears.
            results = new[] { new BoostStep("BoostError", StepStatus.Failed) };
        }
        finally { _busy = false; }
        // The boost analytics event is sent only when the Graphics step changed something or ended
        // in conflict.
        if (!revert && results.Any(step => step.Key == "Graphics" && step.Status is StepStatus.Changed or StepStatus.Conflict)) Track("boost");
        ShowResults(results, game, preset, install, revert);
    }

    /// <summary>
    /// A boost counts as working if any step changed something, or if Graphics ended as Conflict; a
    /// conflict in another step alone is not enough.
    /// </summary>
    private static bool BoostWorked(IReadOnlyList<BoostStep> results) =>
        results.Any(step => step.Status == StepStatus.Changed ||
            (step.Key == "Graphics" && step.Status == StepStatus.Conflict));

    /// <summary>
    /// Opens the overlay in flight mode, adds the scene, then a caption along the bottom that takes
    /// no mouse input; previewTime is passed on to the scene.
    /// </summary>
    private SpaceScene ShowFlight(Game game, double? previewTime = null)
    {
        // The scene animates only when reduced motion is off.
        var scene = new SpaceScene(!_preferences.ReducedMotion, previewTime);
        OpenOverlay(true);
        Overlay.Children.Add(scene);
        var label = Frame(WithIcon(T("Applying", game.Name), "bolt", Bright, 13), Paint("#E30B1626"), new(13, 8, 13, 8));
        label.VerticalAlignment = VerticalAlignment.Bottom;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.Margin = new Thickness(12, 0, 12, 14);
        label.IsHitTestVisible = false;
        Overlay.Children.Add(label);
        return scene;
    }

    /// <summary>
    /// Reports each step of a boost or revert and offers follow-up actions.
    /// </summary>
    private void ShowResults(IReadOnlyList<BoostStep> results, Game game, Preset preset, Installation? install, bool revert)
    {
        OpenOverlay();
        var stack = new StackPanel { Width = 480 };
        // Failed and manual steps both need attention; a successful boost
        // with any of them is reported as partial.
        var hasAttention = results.Any(step => step.Status is StepStatus.Failed or StepStatus.Manual);
        var success = BoostWorked(results);
        // Revert gives RevertPartial or Reverted; a boost gives BoostFailed when nothing worked,
        // else BoostPartial or BoostComplete. Example: Graphics Changed plus GameMode Manual works
        // and needs attention, so BoostPartial.
        var title = revert ? hasAttention ? "RevertPartial" : "Reverted" :
            !success ? "BoostFailed" : hasAttention ? "BoostPartial" : "BoostComplete";
        // Warning colour for any attention step or a boost that didn't work; a revert without
        // attention steps is shown in the online colour even when it changed nothing.
        var result = hasAttention || (!success && !revert) ? Warning : Online;
        // The badge background depends only on hasAttention, while glyph and colour also count a
        // boost that didn't work.
        var badge = Frame(Glyph(hasAttention || (!success && !revert) ? "alert" : "check", 19, result), Paint(hasAttention ? "#302A28" : "#163632"), new(7));
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        badge.Margin = new Thickness(0, 0, 0, 6);
        stack.Children.Add(badge);
        stack.Children.Add(TitleText(T(title), 34));
        // A boost's subtitle adds the preset name; a revert shows only the game.
        stack.Children.Add(Label(revert ? game.Name : $"{game.Name} · {T(preset.ToString())}", 14, Muted, top: 0, bottom: 9));
        foreach (var step in results)
        {
            var row = new DockPanel();
            // Counts appear only when positive: Count 3 shows as " (3)", zero shows nothing.
            var extra = step.Count > 0 ? $" ({step.Count})" : "";
            // Failed and manual steps are drawn in the warning colour, all other statuses in the
            // online colour.
            var status = Label(T(step.Status.ToString()) + extra, 12, step.Status is StepStatus.Failed
                or StepStatus.Manual ? Warning : Online, true);
            status.Margin = new Thickness(7, 0, 0, 0);
            DockPanel.SetDock(status, Dock.Right);
            row.Children.Add(status);
            row.Children.Add(Label(T(step.Key), 13, Muted));
            stack.Children.Add(Rule());
            stack.Children.Add(row);
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 11, 0, 0) };
        // Launch is offered only after a boost that worked for a known install.
        if (!revert && success && install is not null)
        {
            actions.Children.Add(StyledAction(WithIcon(T("Launch"), "external", null, 13), () => Launch(game, install), "PrimaryButton", T("Launch")));
        }
        // A manual Game Mode step adds a direct link to the Windows Game Mode settings
        // page.
        if (results.Any(step => step.Key == "GameMode" && step.Status == StepStatus.Manual))
        {
            actions.Children.Add(Action(T("OpenGameMode"), () => Open(new("ms-settings:gaming-gamemode"))));
        }
        // Margins are set before Home is added, so the Home button keeps its style's margin.
        foreach (var child in actions.Children.OfType<FrameworkElement>()) child.Margin = new Thickness(0, 0, 6, 4);
        var home = StyledAction(T("Home"), CloseOverlay, "QuietButton");
        actions.Children.Add(home);
        stack.Children.Add(actions);
        // Home takes focus; it closes the overlay, which also rerenders the page underneath.
        Present(stack, home);
    }

    /// <summary>
    /// Starts the game through the target Discovery returns; a null target or a local failure shows
    /// the same unavailable dialog.
    /// </summary>
    private void Launch(Game game, Installation install)
    {
        try
        {
            var start = Discovery.LaunchTarget(game, install);
            if (start is null) ShowDialog("LaunchUnavailable", "LaunchUnavailableBody");
            else Process.Start(start);
        }
        catch (Exception ex) when (LocalError(ex))
        {
            ShowDialog("LaunchUnavailable", "LaunchUnavailableBody");
        }
    }

    /// <summary>
    /// Builds the home page: game list and locked features on the left, the selected game's card
    /// and the promotion on the right.
    /// </summary>
    private void RenderHome()
    {
        // Columns at 1.19 to 1.
        Split(Page, 1.19, 1);
        var left = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        Add(Page, left);
        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        // Rescans installs and rerenders; a local failure shows the invalid-folder dialog.
        var refresh = StyledAction(Glyph("refresh", 14), async () =>
        {
            try { await Rescan(); Render(); }
            catch (Exception ex) when (LocalError(ex)) { ShowDialog("FolderInvalid", "FolderInvalidBody"); }
        }, "QuietButton", T("Rescan"));
        refresh.ToolTip = T("Rescan");
        refresh.Padding = new Thickness(6);
        DockPanel.SetDock(refresh, Dock.Right);
        title.Children.Add(refresh);
        var heading = TitleText(T("HomeTitle"), 31);
        heading.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(heading);
        left.Children.Add(title);
        // Two-column grid with every catalog game, installed or not.
        var games = new UniformGrid { Columns = 2 };
        left.Children.Add(games);
        foreach (var game in GameCatalog.All)
        {
            var installed = _installations.ContainsKey(game.Id);
            var selected = game.Id == _game.Id;
            // Clicking the already selected game does nothing; otherwise the page is rebuilt and
            // focus goes to the new selected button, stored in _selectedGameButton during that
            // rebuild.
            var choice = StyledAction(GameRow(game, installed, selected), () =>
            {
                if (_game.Id == game.Id) return;
                _game = game;
                Render();
                _selectedGameButton?.Focus();
            }, "GameButton", game.Name + " · " + T(installed ? "Installed" : "Undetected"));
            choice.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            choice.Margin = new Thickness(0, 0, 7, 7);
            if (selected)
            {
                choice.Tag = "Selected";
                _selectedGameButton = choice;
            }
            games.Children.Add(choice);
        }
        left.Children.Add(FullFeatures());
        // Decides whether the card offers Boost or Locate for the selected game.
        var installedGame = _installations.ContainsKey(_game.Id);
        var right = new StackPanel();
        Add(Page, right, 1);
        var ticket = new StackPanel();
        right.Children.Add(Frame(ticket, Ticket, new Thickness()));
        ticket.Children.Add(HeroArt(_game, installedGame));
        var detail = new StackPanel { Margin = new Thickness(13, 9, 13, 12) };
        ticket.Children.Add(detail);
        var head = new DockPanel { LastChildFill = true };
        var actions = new Button { Content = Glyph("more", 17), Style = (Style)FindResource("QuietButton"), Foreground = TicketInk, Padding = new Thickness(7, 3, 7, 3) };
        AutomationProperties.SetName(actions, T("GameActions"));
        actions.ToolTip = T("GameActions");
        var menu = new ContextMenu
        {
            Placement = PlacementMode.Bottom,
            PlacementTarget = actions,
            Style = (Style)FindResource("GameMenu")
        };
        // Locate for an undetected game, Change folder for a detected one; both run SetFolder.
        menu.Items.Add(MenuAction(installedGame ? "ChangeFolder" : "Locate", "folder", SetFolder));
        // HasBackup reads the journal on each render; the Revert item asks for confirmation before
        // running Boost in revert mode, without awaiting it.
        if (HasBackup()) menu.Items.Add(MenuAction("Revert", "revert", () => ShowDialog("Revert", "RevertBody", "Revert", () => _ = Boost(true), "Cancel")));
        actions.ContextMenu = menu;
        // A left click opens the same context menu a right click would.
        actions.Click += (_, _) => menu.IsOpen = true;
        DockPanel.SetDock(actions, Dock.Right);
        head.Children.Add(actions);
        head.Children.Add(TitleText(_game.Name, 35, TicketInk));
        detail.Children.Add(head);
        detail.Children.Add(WithIcon(T(installedGame ? "Installed" : "Undetected"), installedGame ? "check" : "folder", installedGame ? Online : TicketInk, 12));
        detail.Children.Add(Label(T("Preset"), 12, TicketInk, true, 9, 4));
        var segments = new UniformGrid { Columns = 3, Margin = new Thickness(3) };
        // The description key is the preset name plus "Body"; selecting a segment updates _preset
        // and this text in place, without a rebuild.
        var description = Label(T(_preset + "Body"), 12, TicketInk, false, 5, 8);
        // One segment per Preset value, in enum order, all in one radio group.
        foreach (var preset in Enum.GetValues<Preset>())
        {
            var item = new RadioButton
            {
                Content = T(preset.ToString()),
                GroupName = "GraphicsPreset",
                IsChecked = preset == _preset,
                Style = (Style)FindResource("PresetSegment"),
                Margin = new Thickness(1, 0, 1, 0)
            };
            item.Checked += (_, _) =>
            {
                _preset = preset;
                description.Text = T(preset + "Body");
            };
            segments.Children.Add(item);
        }
        detail.Children.Add(Frame(segments, Ink, default));
        detail.Children.Add(description);
        var actionText = installedGame ? T("Boost", _game.Name) : T("Locate");
        // Detected games get the Boost action; others get SetFolder.
        var actionButton = StyledAction(WithIcon(actionText, installedGame ? "bolt" : "folder", null, 15),
            installedGame ? async () => await Boost() : SetFolder, "PrimaryButton", actionText);
        actionButton.MinHeight = 48;
        detail.Children.Add(actionButton);
        // The promotion strip appears only once LoadPromotion has stored a result.
        var promotion = _promotion;
        if (promotion is not null) right.Children.Add(PromotionStrip(promotion));
    }

    /// <summary>
    /// Card listing two locked features; the restore-point row opens the upgrade dialog with the
    /// restore help button.
    /// </summary>
    private FrameworkElement FullFeatures()
    {
        var stack = new StackPanel();
        stack.Children.Add(TitleText("Ellerio Tweaker Full", 22, TicketInk));
        stack.Children.Add(Label(T("FullSummary"), 13, Muted, top: 3, bottom: 7));
        foreach (var feature in new[] { "Advanced", "RestorePoint" })
        {
            var row = new DockPanel();
            var chevron = Glyph("chevron", 13, Bright);
            chevron.Margin = new Thickness(5, 0, 0, 0);
            DockPanel.SetDock(chevron, Dock.Right);
            row.Children.Add(chevron);
            row.Children.Add(WithIcon(T(feature), "lock", TicketInk, 13));
            var item = StyledAction(row, () => Upgrade(feature == "RestorePoint"), "QuietButton", T("Locked", T(feature)));
            item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            item.Padding = new Thickness(3, 2, 3, 2);
            item.MinHeight = 30;
            stack.Children.Add(item);
        }
        var box = Frame(stack, Ticket, new Thickness(11, 8, 11, 5));
        box.BorderBrush = Paint("#2E485F");
        box.BorderThickness = new Thickness(1);
        box.Margin = new Thickness(0, 5, 7, 0);
        return box;
    }

    /// <summary>
    /// Menu item with icon header and automation name; a click runs the action directly.
    /// </summary>
    private MenuItem MenuAction(string key, string glyph, Action action)
    {
        var item = new MenuItem
        {
            Header = WithIcon(T(key), glyph, null, 13),
            Style = (Style)FindResource("GameMenuItem")
        };
        AutomationProperties.SetName(item, T(key));
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Header, body and button text come from the promotion; a click records the upgrade event and
    /// opens its Url.
    /// </summary>
    private FrameworkElement PromotionStrip(Promotion promotion)
    {
        var label = new DockPanel();
        var arrow = WithIcon(promotion.Button, "external", Bright, 13);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        // Caps the button text width so a long label can't squeeze out the header and body.
        arrow.MaxWidth = 155;
        arrow.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(arrow, Dock.Right);
        label.Children.Add(arrow);
        label.Children.Add(new StackPanel
        {
            Children =
            {
                Label(promotion.Header, 13, Bright, true),
                Label(promotion.Body, 12, Muted)
            }
        });
        var button = StyledAction(label, () =>
        {
            Track("upgrade_click");
            Open(promotion.Url);
        }, "ControlButton", promotion.Header + " · " + promotion.Button);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Margin = new Thickness(0, 7, 0, 0);
        return button;
    }

    /// <summary>
    /// Game row for the list; the artwork is drawn as an ImageBrush on a rounded border, because a
    /// border's corner radius shapes its background.
    /// </summary>
    private static FrameworkElement GameRow(Game game, bool installed, bool selected)
    {
        var panel = new DockPanel { MinHeight = 53 };
        var art = ArtImage(game, installed);
        var image = new Border
        {
            Width = 45, Height = 42,
            Background = new ImageBrush(art.Source) { Stretch = art.Stretch, Opacity = art.Opacity },
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(5, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(image, Dock.Left);
        panel.Children.Add(image);
        var state = new Border
        {
            Child = Glyph(selected ? "chevron" : installed ? "check" : "folder", 13,
                selected ? Bright : installed ? Online : Muted),
            Padding = new Thickness(3),
            Margin = new Thickness(4, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(state, Dock.Right);
        panel.Children.Add(state);
        var label = Label(game.Name, 13, selected || installed ? TicketInk : Muted, true);
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// Card banner: fivem art is fitted whole with a margin, other art fills and is cropped; the
    /// framed image is tilted two degrees around its centre.
    /// </summary>
    private static FrameworkElement HeroArt(Game game, bool installed)
    {
        var art = ArtImage(game, installed);
        var viewport = new Grid { Height = 152, Background = Paint("#20394C"), ClipToBounds = true };
        viewport.Children.Add(new ComicPrint { Accent = true, IsHitTestVisible = false });
        if (game.Id == "fivem")
        {
            art.Stretch = Stretch.Uniform;
            art.Margin = new Thickness(9);
        }
        else
        {
            // A fresh Image carries over source, fill mode and opacity but not the margin.
            art = new Image { Source = art.Source, Stretch = Stretch.UniformToFill, Opacity = art.Opacity };
        }
        var image = new Border
        {
            Child = art,
            Background = Ink,
            BorderBrush = Line,
            BorderThickness = new Thickness(2, 2, 2, 5),
            Margin = new Thickness(14, 11, 22, 10),
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new RotateTransform(-2)
        };
        viewport.Children.Add(image);
        viewport.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M13,0 L16,10 L26,13 L16,16 L13,26 L10,16 L0,13 L10,10 Z"),
            Fill = Paint("#AAE5FF"),
            Stroke = Line,
            StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 6, 8, 0),
            IsHitTestVisible = false
        });
        return viewport;
    }

    private static Image ArtImage(Game game, bool installed)
    {
        // First use loads the asset (png for fivem, jpg otherwise) and builds a frozen Gray8 copy
        // for undetected games.
        if (!Artwork.TryGetValue(game.Id, out var pair))
        {
            var extension = game.Id == "fivem" ? "png" : "jpg";
            var full = BrandPlate.LoadImage("Games/" + game.Id + "." + extension);
            var muted = new FormatConvertedBitmap(full, PixelFormats.Gray8, null, 0);
            muted.Freeze();
            Artwork.Add(game.Id, pair = (full, muted));
        }
        // Undetected games get the grayscale copy at 0.65 opacity; fivem art is fitted, other art
        // fills.
        return new()
        {
            Source = installed ? pair.Full : pair.Muted,
            Stretch = game.Id == "fivem" ? Stretch.Uniform : Stretch.UniformToFill,
            Opacity = installed ? 1 : .65
        };
    }

    private void RenderLogin()
    {
        // Columns at 1 to 0.95: the sign-in panel on the left, brand art on the right.
        Split(Page, 1, .95);
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(17, 26, 22, 24),
            MaxWidth = 355
        };
        Add(Page, panel);
        panel.Children.Add(TitleText(T("LoginTitle"), 43));
        panel.Children.Add(Label(T("LoginBody"), 14, Muted, top: 6, bottom: 21));
        var google = StyledAction(WithIcon(T("Google"), "google", null, 13),
            async () => await SignIn(OAuthProvider.Google), "PrimaryButton");
        var discord = StyledAction(WithIcon(T("DiscordLogin"), "discord", null, 13),
            async () => await SignIn(OAuthProvider.Discord), "ControlButton");
        // Both buttons are disabled while a sign-in is running, and a Cancel button is added below
        // them.
        google.IsEnabled = discord.IsEnabled = !_auth.State.IsBusy;
        discord.Margin = new Thickness(0, 7, 0, 0);
        google.MinHeight = discord.MinHeight = 39;
        panel.Children.Add(google);
        panel.Children.Add(discord);
        if (_auth.State.IsBusy) panel.Children.Add(Action(T("Cancel"), _auth.CancelSignIn));
        // The stored message key is shown in the warning colour under the buttons.
        if (_loginMessage is not null) panel.Children.Add(Label(T(_loginMessage), 13, Warning, top: 10));
        var art = Frame(new BrandPlate(), Panel, default);
        art.MinHeight = 354;
        Add(Page, art, 1);
    }

    /// <summary>
    /// Runs a browser sign-in, then a forced account check.
    /// </summary>
    private async Task SignIn(OAuthProvider provider)
    {
        // Ignored while another sign-in or an account check runs.
        if (_auth.State.IsBusy || _checkingAccount) return;
        _loginMessage = "Browser";
        // The sign-in task is started before Render, so the rebuilt login page reflects the busy
        // state that call set.
        var task = _auth.SignInAsync(provider);
        Render();
        try
        {
            await task;
            // A completed task that still leaves no session shows the failure message.
            if (!_auth.State.IsSignedIn)
            {
                _loginMessage = "SignInFailed";
                Render();
                return;
            }
            // The forced check moves to the home page once access is granted.
            await RefreshAccount(true);
        }
        catch (Exception ex) when (LocalError(ex))
        {
            _loginMessage = "SignInFailed";
            Render();
        }
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The overlay takes ownership before any dialog action can run.")]
    private void ShowDialog(string title, string body, string? action = null, Action? execute = null, string dismiss = "Close", Action? help = null, string? extra = null)
    {
        OpenOverlay();
        var stack = new StackPanel { Width = 438 };
        // The two full-edition dialogs get a brand banner above the title.
        if (title is "UpgradeTitle" or "OwnFullTitle")
        {
            var banner = new Grid { Height = 65, ClipToBounds = true, Margin = new Thickness(0, 0, 0, 10) };
            banner.Children.Add(new BrandPlate(true));
            var wordmark = TitleText("Ellerio Tweaker Full", 26, Paint("#081522"));
            wordmark.Margin = new Thickness(87, 0, 0, 0);
            wordmark.VerticalAlignment = VerticalAlignment.Center;
            banner.Children.Add(wordmark);
            stack.Children.Add(Frame(banner, Panel, default));
        }
        stack.Children.Add(TitleText(T(title), 31));
        stack.Children.Add(Label(T(body), 14, Muted, top: 7, bottom: 13));
        // Only the upgrade dialog lists the full edition's features.
        if (title == "UpgradeTitle")
        {
            var features = new StackPanel();
            foreach (var (key, icon) in new[] { ("Advanced", "settings"), ("FullBenchmarks", "motion"), ("RestorePoint", "privacy") })
            {
                var row = WithIcon(T(key), icon, Bright, 13);
                row.Margin = new Thickness(0, 0, 0, 6);
                features.Children.Add(row);
            }
            stack.Children.Add(features);
        }
        if (extra is not null) stack.Children.Add(Frame(Label(extra, 14, Bright, true), Paint("#192F43"), new(9, 6, 9, 6)));
        if (help is not null) stack.Children.Add(StyledAction(WithIcon(T("ManualRestore"), "external", null, 13), help, "QuietButton"));
        var buttons = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
        if (action is not null && execute is not null)
        {
            // The overlay closes before the action runs, so an action that opens its own overlay
            // (the flight scene, an update error) is not cleared afterwards.
            var primary = Action(T(action), () => { CloseOverlay(); execute(); }, true);
            primary.Margin = new Thickness(0, 0, 6, 4);
            buttons.Children.Add(primary);
        }
        var dismissButton = StyledAction(T(dismiss), CloseOverlay, "QuietButton");
        buttons.Children.Add(dismissButton);
        stack.Children.Add(buttons);
        // Dismiss takes focus, so Enter or Space on open dismisses rather than confirms.
        Present(stack, dismissButton);
    }

    /// <summary>
    /// Opening the overlay clears whatever it showed, so a new dialog replaces any open one.
    /// </summary>
    private void OpenOverlay(bool flight = false)
    {
        // The page underneath is disabled so focus and clicks stay in the overlay.
        Shell.IsEnabled = false;
        // With reduced motion the fade-in never runs and its callback never fires, so the flight
        // hides the page at once here instead.
        Shell.Visibility = flight && _preferences.ReducedMotion ? Visibility.Hidden : Visibility.Visible;
        Overlay.Children.Clear();
        Overlay.Background = flight ? Ink : Paint("#D1070E19");
        Overlay.Visibility = Visibility.Visible;
        // Removing any running opacity animation lets the local value of 1 take effect.
        Overlay.BeginAnimation(UIElement.OpacityProperty, null);
        Overlay.Opacity = 1;
        _visualDialog = true;
        // After the flight's fade-in the page is hidden, but only if the scene is still present.
        AnimateIn(Overlay, flight ? 165 : 145, flight
            ? () => { if (Overlay.Children.OfType<SpaceScene>().Any()) Shell.Visibility = Visibility.Hidden; }
            : null);
    }

    /// <summary>
    /// Wraps content in a centred card inside a scroll viewer so tall dialogs stay reachable, then
    /// focuses the given button.
    /// </summary>
    private void Present(StackPanel content, Button focus)
    {
        var dialog = Frame(content, Panel, new(22));
        dialog.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.Margin = new(22);
        var framing = new Grid { VerticalAlignment = VerticalAlignment.Center };
        framing.Children.Add(dialog);
        Overlay.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = framing });
        focus.Focus();
    }

    /// <summary>
    /// Does nothing while a boost runs; otherwise hides the overlay, re-enables the page and
    /// rerenders it.
    /// </summary>
    private void CloseOverlay()
    {
        if (_busy) return;
        Overlay.Children.Clear();
        Overlay.BeginAnimation(UIElement.OpacityProperty, null);
        Overlay.Visibility = Visibility.Collapsed;
        Shell.Visibility = Visibility.Visible;
        Shell.IsEnabled = true;
        _visualDialog = false;
        Render();
    }

    /// <summary>
    /// Escape closes any open overlay except during a boost; as a preview handler it runs before
    /// the focused control sees the key.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.Escape && _visualDialog && !_busy)
        {
            CloseOverlay();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Sends an event only for a signed-in user who opted in while not offline; the send is not
    /// awaited.
    /// </summary>
    private void Track(string eventName)
    {
        var user = _auth.State.User;
        if (user is not null && _preferences.AnalyticsUsers.Contains(user.Id) && !_access.Offline)
            _ = _account.SendAnalyticsAsync(eventName);
    }

    /// <summary>
    /// Loads the embedded launch sound once; a missing resource leaves _sound null and boosts stay
    /// silent.
    /// </summary>
    private void PrepareAudio()
    {
        if (_sound is not null) return;
        var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Ellerio.Lite.App.Assets.launch.wav");
        if (stream is null) return;
        _sound = new(stream);
        // Loads in the background; Boost calls Play later.
        _sound.LoadAsync();
    }

    /// <summary>
    /// A failed save shows the preferences error dialog; the in-memory change stays.
    /// </summary>
    private void SavePreferences()
    {
        try
        {
            _preferences.Save(_prefsPath);
        }
        catch (Exception ex) when (LocalError(ex))
        {
            ShowDialog("PreferencesError", "PreferencesErrorBody");
        }
    }

    /// <summary>
    /// Opens links and settings URIs through the shell; a local failure shows the link error
    /// dialog.
    /// </summary>
    private void Open(Uri address)
    {
        try
        {
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (LocalError(ex))
        {
            ShowDialog("LinkError", "LinkErrorBody");
        }
    }

    /// <summary>
    /// Exception types treated as recoverable by the catch filters here; any other exception passes
    /// through them.
    /// </summary>
    private static bool LocalError(Exception ex) => ex is IOException or UnauthorizedAccessException or
        InvalidOperationException or FormatException or ArgumentException or JsonException or
        Win32Exception or CryptographicException;

    /// <summary>
    /// Plain button with the primary or control style.
    /// </summary>
    private Button Action(object content, Action click, bool primary = false) =>
        StyledAction(content, click, primary ? "PrimaryButton" : "ControlButton");

    /// <summary>
    /// Style is looked up by resource key; the automation name is set only when given.
    /// </summary>
    private Button StyledAction(object content, Action click, string style, string? automationName = null)
    {
        var button = new Button { Content = content, Style = (Style)FindResource(style) };
        if (automationName is not null) AutomationProperties.SetName(button, automationName);
        button.Click += (_, _) => click();
        return button;
    }

    private Button SettingAction(string key, Action action, bool primary = false)
    {
        var button = StyledAction(T(key), action, primary ? "PrimaryButton" : "QuietButton");
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 0, 0, 5);
        return button;
    }

    /// <summary>
    /// Handlers are attached after IsChecked is set, so the initial value doesn't call change.
    /// </summary>
    private CheckBox Toggle(string key, bool value, Action<bool> change)
    {
        var toggle = new CheckBox { Content = Label(T(key), 13, null, false), IsChecked = value, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(toggle, T(key));
        toggle.Checked += (_, _) => change(true);
        toggle.Unchecked += (_, _) => change(false);
        return toggle;
    }

    /// <summary>
    /// Wrapping text block; a null brush keeps the inherited foreground.
    /// </summary>
    private static TextBlock Label(string text, double size, Brush? brush = null, bool strong = false, double top = 0, double bottom = 0)
    {
        var label = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, top, 0, bottom) };
        if (brush is not null) label.Foreground = brush;
        if (strong) label.FontWeight = FontWeights.Bold;
        return label;
    }

    /// <summary>
    /// Label in the Display font resource.
    /// </summary>
    private TextBlock TitleText(string text, double size, Brush? brush = null)
    {
        var label = Label(text, size, brush);
        label.FontFamily = (FontFamily)FindResource("Display");
        return label;
    }

    /// <summary>
    /// Shared card look: thicker bottom border, uneven corner radii, children clipped to the
    /// bounds.
    /// </summary>
    private static Border Frame(UIElement child, Brush background, Thickness padding = default) => new()
    {
        Child = child,
        Background = background,
        BorderBrush = Line,
        BorderThickness = new Thickness(2, 2, 2, 5),
        CornerRadius = new CornerRadius(15, 11, 15, 11),
        ClipToBounds = true,
        Padding = padding
    };

    /// <summary>
    /// Adds two star columns; widths split in the ratio first to second.
    /// </summary>
    private static void Split(Grid grid, double first, double second)
    {
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(first, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(second, GridUnitType.Star) });
    }

    /// <summary>
    /// Places the child in the given column before adding it.
    /// </summary>
    private static void Add(Grid grid, UIElement child, int column = 0)
    {
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>
    /// Parses a colour string and returns a frozen brush.
    /// </summary>
    private static Brush Paint(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Rebuilt on window state and language changes; the maximize button's glyph and label follow
    /// the current state, and its action checks the state again when clicked.
    /// </summary>
    private void RenderCaption()
    {
        CaptionActions.Children.Clear();
        var maximized = WindowState == WindowState.Maximized;
        CaptionActions.Children.Add(CaptionAction("MinimizeWindow", "minus", () => SystemCommands.MinimizeWindow(this), "CaptionButton"));
        CaptionActions.Children.Add(CaptionAction(maximized ? "RestoreWindow" : "MaximizeWindow", maximized ? "restore" : "square", () =>
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }, "CaptionButton"));
        CaptionActions.Children.Add(CaptionAction("Close", "close", Close, "CloseCaptionButton"));
    }

    private Button CaptionAction(string key, string glyph, Action action, string style = "CaptionButton")
    {
        var button = StyledAction(Glyph(glyph, 14), action, style, T(key));
        button.ToolTip = T(key);
        return button;
    }

    /// <summary>
    /// With reduced motion nothing animates and completed never runs; FillBehavior.Stop returns
    /// opacity to its local value once the fade ends.
    /// </summary>
    private void AnimateIn(UIElement element, int duration, Action? completed = null)
    {
        if (_preferences.ReducedMotion) return;
        var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(duration))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        if (completed is not null) animation.Completed += (_, _) => completed();
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// Icon and bold text side by side; the icon stays at 15 whatever text size is passed.
    /// </summary>
    private static FrameworkElement WithIcon(string text, string name, Brush? foreground = null, double size = 13)
    {
        var panel = new DockPanel { LastChildFill = true };
        var glyph = Glyph(name, 15, foreground);
        glyph.Margin = new(0, 0, 7, 0);
        DockPanel.SetDock(glyph, Dock.Left);
        panel.Children.Add(glyph);
        panel.Children.Add(Label(text, size, foreground, true));
        return panel;
    }

    /// <summary>
    /// Icons are stroke paths drawn in a 16 by 16 grid and scaled by the Viewbox to size; an
    /// unknown name gets the default icon.
    /// </summary>
    private static FrameworkElement Glyph(string name, double size = 14, Brush? brush = null)
    {
        var data = name switch
        {
            "minus" => "M4,8 H12",
            "square" => "M4,4 H12 V12 H4 Z",
            "restore" => "M5,6 V3 H13 V11 H10 M3,6 H10 V13 H3 Z",
            "close" => "M4,4 L12,12 M12,4 L4,12",
            "game" => "M4,5 H12 Q14,5 15,10 Q15,13 12,12 L10,10 H6 L4,12 Q1,13 1,10 Q2,5 4,5 Z M4,7 V10 M2.5,8.5 H5.5 M11,8 H12 M13,9 H14",
            "user" => "M8,7 A3,3 0 1 0 7.99,7 Z M2,14 Q2,9 8,9 Q14,9 14,14 Z",
            "settings" => "M2,4 H14 M2,8 H14 M2,12 H14 M5,2 V6 M10,6 V10 M6,10 V14",
            "lock" => "M4,7 V5 A4,4 0 0 1 12,5 V7 M3,7 H13 V14 H3 Z M8,9 V12",
            "more" => "M3,8 H4 M7.5,8 H8.5 M12,8 H13",
            "chevron" => "M6,4 L10.5,8 L6,12",
            "check" => "M3,8 L6.5,11.5 L13,4.5",
            "bolt" => "M9,1 L3,9 H7 L6,15 L13,6 H9 Z",
            "alert" => "M8,2 L15,14 H1 Z M8,6 V9 M8,11 V12",
            "external" => "M9,2 H14 V7 M14,2 L7,9 M7,4 H3 V13 H12 V9",
            "folder" => "M1.5,4 H6 L8,6 H14.5 V13 H1.5 Z",
            "refresh" => "M13.5,3 V7 H9.5 M13.5,7 A5.5,5.5 0 1 0 13,11",
            "revert" => "M3,3 V7 H7 M3,7 Q6,3 10,5 Q14,6 13,10 Q12,13 8,13",
            "sound" => "M2,6 H5 L8,3 V13 L5,10 H2 Z M10,5 Q14,8 10,11",
            "motion" => "M1,6 H6 M2,10 H7 M9,3 L14,8 L9,13",
            "privacy" => "M8,1.5 L14,4 V8 Q13,12 8,14.5 Q3,12 2,8 V4 Z M5,8 L7,10 L11,6",
            "language" => "M8,1.5 A6.5,6.5 0 1 0 8.01,1.5 Z M2,8 H14 M8,1.5 C4,4 4,12 8,14.5 C12,12 12,4 8,1.5 Z",
            "support" => "M2,9 V7 A6,6 0 0 1 14,7 V9 M2,8 H5 V12 H2 Z M11,8 H14 V12 Q13,14 9,14",
            "logout" => "M8,3 H3 V13 H8 M6,8 H14 M11,5 L14,8 L11,11",
            "google" => "M12,4 A5.7,5.7 0 1 0 13,8 H8",
            "discord" => "M5,4 L3,5 Q1,8 2,11 L5,12 L6,11 M11,4 L13,5 Q15,8 14,11 L11,12 L10,11 M4,10 Q8,12 12,10 M6,8 H6.5 M9.5,8 H10",
            _ => "M8,1.5 A6.5,6.5 0 1 0 8.01,1.5 Z M8,5 V8 M8,10 V11"
        };
        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(data),
            StrokeThickness = 1.35,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        if (brush is null)
        {
            // Without a brush the stroke follows the nearest ancestor control's Foreground, so
            // icons recolour with their button; outside any control the fallback brush is used.
            glyph.SetBinding(Shape.StrokeProperty, new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1),
                Path = new PropertyPath(Control.ForegroundProperty),
                FallbackValue = Bright
            });
        }
        else glyph.Stroke = brush;
        var viewbox = new Viewbox { Width = size, Height = size };
        // The fixed 16 by 16 grid gives every icon the same scale and centring, whatever the
        // extent of its path.
        var icon = new Grid { Width = 16, Height = 16 };
        icon.Children.Add(glyph);
        viewbox.Child = icon;
        return viewbox;
    }

    /// <summary>
    /// Small dot and bold caption, in the online colour for success and the muted colour otherwise.
    /// </summary>
    private static FrameworkElement StatusMark(string text, bool success)
    {
        var brush = success ? Online : Muted;
        var dot = new Ellipse { Width = 6, Height = 6, Fill = brush, Margin = new Thickness(0, 0, 6, 0) };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(dot);
        panel.Children.Add(Label(text, 11, brush, true));
        return panel;
    }
}
