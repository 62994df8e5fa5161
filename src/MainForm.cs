/*
 * Main window of a game box client: a borderless form with a custom header bar, and a content area
 * that switches between a scrolling home page and three generated views. When the form is shown,
 * LoadHomeAsync fetches one home payload from ApiClient. It fills the hero slides, the side panel,
 * and the new-server and latest-game strips, and keeps the payload in _homeData so the games and
 * welfare views can be rebuilt later without another request. Login state lives in _token and
 * _member, and every login, logout or refresh path ends in UpdateMemberUi so the header and member
 * bar stay in step. Launch buttons go through LaunchGameAsync with a progress dialog; other card
 * clicks go through OpenUrl, which resolves relative paths against the API base.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuavoNia
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Used only by DragWindow, together with SendMessage, so the borderless window can be
        /// dragged by its header.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Replaced by a new instance, not changed, when the user saves a different server address
        /// after a failed home load; its Token is copied from _token each time it is created.
        /// </summary>
        private ApiClient _api;
        /// <summary>
        /// Session token; null or empty means guest. It is read from TokenStore at startup, saved
        /// after login, and cleared together with _member on logout or on a 401 from the member
        /// call.
        /// </summary>
        private string _token;
        /// <summary>
        /// Member object from the API; null means not logged in. UpdateMemberUi, the welfare view
        /// and the account view all branch on it, and it stays null at startup until
        /// LoadMemberAsync succeeds.
        /// </summary>
        private Dictionary<string, object> _member;
        /// <summary>
        /// Makes the server-address dialog appear at most once per run, which also limits
        /// LoadHomeAsync to one extra attempt after a failure.
        /// </summary>
        private bool _serverPrompted;
        /// <summary>
        /// Nav buttons keyed by "home", "games", "welfare" and "account"; used for visibility,
        /// horizontal layout and highlight.
        /// </summary>
        private readonly Dictionary<string, Button> _navButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Key of the current view. Wheel scrolling only applies while it is "home", and login or
        /// logout rebuilds the account view only while it is "account".
        /// </summary>
        private string _activeNav = "home";
        /// <summary>
        /// Last successfully loaded home payload. It stays null until the first load succeeds, and
        /// in that state the games and welfare views show empty lists.
        /// </summary>
        private Dictionary<string, object> _homeData;
        /// <summary>
        /// Kept in a field so the same instance can be removed from the application's message
        /// filters when the form closes.
        /// </summary>
        private WheelScrollFilter _wheelFilter;
        /// <summary>
        /// How many pixels the home page is scrolled down, always clamped to 0..maxScroll. It is
        /// kept while other views are shown, so returning home restores the position.
        /// </summary>
        private int _scrollOffset;

        private Panel _header;
        private HiddenScrollPanel _content;
        private Panel _inner;
        private Panel _rankingPanel;
        private Panel _memberBar;
        private HeroControl _hero;
        private FlowLayoutPanel _rankingFlow;
        private FlowLayoutPanel _serverFlow;
        private FlowLayoutPanel _latestFlow;
        private Label _brandTitle;
        private Label _brandSub;
        private PictureBox _logoImage;
        private Label _logoFallback;
        private Label _memberLabel;
        private Label _noticeLabel;
        private Label _memberTitle;
        private Label _memberSub;
        private Label _rankingHead;
        private Label _newHead;
        private Label _latestHead;
        private Label _newKicker;
        private Label _latestKicker;
        private Button _loginButton;
        private Button _memberAction;
        /// <summary>
        /// Default title, overwritten by the server's settings title once the home payload loads.
        /// </summary>
        private string _boxTitle = "FENROVAN 传奇战记";

        /// <summary>
        /// Builds the header first and then the content, because BuildContent calls UpdateMemberUi
        /// and _header.BringToFront, which need header controls that already exist.
        /// </summary>
        public MainForm()
        {
            Text = "FENROVAN 传奇战记 · 游戏盒子";
            ClientSize = new Size(1200, 760);
            MinimumSize = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Border;
            Padding = new Padding(1);
            Font = Ui.BaseFont;
            DoubleBuffered = true;

            // Reads the API base and the stored token before any UI is built, so later requests
            // carry the saved session.
            _api = new ApiClient(AppConfig.LoadApiBase());
            _token = TokenStore.Load();
            _api.Token = _token;

            // Member data is not fetched here; the UI starts as guest and switches only after
            // LoadHomeAsync succeeds and calls LoadMemberAsync.
            BuildHeader();
            BuildContent();
            // Both layouts run on every resize because header buttons are right-aligned and the
            // home page width follows the window.
            Resize += (s, e) => { LayoutHeader(); LayoutContent(); };
            // Two Shown handlers: nav positions are settled first, then the home payload loads
            // asynchronously without blocking the window from appearing.
            Shown += (s, e) => LayoutNav();
            Shown += async (s, e) => await LoadHomeAsync();

            // The wheel filter is given this form and registered application-wide; the FormClosed
            // handler unregisters it so it does not outlive the window.
            _wheelFilter = new WheelScrollFilter(this);
            Application.AddMessageFilter(_wheelFilter);
            FormClosed += (s, e) => { if (_wheelFilter != null) Application.RemoveMessageFilter(_wheelFilter); };
        }

        /// <summary>
        /// Creates every header control at an initial position; the right-side controls and nav
        /// buttons are positioned afterwards by LayoutHeader and LayoutNav. The header and brand
        /// elements all forward MouseDown to DragWindow, so pressing on the header background or
        /// any brand element drags the window.
        /// </summary>
        private void BuildHeader()
        {
            _header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(11, 11, 16) };
            _header.MouseDown += DragWindow;
            Controls.Add(_header);

            // Text square shown as the logo fallback whenever no server logo image is loaded.
            Label logo = new Label
            {
                Text = "FENROVAN",
                Location = new Point(20, 14),
                Size = new Size(44, 44),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Ui.Orange,
                ForeColor = Color.FromArgb(27, 16, 4),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold)
            };
            logo.MouseDown += DragWindow;
            _header.Controls.Add(logo);
            _logoFallback = logo;

            // 加载服务器上传的 Logo
            _logoImage = new PictureBox
            {
                Location = new Point(20, 8),
                Size = new Size(224, 56),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(11, 11, 16),
                Visible = false
            };
            // Starts hidden and is shown only after LoadLogoAsync succeeds. BringToFront lets it
            // cover the fallback square and the title labels, which lie inside its 224-pixel-wide
            // area.
            _logoImage.MouseDown += DragWindow;
            _header.Controls.Add(_logoImage);
            _logoImage.BringToFront();

            _brandTitle = new Label
            {
                Text = "传奇战记",
                Location = new Point(76, 14),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold)
            };
            _brandTitle.MouseDown += DragWindow;
            _header.Controls.Add(_brandTitle);

            _brandSub = new Label
            {
                Text = "GAME BOX",
                Location = new Point(78, 40),
                AutoSize = true,
                ForeColor = Ui.Muted,
                Font = new Font("Microsoft YaHei UI", 7F)
            };
            _brandSub.MouseDown += DragWindow;
            _header.Controls.Add(_brandSub);

            // All nav buttons start at x=260 and overlap there; LayoutNav spreads them out.
            AddNav("home", "游戏首页", (s, e) => ShowHome(), true);
            AddNav("games", "精品版本", (s, e) => ShowGames(), false);
            AddNav("welfare", "福利中心", (s, e) => ShowWelfare(), false);
            AddNav("account", "玩家中心", (s, e) => ShowAccount(), false);

            _memberLabel = new Label
            {
                Text = "游客",
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Ui.Muted,
                AutoSize = false
            };
            _header.Controls.Add(_memberLabel);

            _loginButton = new Button
            {
                Text = "登录",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Ui.Orange,
                ForeColor = Color.FromArgb(27, 16, 4),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            // One button serves both roles: it logs out when a member is loaded, and otherwise
            // opens the login dialog.
            _loginButton.Click += async (s, e) =>
            {
                if (_member != null) await LogoutAsync();
                else ShowLogin();
            };
            _header.Controls.Add(_loginButton);

            // The minimize and close buttons are not stored in fields; LayoutHeader finds them by
            // their text, so changing either label stops them from being positioned.
            Button minimize = new Button
            {
                Text = "—",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = _header.BackColor,
                ForeColor = Ui.Muted,
                Font = new Font("Microsoft YaHei UI", 12F)
            };
            minimize.Click += (s, e) => { WindowState = FormWindowState.Minimized; };
            _header.Controls.Add(minimize);

            Button close = new Button
            {
                Text = "×",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = _header.BackColor,
                ForeColor = Ui.Muted,
                Font = new Font("Microsoft YaHei UI", 14F)
            };
            close.Click += (s, e) => { Close(); };
            _header.Controls.Add(close);

            // Positions the right-side controls using the header's current width.
            LayoutHeader();
        }

        /// <summary>
        /// Creates a nav button with the same active and inactive styling that SetActiveNav applies
        /// later. A repeated key replaces the earlier dictionary entry, but the earlier button
        /// stays in the header.
        /// </summary>
        private void AddNav(string key, string text, EventHandler click, bool active)
        {
            Button nav = new Button
            {
                Text = text,
                Location = new Point(260, 0),
                Size = new Size(92, 72),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = _header.BackColor,
                ForeColor = active ? Ui.Text : Color.FromArgb(185, 178, 168),
                Font = new Font("Microsoft YaHei UI", 9F, active ? FontStyle.Bold : FontStyle.Regular)
            };
            nav.Click += click;
            _header.Controls.Add(nav);
            _navButtons[key] = nav;
        }

        /// <summary>
        /// Packs the visible nav buttons left to right from x=260 in fixed order, 96 pixels apart.
        /// Hidden or missing keys take no slot. Example: with "games" hidden, home sits at 260,
        /// welfare at 356 and account at 452.
        /// </summary>
        private void LayoutNav()
        {
            int left = 260;
            string[] order = { "home", "games", "welfare", "account" };
            foreach (string key in order)
            {
                Button b;
                if (!_navButtons.TryGetValue(key, out b) || !b.Visible) continue;
                b.Left = left;
                left += 96;
            }
        }

        /// <summary>
        /// Unknown keys are ignored. Callers must run LayoutNav afterwards so the remaining buttons
        /// close up the gaps.
        /// </summary>
        private void SetNavVisible(string key, bool visible)
        {
            Button b;
            if (_navButtons.TryGetValue(key, out b)) b.Visible = visible;
        }

        /// <summary>
        /// Records the view key and restyles every nav button, hidden ones included, so exactly the
        /// matching key is bold and bright.
        /// </summary>
        private void SetActiveNav(string key)
        {
            _activeNav = key;
            foreach (KeyValuePair<string, Button> pair in _navButtons)
            {
                bool active = pair.Key == key;
                pair.Value.ForeColor = active ? Ui.Text : Color.FromArgb(185, 178, 168);
                pair.Value.Font = new Font("Microsoft YaHei UI", 9F, active ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        /// <summary>
        /// Right-aligns the window controls from the header's client width. Example: a 1200-pixel
        /// form with 1-pixel padding gives w=1198, so close sits at 1158, minimize at 1120, login
        /// at 1008, and the member label at 808 with a width of 190.
        /// </summary>
        private void LayoutHeader()
        {
            // Resize can fire before the header exists, so the method does nothing until
            // BuildHeader has run.
            if (_header == null) return;
            int w = _header.ClientSize.Width;
            int closeLeft = w - 40;
            int minimizeLeft = w - 78;
            int loginLeft = w - 190;
            int memberLeft = w - 390;

            if (_loginButton != null) { _loginButton.Location = new Point(loginLeft, 19); _loginButton.Size = new Size(96, 34); }
            if (_memberLabel != null) { _memberLabel.Location = new Point(memberLeft, 18); _memberLabel.Size = new Size(190, 36); }

            // 放在右侧：最小化、关闭
            if (_header.Controls.Count > 0)
            {
                // Finds the two window buttons by their exact text, since no field refers to them.
                for (int i = _header.Controls.Count - 1; i >= 0; i--)
                {
                    Control c = _header.Controls[i];
                    if (c is Button && c.Text == "—") { c.Location = new Point(minimizeLeft, 19); c.Size = new Size(32, 34); }
                    else if (c is Button && c.Text == "×") { c.Location = new Point(closeLeft, 19); c.Size = new Size(32, 34); }
                }
            }
            LayoutNav();
        }

        /// <summary>
        /// Builds the home page as one tall _inner panel inside _content, with scroll bars turned
        /// off. Scrolling works by moving _inner.Top, not by the panel's own scrolling. Sections
        /// sit at fixed vertical positions: hero and side panel at 20, member bar at 456, notice at
        /// 526, new servers from 560, and latest games from 744.
        /// </summary>
        private void BuildContent()
        {
            _content = new HiddenScrollPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Ui.Bg,
                AutoScroll = false
            };
            // Content is added after the header and brought to the front here; the header is
            // brought forward again at the end of this method.
            Controls.Add(_content);
            _content.BringToFront();

            _inner = new Panel
            {
                BackColor = Ui.Bg,
                Location = new Point(0, 0),
                Size = new Size(1200, 1000)
            };
            // _inner is the only child while home is active. ShowAlt removes it without disposing
            // it, and ShowHome puts it back.
            _content.Controls.Add(_inner);

            _hero = new HeroControl();
            _hero.Location = new Point(24, 20);
            _hero.Size = new Size(820, 420);
            // Hero play requests go straight to OpenUrl, so relative slide targets are resolved
            // against the API base.
            _hero.PlayRequested += OpenUrl;
            _inner.Controls.Add(_hero);

            _rankingPanel = new Panel { BackColor = Ui.Panel, Location = new Point(860, 20), Size = new Size(316, 420) };
            _inner.Controls.Add(_rankingPanel);

            _rankingHead = new Label
            {
                Text = "人气好服榜",
                Location = new Point(16, 14),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold)
            };
            _rankingPanel.Controls.Add(_rankingHead);

            // Shared container for the ranking list and the configured side items; both builders
            // clear it and fill it from the top.
            _rankingFlow = new FlowLayoutPanel
            {
                Location = new Point(12, 48),
                Size = new Size(292, 356),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Ui.Panel
            };
            _rankingPanel.Controls.Add(_rankingFlow);

            _memberBar = new Panel { BackColor = Ui.Panel, Location = new Point(24, 456), Size = new Size(1152, 62) };
            _inner.Controls.Add(_memberBar);

            _memberTitle = new Label
            {
                Location = new Point(16, 10),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            _memberBar.Controls.Add(_memberTitle);

            _memberSub = new Label
            {
                Location = new Point(16, 34),
                AutoSize = true,
                ForeColor = Ui.Muted,
                Font = Ui.SmallFont
            };
            _memberBar.Controls.Add(_memberSub);

            _memberAction = new Button
            {
                Text = "登录盒子",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Ui.Orange,
                ForeColor = Color.FromArgb(27, 16, 4),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Size = new Size(120, 34)
            };
            // Sends a logged-in member to the site's /dashboard page under the API base; a guest
            // gets the login dialog instead.
            _memberAction.Click += (s, e) =>
            {
                if (_member != null) OpenUrl(_api.BaseUrl + "/dashboard");
                else ShowLogin();
            };
            _memberBar.Controls.Add(_memberAction);

            _noticeLabel = new Label
            {
                Location = new Point(26, 526),
                Size = new Size(1148, 20),
                ForeColor = Ui.Muted,
                Font = Ui.SmallFont,
                Text = "正在连接服务器..."
            };
            _inner.Controls.Add(_noticeLabel);

            // Kicker and title pairs sit 18 pixels apart, with the matching flow panel 36 pixels
            // below the title.
            _newKicker = MakeKicker("NEW SERVER", 560);
            _newHead = MakeSectionTitle("新服预告", 578);
            _newHead.ForeColor = Ui.Text;

            _serverFlow = new FlowLayoutPanel
            {
                Location = new Point(24, 614),
                Size = new Size(1152, 120),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Ui.Bg
            };
            _inner.Controls.Add(_serverFlow);

            _latestKicker = MakeKicker("LATEST GAMES", 744);
            _latestHead = MakeSectionTitle("最新上线", 762);

            _latestFlow = new FlowLayoutPanel
            {
                Location = new Point(24, 798),
                Size = new Size(1152, 250),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Ui.Bg
            };
            _inner.Controls.Add(_latestFlow);

            // Needs _memberLabel and _loginButton from BuildHeader, which is why the header is
            // built first.
            UpdateMemberUi();
            LayoutContent();
            _content.HideBars();
            // With the header in front, the content area is laid out as if it starts beneath the
            // 72-pixel header. That is why _inner and every alternate view are offset by 72.
            _header.BringToFront();
        }

        /// <summary>
        /// Small orange label added straight to _inner at the given y; its x of 26 is 2 pixels
        /// right of the section titles.
        /// </summary>
        private Label MakeKicker(string text, int top)
        {
            Label k = new Label
            {
                Text = text,
                Location = new Point(26, top),
                AutoSize = true,
                ForeColor = Ui.Orange,
                Font = new Font("Microsoft YaHei UI", 7.5F, FontStyle.Bold)
            };
            _inner.Controls.Add(k);
            return k;
        }

        /// <summary>
        /// Section heading added straight to _inner; the returned label lets LoadHomeAsync replace
        /// its text with the server's title.
        /// </summary>
        private Label MakeSectionTitle(string text, int top)
        {
            Label t = new Label
            {
                Text = text,
                Location = new Point(24, top),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = Ui.SectionFont
            };
            _inner.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Sizes the home page to the content width and re-clamps the scroll. Example: a content
        /// width of 1198 gives innerWidth max(1100, 1174) = 1174. The hero gets 814, the ranking
        /// panel starts at 24+814+16 = 854 and is max(280, 1174-854-24) = 296 wide, and its list is
        /// 272 wide.
        /// </summary>
        private void LayoutContent()
        {
            if (_content == null || _inner == null) return;
            // The 1100 floor stops the sections from shrinking below their designed size; a
            // narrower window simply clips them on the right.
            int innerWidth = Math.Max(1100, _content.ClientSize.Width - 24);
            _inner.Width = innerWidth;
            _inner.Height = 1060;

            int heroWidth = Math.Max(640, innerWidth - 360);
            _hero.Size = new Size(heroWidth, 420);
            _rankingPanel.Left = 24 + heroWidth + 16;
            _rankingPanel.Width = Math.Max(280, innerWidth - _rankingPanel.Left - 24);
            _rankingFlow.Width = _rankingPanel.Width - 24;

            _memberBar.Width = innerWidth - 48;
            _memberAction.Left = _memberBar.Width - 138;
            _memberAction.Top = 14;

            _noticeLabel.Width = innerWidth - 52;
            _serverFlow.Width = innerWidth - 48;
            _latestFlow.Width = innerWidth - 48;

            // Total scroll range is the inner height plus the header offset, minus the visible
            // height. Example: 1060+72-758 = 374 pixels, or 0 if everything fits.
            int maxScroll = Math.Max(0, _inner.Height + 72 - _content.ClientSize.Height);
            // Re-clamping keeps the offset valid when a resize shrinks the scroll range.
            _scrollOffset = Math.Max(0, Math.Min(maxScroll, _scrollOffset));
            _inner.Top = 72 - _scrollOffset;
            if (_content != null) _content.HideBars();
        }

        // 首页时拦截内容区域内的滚轮，转为整页滚动。
        internal bool HandleMouseWheel(ref Message m)
        {
            // Returns true only when the wheel message was turned into page scrolling. Other
            // messages, other views, and wheels outside the content area return false and are left
            // to normal handling.
            if (m.Msg != 0x020A || _content == null || _activeNav != "home") return false;
            Point p = _content.PointToClient(Cursor.Position);
            if (!_content.ClientRectangle.Contains(p)) return false;
            // The wheel delta is the signed high 16 bits of WParam. Going through long before
            // shifting keeps this working for 64-bit pointer sizes.
            int delta = unchecked((short)((long)m.WParam >> 16));
            if (delta == 0) return false;
            // Each wheel message moves a fixed 90 pixels whatever the delta's size. A positive
            // delta scrolls up and a negative one scrolls down.
            ScrollContent(delta > 0 ? -90 : 90);
            return true;
        }

        /// <summary>
        /// Adds the amount and clamps to 0..maxScroll. Example: with a range of 374, five downward
        /// steps of 90 ask for 450 but stop at 374, and scrolling up from 0 stays at 0.
        /// </summary>
        private void ScrollContent(int amount)
        {
            int maxScroll = Math.Max(0, _inner.Height + 72 - _content.ClientSize.Height);
            _scrollOffset = Math.Max(0, Math.Min(maxScroll, _scrollOffset + amount));
            _inner.Top = 72 - _scrollOffset;
            _content.HideBars();
        }

        /// <summary>
        /// Loads the whole home page from one request. It fills branding, notice and headings,
        /// loads the logo, applies nav visibility, builds every section, and only then loads the
        /// member if a token exists. Any exception anywhere in this chain lands in the single
        /// catch, including one from the member step.
        /// </summary>
        private async Task LoadHomeAsync()
        {
            try
            {
                Dictionary<string, object> data = await _api.GetHomeAsync();
                Dictionary<string, object> settings = JsonHelp.Dict(data, "settings");
                // Cached before any section is built, so the games and welfare views see the new
                // payload even if a later step throws.
                _homeData = data;

                _boxTitle = JsonHelp.Str(settings, "title");
                _brandTitle.Text = _boxTitle;
                Text = _boxTitle + " · 游戏盒子";
                string subtitle = JsonHelp.Str(settings, "subtitle");
                // Only the subtitle has a fallback; the title, notice and headings take the
                // server's values as they are.
                _brandSub.Text = subtitle.Length > 0 ? subtitle : "GAME BOX";
                _noticeLabel.Text = "公告  " + JsonHelp.Str(settings, "notice");
                _rankingHead.Text = JsonHelp.Str(settings, "side_title");
                _newHead.Text = JsonHelp.Str(settings, "new_title");
                _latestHead.Text = JsonHelp.Str(settings, "latest_title");
                string sideButtonText = JsonHelp.Str(settings, "side_button_text");
                string sideButtonUrl = JsonHelp.Str(settings, "side_button_url");
                // Awaited before the sections are built, so they appear only after the logo
                // attempt finishes, which can take up to its 12-second timeout.
                await LoadLogoAsync(JsonHelp.Str(settings, "logo_url"));

                // 导航显隐
                Dictionary<string, object> nav = JsonHelp.Dict(settings, "nav");
                SetNavVisible("home", JsonHelp.Bool(nav, "home", true));
                SetNavVisible("games", JsonHelp.Bool(nav, "games", true));
                SetNavVisible("welfare", JsonHelp.Bool(nav, "welfare", true));
                SetNavVisible("account", JsonHelp.Bool(nav, "account", true));
                // Re-packs the nav after visibility changes so hidden entries leave no gap.
                LayoutNav();
                Button cur;
                // If the view the user is on has just been hidden, the window falls back to home
                // so no view remains open without its button.
                if (_activeNav != "home" && _navButtons.TryGetValue(_activeNav, out cur) && !cur.Visible) ShowHome();

                BuildSlides(JsonHelp.Array(data, "slides"));
                object[] sideItems = JsonHelp.Array(data, "side_items");
                // A non-empty side_items list replaces the ranking in the side panel; otherwise
                // the ranking array is used. Either way the side button is appended after the
                // cards.
                if (sideItems.Length > 0) BuildSidePanel(sideItems, sideButtonText, sideButtonUrl);
                else BuildRanking(JsonHelp.Array(data, "ranking"), sideButtonText, sideButtonUrl);
                BuildServers(JsonHelp.Array(data, "new_servers"));
                BuildLatest(JsonHelp.Array(data, "latest"));
                _content.HideBars();

                // The member is loaded only after the home payload succeeds, so a dead server
                // leaves the UI in guest state.
                if (!string.IsNullOrEmpty(_token)) await LoadMemberAsync();
            }
            catch (Exception ex)
            {
                // The first failure offers a server-address dialog. On OK the address is saved,
                // the client is rebuilt with the current token, and the whole load is retried
                // once. Because _serverPrompted is already set, a second failure falls through to
                // the warning below.
                if (!_serverPrompted)
                {
                    _serverPrompted = true;
                    using (ServerConfigForm form = new ServerConfigForm(_api.BaseUrl))
                    {
                        if (form.ShowDialog(this) == DialogResult.OK)
                        {
                            AppConfig.SaveApiBase(form.ApiBase);
                            _api = new ApiClient(form.ApiBase);
                            _api.Token = _token;
                            await LoadHomeAsync();
                            return;
                        }
                    }
                }
                _noticeLabel.Text = "无法连接盒子服务器，请检查 fenrovan-box.ini 的 ApiBase。";
                // Clears the hero so no stale slides remain after a failed load.
                _hero.SetSlides(new List<Slide>());
                MessageBox.Show("无法连接盒子服务器：\r\n" + ex.Message + "\r\n\r\n当前地址：" + _api.BaseUrl + "\r\n请修改 EXE 同目录下的 fenrovan-box.ini。", "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the server logo image in place of the text branding when possible. An empty URL, a
        /// network error, a timeout or an unreadable image all restore the text square, title and
        /// subtitle.
        /// </summary>
        private async Task LoadLogoAsync(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                _logoImage.Visible = false;
                _logoFallback.Visible = true;
                _brandTitle.Visible = true;
                _brandSub.Visible = true;
                return;
            }
            try
            {
                // A separate HttpClient with a 12-second timeout is used here rather than
                // ApiClient, so the logo URL may point to any host.
                using (HttpClient hc = new HttpClient())
                {
                    hc.Timeout = TimeSpan.FromSeconds(12);
                    byte[] data = await hc.GetByteArrayAsync(url);
                    using (MemoryStream ms = new MemoryStream(data))
                    using (Image img = Image.FromStream(ms))
                    {
                        var old = _logoImage.Image;
                        // The image is copied into a new Bitmap because the decoded image depends
                        // on its stream, and both are disposed when the using blocks end. The
                        // previous bitmap is disposed only after the swap, so the PictureBox never
                        // holds a disposed image.
                        _logoImage.Image = new Bitmap(img);
                        if (old != null) old.Dispose();
                    }
                }
                _logoImage.Visible = true;
                _logoFallback.Visible = false;
                _brandTitle.Visible = false;
                _brandSub.Visible = false;
            }
            catch
            {
                _logoImage.Visible = false;
                _logoFallback.Visible = true;
                _brandTitle.Visible = true;
                _brandSub.Visible = true;
            }
        }

        /// <summary>
        /// Removes every alternate view, re-adds the kept _inner panel, and re-runs LayoutContent
        /// so a resize made while another view was open is applied and the saved scroll offset is
        /// clamped again.
        /// </summary>
        private void ShowHome()
        {
            _content.SuspendLayout();
            foreach (Control c in _content.Controls)
            {
                if (c == _inner) continue;
                c.Dispose();
            }
            _content.Controls.Clear();
            _content.AutoScroll = false;
            _content.Controls.Add(_inner);
            _content.ResumeLayout();
            SetActiveNav("home");
            LayoutContent();
            _inner.Top = 72 - _scrollOffset;
            _content.HideBars();
        }

        // 切换到其他视图：清场，返回可用画布
        private Panel ShowAlt(string key)
        {
            // Uses the same teardown as ShowHome: _inner is removed from the content but not
            // disposed, so loaded home cards and the scroll offset survive the switch.
            _content.SuspendLayout();
            foreach (Control c in _content.Controls)
            {
                if (c == _inner) continue;
                c.Dispose();
            }
            _content.Controls.Clear();
            _content.AutoScroll = false;

            // The new view starts at y=72 beneath the header. It is at least 200 pixels tall and
            // anchored on all sides so it follows later resizes.
            Panel view = new Panel
            {
                Dock = DockStyle.None,
                Location = new Point(0, 72),
                Size = new Size(_content.ClientSize.Width, Math.Max(200, _content.ClientSize.Height - 72)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = false,
                BackColor = Ui.Bg
            };
            _content.Controls.Add(view);
            _content.ResumeLayout();
            SetActiveNav(key);
            return view;
        }

        /// <summary>
        /// Places a large title and a muted subtitle at the top of a view, leaving y≥100 free for
        /// the caller's content.
        /// </summary>
        private void AddViewHeader(Panel view, string title, string subtitle)
        {
            Label t = new Label
            {
                Text = title,
                Location = new Point(28, 22),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 22F, FontStyle.Bold)
            };
            view.Controls.Add(t);
            Label s = new Label
            {
                Text = subtitle,
                Location = new Point(30, 62),
                AutoSize = true,
                ForeColor = Ui.Muted,
                Font = Ui.SmallFont
            };
            view.Controls.Add(s);
        }

        /// <summary>
        /// Rebuilds the games view from the cached payload with no network request; entries that
        /// are not objects are skipped.
        /// </summary>
        private void ShowGames()
        {
            Panel view = ShowAlt("games");
            AddViewHeader(view, "精品版本", "全部已上架游戏");

            // The grid scrolls by itself and wraps cards into rows. Its minimum size of 900×400
            // can make it larger than the view in small windows.
            FlowLayoutPanel grid = new FlowLayoutPanel
            {
                Location = new Point(24, 100),
                Size = new Size(Math.Max(900, view.ClientSize.Width - 48), Math.Max(400, view.ClientSize.Height - 120)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Ui.Bg
            };
            view.Controls.Add(grid);

            object[] games = _homeData == null ? new object[0] : JsonHelp.Array(_homeData, "games");
            foreach (object g in games)
            {
                Dictionary<string, object> game = g as Dictionary<string, object>;
                if (game == null) continue;
                grid.Controls.Add(CreateGameCard(game));
            }
            if (games.Length == 0)
            {
                Label empty = new Label { Text = "暂无游戏", AutoSize = true, ForeColor = Ui.Muted };
                grid.Controls.Add(empty);
            }
            view.AutoScrollPosition = new Point(0, 0);
        }

        /// <summary>
        /// Builds one game card with cover, name, server and online counts, and a launch button. A
        /// launcher URL starting with "/" is turned into an absolute one by prefixing the API base,
        /// so "/files/x.exe" becomes BaseUrl + "/files/x.exe".
        /// </summary>
        private Panel CreateGameCard(Dictionary<string, object> game)
        {
            string name = JsonHelp.Str(game, "name");
            string launcherUrl = JsonHelp.Str(game, "launcher_url");
            string launcherMd5 = JsonHelp.Str(game, "launcher_md5");
            string cover = JsonHelp.Str(game, "cover_url");
            int servers = JsonHelp.Int(game, "servers_count");
            int online = JsonHelp.Int(game, "players_online");

            if (launcherUrl.StartsWith("/")) launcherUrl = _api.BaseUrl + launcherUrl;
            Panel card = new Panel
            {
                Size = new Size(272, 236),
                BackColor = Ui.Panel,
                Margin = new Padding(0, 0, 14, 14)
            };

            PictureBox img = new PictureBox
            {
                Location = new Point(8, 8),
                Size = new Size(256, 144),
                SizeMode = PictureBoxSizeMode.Zoom,
                WaitOnLoad = false
            };
            // The cover loads asynchronously, so a card appears at once and its image fills in
            // later.
            if (cover.Length > 0) img.LoadAsync(cover);
            card.Controls.Add(img);

            Label lbl = new Label
            {
                Text = name,
                Location = new Point(10, 160),
                Size = new Size(250, 22),
                ForeColor = Ui.Text,
                Font = Ui.BoldFont
            };
            card.Controls.Add(lbl);

            // Example: servers_count 3 and players_online 1200 give "3 个区服 · 1,200 人在玩" (the N0
            // group separator follows the current culture). When the online count is 0 or less,
            // only the server count is shown.
            Label info = new Label
            {
                Text = servers + " 个区服" + (online > 0 ? " · " + online.ToString("N0") + " 人在玩" : ""),
                Location = new Point(10, 184),
                Size = new Size(250, 18),
                ForeColor = Ui.Muted,
                Font = Ui.SmallFont
            };
            card.Controls.Add(info);

            Button launch = new Button();
            // With no launcher URL the button is disabled and labelled as unconfigured, so
            // LaunchGameAsync is never reached for it.
            launch.Text = launcherUrl.Length > 0 ? "启动游戏" : "未配置启动器";
            launch.Enabled = launcherUrl.Length > 0;
            launch.Location = new Point(10, 206);
            launch.Size = new Size(112, 24);
            launch.FlatStyle = FlatStyle.Flat;
            launch.FlatAppearance.BorderSize = 1;
            launch.FlatAppearance.BorderColor = launcherUrl.Length > 0 ? Ui.Orange : Ui.Border;
            launch.BackColor = Ui.Panel;
            launch.ForeColor = launcherUrl.Length > 0 ? Ui.Orange : Ui.Muted;
            launch.Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold);
            // The closure captures the button itself so LaunchGameAsync can disable and relabel
            // exactly this button while it works.
            launch.Click += async (s, e) => await LaunchGameAsync(name, launcherUrl, launcherMd5, launch);
            card.Controls.Add(launch);

            return card;
        }

        /// <summary>
        /// Builds the welfare view from the cached VIP levels and month cards. A logged-in member
        /// adds a summary line above, which pushes everything else down.
        /// </summary>
        private void ShowWelfare()
        {
            Panel view = ShowAlt("welfare");
            AddViewHeader(view, "福利中心", "VIP 等级与月卡权益");

            // Layout offset: 100 for a guest, 128 with the member line. Example for a guest: VIP
            // row at 136–306, month-card title at 322, and month-card row at 358.
            int top = 100;
            if (_member != null)
            {
                Label me = new Label
                {
                    Text = JsonHelp.Str(_member, "name") + " · " + JsonHelp.Str(_member, "vip") + " · 余额 ¥" + JsonHelp.Str(_member, "balance_yuan"),
                    Location = new Point(30, 92),
                    AutoSize = true,
                    ForeColor = Ui.Orange,
                    Font = Ui.BoldFont
                };
                view.Controls.Add(me);
                top = 128;
            }

            Label vipTitle = new Label
            {
                Text = "VIP 等级",
                Location = new Point(28, top),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold)
            };
            view.Controls.Add(vipTitle);

            // A single horizontal row that scrolls sideways when the cards are wider than the
            // view.
            FlowLayoutPanel vipFlow = new FlowLayoutPanel
            {
                Location = new Point(24, top + 36),
                Size = new Size(Math.Max(900, view.ClientSize.Width - 48), 170),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = true,
                WrapContents = false,
                BackColor = Ui.Bg
            };
            view.Controls.Add(vipFlow);

            // Entries that are not objects are skipped; each card shows the name, the recharge
            // threshold and the benefits text as strings.
            object[] vips = _homeData == null ? new object[0] : JsonHelp.Array(_homeData, "vip_levels");
            foreach (object v in vips)
            {
                Dictionary<string, object> lv = v as Dictionary<string, object>;
                if (lv == null) continue;
                Panel card = new Panel { Size = new Size(320, 132), BackColor = Ui.Panel, Margin = new Padding(0, 0, 12, 0) };
                Label name = new Label
                {
                    Text = JsonHelp.Str(lv, "name"),
                    Location = new Point(14, 14),
                    Size = new Size(290, 24),
                    ForeColor = Ui.Gold,
                    Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold)
                };
                card.Controls.Add(name);
                Label need = new Label
                {
                    Text = "累计充值 ¥" + JsonHelp.Str(lv, "min_recharge_yuan"),
                    Location = new Point(14, 44),
                    Size = new Size(290, 18),
                    ForeColor = Ui.Text,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(need);
                Label benefits = new Label
                {
                    Text = JsonHelp.Str(lv, "benefits"),
                    Location = new Point(14, 70),
                    Size = new Size(290, 50),
                    ForeColor = Ui.Muted,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(benefits);
                vipFlow.Controls.Add(card);
            }

            Label cardTitle = new Label
            {
                Text = "月卡",
                Location = new Point(28, top + 222),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold)
            };
            view.Controls.Add(cardTitle);

            FlowLayoutPanel cardFlow = new FlowLayoutPanel
            {
                Location = new Point(24, top + 258),
                Size = new Size(Math.Max(900, view.ClientSize.Width - 48), 170),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = true,
                WrapContents = false,
                BackColor = Ui.Bg
            };
            view.Controls.Add(cardFlow);

            // Same pattern as the VIP row, using the month card's price, duration, daily points
            // and description fields.
            object[] cards = _homeData == null ? new object[0] : JsonHelp.Array(_homeData, "month_cards");
            foreach (object c in cards)
            {
                Dictionary<string, object> mc = c as Dictionary<string, object>;
                if (mc == null) continue;
                Panel card = new Panel { Size = new Size(320, 150), BackColor = Ui.Panel, Margin = new Padding(0, 0, 12, 0) };
                Label name = new Label
                {
                    Text = JsonHelp.Str(mc, "name"),
                    Location = new Point(14, 14),
                    Size = new Size(290, 24),
                    ForeColor = Ui.Text,
                    Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold)
                };
                card.Controls.Add(name);
                Label price = new Label
                {
                    Text = "¥" + JsonHelp.Str(mc, "price_yuan") + " / " + JsonHelp.Str(mc, "duration_days") + " 天",
                    Location = new Point(14, 46),
                    Size = new Size(290, 22),
                    ForeColor = Ui.Orange,
                    Font = Ui.BoldFont
                };
                card.Controls.Add(price);
                Label daily = new Label
                {
                    Text = "每天领取 " + JsonHelp.Str(mc, "daily_points") + " 积分",
                    Location = new Point(14, 76),
                    Size = new Size(290, 20),
                    ForeColor = Ui.Text,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(daily);
                Label desc = new Label
                {
                    Text = JsonHelp.Str(mc, "description"),
                    Location = new Point(14, 102),
                    Size = new Size(290, 40),
                    ForeColor = Ui.Muted,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(desc);
                cardFlow.Controls.Add(card);
            }
            view.AutoScrollPosition = new Point(0, 0);
        }

        /// <summary>
        /// Builds the account view. A guest gets a hint and a login button and the method returns
        /// early; a member gets a panel with name, member ID, VIP and balance from _member.
        /// </summary>
        private void ShowAccount()
        {
            Panel view = ShowAlt("account");
            AddViewHeader(view, "玩家中心", "会员数据与盒子账号");

            if (_member == null)
            {
                Label hint = new Label
                {
                    Text = "登录后同步会员ID、VIP、月卡、储值和角色数据。",
                    Location = new Point(30, 120),
                    AutoSize = true,
                    ForeColor = Ui.Muted
                };
                view.Controls.Add(hint);
                Button login = new Button
                {
                    Text = "登录盒子",
                    Location = new Point(30, 160),
                    Size = new Size(160, 40),
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderSize = 0 },
                    BackColor = Ui.Orange,
                    ForeColor = Color.FromArgb(27, 16, 4),
                    Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
                };
                login.Click += (s, e) => ShowLogin();
                view.Controls.Add(login);
                view.AutoScrollPosition = new Point(0, 0);
                return;
            }

            Panel info = new Panel
            {
                Location = new Point(28, 120),
                Size = new Size(620, 260),
                BackColor = Ui.Panel
            };
            view.Controls.Add(info);

            Label name = new Label
            {
                Text = JsonHelp.Str(_member, "name"),
                Location = new Point(24, 24),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold)
            };
            info.Controls.Add(name);

            Label memberId = new Label
            {
                Text = "会员ID  #" + JsonHelp.Str(_member, "member_id"),
                Location = new Point(26, 64),
                AutoSize = true,
                ForeColor = Ui.Muted
            };
            info.Controls.Add(memberId);

            Label vip = new Label
            {
                Text = JsonHelp.Str(_member, "vip"),
                Location = new Point(26, 104),
                AutoSize = true,
                ForeColor = Ui.Gold,
                Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold)
            };
            info.Controls.Add(vip);

            Label balance = new Label
            {
                Text = "余额  ¥" + JsonHelp.Str(_member, "balance_yuan"),
                Location = new Point(26, 144),
                AutoSize = true,
                ForeColor = Ui.Text,
                Font = new Font("Microsoft YaHei UI", 12F)
            };
            info.Controls.Add(balance);

            Button refresh = new Button
            {
                Text = "刷新",
                Location = new Point(26, 196),
                Size = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Ui.Border },
                BackColor = Ui.Panel2,
                ForeColor = Ui.Text
            };
            // Refresh re-fetches the member and rebuilds the view. If the server answers 401,
            // LoadMemberAsync clears the session and the rebuilt view shows the guest prompt.
            refresh.Click += async (s, e) =>
            {
                await LoadMemberAsync();
                ShowAccount();
            };
            info.Controls.Add(refresh);

            Button logout = new Button
            {
                Text = "退出登录",
                Location = new Point(140, 196),
                Size = new Size(120, 34),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Ui.Border },
                BackColor = Ui.Panel2,
                ForeColor = Ui.Muted
            };
            // Logout already rebuilds this view when account is active; the extra call here
            // rebuilds it a second time.
            logout.Click += async (s, e) => { await LogoutAsync(); ShowAccount(); };
            info.Controls.Add(logout);

            view.AutoScrollPosition = new Point(0, 0);
        }

        /// <summary>
        /// Turns slide objects into Slide values and hands them all to the hero at once; entries
        /// that are not objects are skipped, and an empty list clears the hero.
        /// </summary>
        private void BuildSlides(object[] items)
        {
            List<Slide> slides = new List<Slide>();
            foreach (object item in items)
            {
                Dictionary<string, object> s = item as Dictionary<string, object>;
                if (s == null) continue;
                slides.Add(new Slide
                {
                    Title = JsonHelp.Str(s, "title"),
                    Subtitle = JsonHelp.Str(s, "subtitle"),
                    ImageUrl = JsonHelp.Str(s, "image_url"),
                    TargetUrl = JsonHelp.Str(s, "target_url"),
                    ButtonText = JsonHelp.Str(s, "button_text")
                });
            }
            _hero.SetSlides(slides);
        }

        /// <summary>
        /// Fills the side panel with ranked game cards, each opening its game_url. Only object
        /// entries are counted, so the numbering has no gaps; ranks 1–3 are shown in gold.
        /// </summary>
        private void BuildRanking(object[] items, string buttonText, string buttonUrl)
        {
            _rankingFlow.Controls.Clear();
            int rank = 0;
            foreach (object item in items)
            {
                Dictionary<string, object> g = item as Dictionary<string, object>;
                if (g == null) continue;
                rank++;
                string url = JsonHelp.Str(g, "game_url");
                string name = JsonHelp.Str(g, "name");
                int online = JsonHelp.Int(g, "players_online");
                int servers = JsonHelp.Int(g, "servers_count");

                // The card is 4 pixels narrower than the list so it fits without horizontal
                // overflow.
                Panel card = new Panel
                {
                    Size = new Size(_rankingFlow.Width - 4, 56),
                    BackColor = Ui.Panel,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 0, 0, 4)
                };

                Label num = new Label
                {
                    Text = rank.ToString(),
                    Location = new Point(2, 14),
                    Size = new Size(22, 28),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = rank <= 3 ? Ui.Gold : Ui.Muted,
                    Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold)
                };
                card.Controls.Add(num);

                PictureBox img = new PictureBox
                {
                    Location = new Point(28, 8),
                    Size = new Size(40, 40),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    WaitOnLoad = false
                };
                string cover = JsonHelp.Str(g, "cover_url");
                if (cover.Length > 0) img.LoadAsync(cover);
                card.Controls.Add(img);

                Label gameName = new Label
                {
                    Text = name,
                    Location = new Point(76, 9),
                    Size = new Size(150, 20),
                    ForeColor = Ui.Text,
                    Font = Ui.BoldFont
                };
                card.Controls.Add(gameName);

                // Shows the online count when it is positive, and otherwise falls back to the
                // server count.
                Label sub = new Label
                {
                    Text = online > 0 ? online.ToString("N0") + " 人在玩" : (servers + " 个区服"),
                    Location = new Point(76, 30),
                    Size = new Size(150, 18),
                    ForeColor = Ui.Muted,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(sub);

                // Placed 62 pixels from the card's right edge, so the label follows the card width
                // set from the list width.
                Label open = new Label
                {
                    Text = "开玩",
                    Location = new Point(card.Width - 62, 16),
                    Size = new Size(50, 24),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Ui.Orange,
                    Font = Ui.SmallFont,
                    BorderStyle = BorderStyle.FixedSingle
                };
                card.Controls.Add(open);

                // The handler is attached to the card and to every child, because a click on a
                // child control does not raise the parent's Click.
                EventHandler click = (s, e) => OpenUrl(url);
                card.Click += click;
                num.Click += click;
                img.Click += click;
                gameName.Click += click;
                sub.Click += click;
                open.Click += click;

                _rankingFlow.Controls.Add(card);
            }
            // rank counts only built cards, so the placeholder also appears when the array held no
            // objects.
            if (rank == 0)
            {
                Label empty = new Label { Text = "暂无游戏", AutoSize = true, ForeColor = Ui.Muted };
                _rankingFlow.Controls.Add(empty);
            }
            AddSideButton(buttonText, buttonUrl);
        }

        // 右侧侧栏（按后台 side_items 显示）
        private void BuildSidePanel(object[] items, string buttonText, string buttonUrl)
        {
            // Same card layout as BuildRanking, but driven by configured fields: target_url,
            // title, subtitle and image_url. A missing subtitle is shown as "进入游戏".
            _rankingFlow.Controls.Clear();
            int rank = 0;
            foreach (object item in items)
            {
                Dictionary<string, object> g = item as Dictionary<string, object>;
                if (g == null) continue;
                rank++;
                string url = JsonHelp.Str(g, "target_url");
                string title = JsonHelp.Str(g, "title");
                string sub = JsonHelp.Str(g, "subtitle");
                Panel card = new Panel
                {
                    Size = new Size(_rankingFlow.Width - 4, 56),
                    BackColor = Ui.Panel,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 0, 0, 4)
                };
                Label num = new Label
                {
                    Text = rank.ToString(),
                    Location = new Point(2, 14),
                    Size = new Size(22, 28),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = rank <= 3 ? Ui.Gold : Ui.Muted,
                    Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold)
                };
                card.Controls.Add(num);
                PictureBox img = new PictureBox
                {
                    Location = new Point(28, 8),
                    Size = new Size(40, 40),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    WaitOnLoad = false
                };
                string cover = JsonHelp.Str(g, "image_url");
                if (cover.Length > 0) img.LoadAsync(cover);
                card.Controls.Add(img);
                Label name = new Label
                {
                    Text = title,
                    Location = new Point(76, 9),
                    Size = new Size(150, 20),
                    ForeColor = Ui.Text,
                    Font = Ui.BoldFont
                };
                card.Controls.Add(name);
                Label subLabel = new Label
                {
                    Text = string.IsNullOrEmpty(sub) ? "进入游戏" : sub,
                    Location = new Point(76, 30),
                    Size = new Size(150, 18),
                    ForeColor = Ui.Muted,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(subLabel);
                Label open = new Label
                {
                    Text = "开玩",
                    Location = new Point(card.Width - 62, 16),
                    Size = new Size(50, 24),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Ui.Orange,
                    Font = Ui.SmallFont,
                    BorderStyle = BorderStyle.FixedSingle
                };
                card.Controls.Add(open);
                EventHandler click = (s, e) => OpenUrl(url);
                card.Click += click;
                num.Click += click;
                img.Click += click;
                name.Click += click;
                subLabel.Click += click;
                open.Click += click;
                _rankingFlow.Controls.Add(card);
            }
            if (rank == 0)
            {
                Label empty = new Label { Text = "暂未配置推荐位", AutoSize = true, ForeColor = Ui.Muted };
                _rankingFlow.Controls.Add(empty);
            }
            AddSideButton(buttonText, buttonUrl);
        }

        /// <summary>
        /// Adds an optional full-width button after the side cards. Nothing is added when the text
        /// is empty, and an empty URL makes the click do nothing inside OpenUrl.
        /// </summary>
        private void AddSideButton(string text, string url)
        {
            if (string.IsNullOrEmpty(text)) return;
            Button btn = new Button();
            btn.Text = text;
            btn.Size = new Size(_rankingFlow.Width - 8, 34);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Ui.Orange;
            btn.BackColor = Ui.Panel;
            btn.ForeColor = Ui.Orange;
            btn.Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold);
            btn.Margin = new Padding(0, 8, 0, 0);
            btn.Click += (s, e) => OpenUrl(url);
            _rankingFlow.Controls.Add(btn);
        }

        /// <summary>
        /// Builds one card per upcoming server. Clicking the card opens game_url, while the launch
        /// button downloads and runs the launcher; launcher URLs starting with "/" are prefixed
        /// with the API base.
        /// </summary>
        private void BuildServers(object[] items)
        {
            _serverFlow.Controls.Clear();
            foreach (object item in items)
            {
                Dictionary<string, object> s = item as Dictionary<string, object>;
                if (s == null) continue;
                string url = JsonHelp.Str(s, "game_url");
                string game = JsonHelp.Str(s, "game_name");
                string server = JsonHelp.Str(s, "server_name");
                string opened = JsonHelp.Str(s, "opened_at");
                string launcherUrl = JsonHelp.Str(s, "launcher_url");
                if (launcherUrl.StartsWith("/")) launcherUrl = _api.BaseUrl + launcherUrl;
                string launcherMd5 = JsonHelp.Str(s, "launcher_md5");

                Panel card = new Panel
                {
                    Size = new Size(360, 112),
                    BackColor = Ui.Panel,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 0, 12, 0)
                };

                PictureBox img = new PictureBox
                {
                    Location = new Point(8, 8),
                    Size = new Size(126, 94),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    WaitOnLoad = false
                };
                string cover = JsonHelp.Str(s, "cover_url");
                if (cover.Length > 0) img.LoadAsync(cover);
                card.Controls.Add(img);

                Label tag = new Label
                {
                    Text = "新服",
                    Location = new Point(144, 12),
                    Size = new Size(40, 18),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Ui.Orange,
                    ForeColor = Color.FromArgb(27, 16, 4),
                    Font = new Font("Microsoft YaHei UI", 7F, FontStyle.Bold)
                };
                card.Controls.Add(tag);

                Label gameName = new Label
                {
                    Text = game,
                    Location = new Point(190, 10),
                    Size = new Size(156, 22),
                    ForeColor = Ui.Text,
                    Font = Ui.BoldFont
                };
                card.Controls.Add(gameName);

                Label serverName = new Label
                {
                    Text = server,
                    Location = new Point(144, 38),
                    Size = new Size(200, 18),
                    ForeColor = Color.FromArgb(190, 180, 166),
                    Font = Ui.SmallFont
                };
                card.Controls.Add(serverName);

                // Shows the opening time as provided, with "开区" appended, or a generic prompt when
                // it is empty.
                Label status = new Label
                {
                    Text = opened.Length > 0 ? opened + " 开区" : "点击进入",
                    Location = new Point(144, 62),
                    Size = new Size(200, 18),
                    ForeColor = Ui.Muted,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(status);

                Button launch = new Button();
                launch.Text = launcherUrl.Length > 0 ? "启动游戏" : "未配置";
                launch.Enabled = launcherUrl.Length > 0;
                launch.Location = new Point(266, 81);
                launch.Size = new Size(86, 23);
                launch.FlatStyle = FlatStyle.Flat;
                launch.FlatAppearance.BorderSize = 1;
                launch.FlatAppearance.BorderColor = launcherUrl.Length > 0 ? Ui.Orange : Ui.Border;
                launch.BackColor = Color.FromArgb(12, 12, 16);
                launch.ForeColor = launcherUrl.Length > 0 ? Ui.Orange : Ui.Muted;
                launch.Font = new Font("Microsoft YaHei UI", 7.5F, FontStyle.Bold);
                launch.Click += async (s, e) => await LaunchGameAsync(game, launcherUrl, launcherMd5, launch);
                card.Controls.Add(launch);
                // The launch button is brought forward and is not given the card's click handler,
                // so pressing it launches the game rather than opening the page.
                launch.BringToFront();

                EventHandler click = (s, e) => OpenUrl(url);
                card.Click += click;
                img.Click += click;
                gameName.Click += click;
                serverName.Click += click;
                status.Click += click;
                tag.Click += click;

                _serverFlow.Controls.Add(card);
            }
        }

        /// <summary>
        /// Builds the latest-games strip with the same click and launch split as BuildServers,
        /// showing the subtitle or, when that is empty, the server count.
        /// </summary>
        private void BuildLatest(object[] items)
        {
            _latestFlow.Controls.Clear();
            foreach (object item in items)
            {
                Dictionary<string, object> g = item as Dictionary<string, object>;
                if (g == null) continue;
                string url = JsonHelp.Str(g, "game_url");
                string name = JsonHelp.Str(g, "name");
                string sub = JsonHelp.Str(g, "subtitle");
                int servers = JsonHelp.Int(g, "servers_count");
                string launcherUrl = JsonHelp.Str(g, "launcher_url");
                if (launcherUrl.StartsWith("/")) launcherUrl = _api.BaseUrl + launcherUrl;
                string launcherMd5 = JsonHelp.Str(g, "launcher_md5");

                Panel card = new Panel
                {
                    Size = new Size(268, 226),
                    BackColor = Ui.Panel,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 0, 14, 0)
                };

                PictureBox img = new PictureBox
                {
                    Location = new Point(8, 8),
                    Size = new Size(252, 126),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    WaitOnLoad = false
                };
                string cover = JsonHelp.Str(g, "cover_url");
                if (cover.Length > 0) img.LoadAsync(cover);
                card.Controls.Add(img);

                Label tag = new Label
                {
                    Text = "最新",
                    Location = new Point(16, 16),
                    Size = new Size(38, 18),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Ui.Orange,
                    ForeColor = Color.FromArgb(27, 16, 4),
                    Font = new Font("Microsoft YaHei UI", 7F, FontStyle.Bold)
                };
                // The tag is a child of the cover picture, not the card, so its (16,16) position
                // is relative to the image and it overlays the cover.
                img.Controls.Add(tag);

                Label gameName = new Label
                {
                    Text = name,
                    Location = new Point(10, 142),
                    Size = new Size(170, 22),
                    ForeColor = Ui.Text,
                    Font = Ui.BoldFont
                };
                card.Controls.Add(gameName);

                Label desc = new Label
                {
                    Text = string.IsNullOrEmpty(sub) ? (servers + " 个区服") : sub,
                    Location = new Point(10, 164),
                    Size = new Size(248, 18),
                    ForeColor = Ui.Muted,
                    Font = Ui.SmallFont
                };
                card.Controls.Add(desc);

                Button launch = new Button();
                launch.Text = launcherUrl.Length > 0 ? "启动游戏" : "未配置启动器";
                launch.Enabled = launcherUrl.Length > 0;
                launch.Location = new Point(10, 190);
                launch.Size = new Size(112, 27);
                launch.FlatStyle = FlatStyle.Flat;
                launch.FlatAppearance.BorderSize = 1;
                launch.FlatAppearance.BorderColor = launcherUrl.Length > 0 ? Ui.Orange : Ui.Border;
                launch.BackColor = Ui.Panel;
                launch.ForeColor = launcherUrl.Length > 0 ? Ui.Orange : Ui.Muted;
                launch.Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold);
                launch.Click += async (s, e) => await LaunchGameAsync(name, launcherUrl, launcherMd5, launch);
                card.Controls.Add(launch);

                EventHandler click = (s, e) => OpenUrl(url);
                card.Click += click;
                img.Click += click;
                gameName.Click += click;
                desc.Click += click;

                _latestFlow.Controls.Add(card);
            }
        }

        /// <summary>
        /// Runs one launcher download and start with a modeless progress window. The trigger button
        /// is disabled during the run and restored in finally whatever the outcome. Cancellation is
        /// reported only in the notice line, while other failures also show a warning box.
        /// </summary>
        private async Task LaunchGameAsync(string name, string launcherUrl, string launcherMd5, Button button)
        {
            if (string.IsNullOrEmpty(launcherUrl)) return;

            string oldText = button.Text;
            button.Enabled = false;
            button.Text = "启动中...";
            _noticeLabel.Text = "正在准备启动 " + name + " ...";
            using (DownloadProgressForm progressForm = new DownloadProgressForm(name))
            {
                progressForm.Show(this);
                // The Progress instance is created on the UI thread, so its reports come back on
                // that thread and can update the progress form directly.
                Progress<LauncherProgress> progress = new Progress<LauncherProgress>(progressForm.UpdateProgress);
                try
                {
                    // The progress form's token lets its own cancel control stop the download,
                    // which surfaces here as OperationCanceledException.
                    await GameLauncher.LaunchAsync(name, launcherUrl, launcherMd5, progress, progressForm.Token);
                    progressForm.MarkCompleted();
                    _noticeLabel.Text = "已启动 " + name + " 登陆器。";
                }
                catch (OperationCanceledException)
                {
                    _noticeLabel.Text = "已取消下载 " + name + " 登陆器。";
                }
                catch (Exception ex)
                {
                    _noticeLabel.Text = "启动失败：" + ex.Message;
                    MessageBox.Show("启动游戏失败：\r\n" + ex.Message, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    // Closes the form only if the user has not already closed it; the using block
                    // then disposes it.
                    if (!progressForm.IsDisposed) progressForm.Close();
                    button.Text = oldText;
                    button.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Fetches the current member using the stored token. Only a 401 clears the session
        /// everywhere, including TokenStore. Any other failure is swallowed and leaves the previous
        /// _member in place. The UI is refreshed in every case.
        /// </summary>
        private async Task LoadMemberAsync()
        {
            if (string.IsNullOrEmpty(_token)) return;
            _api.Token = _token;
            try
            {
                Dictionary<string, object> data = await _api.MeAsync();
                _member = JsonHelp.Dict(data, "member");
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode == 401)
                {
                    _token = null;
                    _member = null;
                    _api.Token = null;
                    TokenStore.Clear();
                }
            }
            catch { }
            UpdateMemberUi();
        }

        /// <summary>
        /// Shows the login dialog modally. Cancelling changes nothing. On OK the token and member
        /// come from the dialog, the token is saved, and the account view is rebuilt if it is open.
        /// </summary>
        private void ShowLogin()
        {
            using (LoginForm form = new LoginForm(_api))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                _token = form.Token;
                _member = form.Member;
                _api.Token = _token;
                TokenStore.Save(_token);
                UpdateMemberUi();
                if (_activeNav == "account") ShowAccount();
            }
        }

        /// <summary>
        /// Tells the server to log out on a best-effort basis. The local session is cleared
        /// afterwards even if that call fails, so the user always ends up as a guest.
        /// </summary>
        private async Task LogoutAsync()
        {
            try
            {
                _api.Token = _token;
                await _api.LogoutAsync();
            }
            catch { }
            _token = null;
            _member = null;
            _api.Token = null;
            TokenStore.Clear();
            UpdateMemberUi();
            if (_activeNav == "account") ShowAccount();
        }

        /// <summary>
        /// Writes the login state into the header label, the header button and the home member bar.
        /// It must run after any change to _member so the three stay consistent.
        /// </summary>
        private void UpdateMemberUi()
        {
            if (_member == null)
            {
                _memberLabel.Text = "游客";
                _loginButton.Text = "登录";
                _memberTitle.Text = "登录后同步会员数据";
                _memberSub.Text = "VIP、月卡、储值、角色全部与会员站通用";
                _memberAction.Text = "登录盒子";
            }
            else
            {
                string name = JsonHelp.Str(_member, "name");
                string vip = JsonHelp.Str(_member, "vip");
                string balance = JsonHelp.Str(_member, "balance_yuan");
                string memberId = JsonHelp.Str(_member, "member_id");

                _memberLabel.Text = name + " · " + vip;
                _loginButton.Text = "退出";
                _memberTitle.Text = name + " · 会员ID #" + memberId;
                _memberSub.Text = vip + " · 余额 ¥" + balance;
                _memberAction.Text = "会员中心";
            }
        }

        private void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = _api.BaseUrl + "/" + url.TrimStart('/');
            }
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(url);
                // Shell execution is needed for a URL to open in the default browser rather than
                // be run as a program path.
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开链接：\r\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Starts a window drag from any header element on a left press. Mouse capture is released
        /// and the window is told the press happened on its caption, which is the standard Win32
        /// way to move a borderless window.
        /// </summary>
        private void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(Handle, 0x00A1, (IntPtr)0x02, IntPtr.Zero);
            }
        }
    }
}
