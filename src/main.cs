/*
 * A Windows Forms client that talks to a box server over HTTP with JSON, shows a rotating banner
 * of slides, and downloads, checks and starts game launchers. The server address comes from an ini
 * file next to the program or from ServerConfigForm, and the login token is kept in a per-user
 * file. ApiClient sends requests and returns loosely typed dictionaries, which JsonHelp reads with
 * defaults. GameLauncher streams a launcher to a temporary file, checks its MD5 and starts it,
 * reporting LauncherProgress snapshots that DownloadProgressForm shows; the token from that form's
 * Cancel button stops the download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuavoNia
{
    /// <summary>
    /// Modal dialog for editing the server base URL; callers read ApiBase after it closes with
    /// DialogResult.OK.
    /// </summary>
    internal sealed class ServerConfigForm : Form
    {
        private readonly TextBox _apiBase;
        public string ApiBase
        {
            get
            {
                string value = _apiBase.Text.Trim().TrimEnd('/');
                if (value.Length > 0 &&
                    !value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    value = "https://" + value;
                }
                return value;
            }
        }

        /// <summary>
        /// The current address is placed in the text box unchanged, so the user edits the raw
        /// stored value.
        /// </summary>
        public ServerConfigForm(string current)
        {
            Text = "设置盒子服务器地址";
            ClientSize = new Size(500, 240);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Panel;
            ForeColor = Ui.Text;
            Font = Ui.BaseFont;

            Label title = new Label();
            title.Text = "连接盒子服务器";
            title.Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(26, 22);
            Controls.Add(title);

            Label tip = new Label();
            tip.Text = "例如：https://your-domain.com\r\n修改后会保存到本机，下次启动自动使用。";
            tip.ForeColor = Ui.Muted;
            tip.AutoSize = true;
            tip.Location = new Point(28, 58);
            Controls.Add(tip);

            Label label = new Label();
            label.Text = "服务器地址";
            label.ForeColor = Ui.Muted;
            label.AutoSize = true;
            label.Location = new Point(28, 106);
            Controls.Add(label);

            _apiBase = new TextBox();
            _apiBase.Text = current;
            _apiBase.Location = new Point(28, 128);
            _apiBase.Size = new Size(444, 28);
            _apiBase.BackColor = Ui.Panel2;
            _apiBase.ForeColor = Ui.Text;
            _apiBase.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_apiBase);

            Button save = new Button();
            save.Text = "保存并连接";
            save.Location = new Point(28, 180);
            save.Size = new Size(200, 38);
            save.FlatStyle = FlatStyle.Flat;
            save.FlatAppearance.BorderSize = 0;
            save.BackColor = Ui.Orange;
            save.ForeColor = Color.FromArgb(27, 16, 4);
            save.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            // Validates the normalized ApiBase, not the raw text, so a box holding only spaces or
            // slashes counts as empty and the dialog stays open.
            save.Click += delegate(object sender, EventArgs e)
            {
                if (ApiBase.Length == 0)
                {
                    MessageBox.Show("请输入服务器地址。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(save);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.Location = new Point(244, 180);
            cancel.Size = new Size(228, 38);
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderColor = Ui.Border;
            cancel.BackColor = Ui.Panel2;
            cancel.ForeColor = Ui.Text;
            cancel.Click += delegate(object sender, EventArgs e)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            // Enter and Esc go through these buttons, so Enter runs the same empty check as a
            // click.
            AcceptButton = save;
            CancelButton = cancel;
        }
    }

    /// <summary>
    /// Progress snapshot passed from GameLauncher to the UI. A Total of zero or less means the
    /// length is unknown. The final report has Completed set and zero byte counts.
    /// </summary>
    internal sealed class LauncherProgress
    {
        public int Percent;
        public long Received;
        public long Total;
        public bool Completed;
    }

    /// <summary>
    /// Gets a launcher onto disk and starts it, reusing a cached copy only when its MD5 matches the
    /// expected value.
    /// </summary>
    internal static class GameLauncher
    {
        /// <summary>
        /// One client shared by every launcher download, with a ten-minute timeout.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Throws when no URL is given. Values that are not http or https are opened directly
        /// through the shell. Otherwise it reuses a verified cached exe, or streams the file to a
        /// ".download" file, verifies it, moves it into place and starts it. Errors and
        /// cancellation propagate to the caller.
        /// </summary>
        public static async Task LaunchAsync(string gameName, string launcherUrl, string launcherMd5, IProgress<LauncherProgress> progress, CancellationToken token)
        {
            if (string.IsNullOrEmpty(launcherUrl))
            {
                throw new Exception("该游戏还没有配置登陆器下载地址。");
            }

            // Anything without an http or https scheme, such as a local path, is reported complete
            // and handed to the shell with no download or hash check.
            if (!launcherUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !launcherUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Report(progress, 100, 0, 0, true);
                Process.Start(new ProcessStartInfo(launcherUrl) { UseShellExecute = true });
                return;
            }

            string directory = GameDirectory();
            Directory.CreateDirectory(directory);
            // SafeName can strip a name down to nothing, so "game" is used then. Games whose names
            // reduce to the same text share one exe file.
            string safeName = SafeName(gameName);
            if (string.IsNullOrEmpty(safeName)) safeName = "game";

            string localPath = Path.Combine(directory, safeName + ".exe");
            // Only a 32-character value counts as an expected hash. Any other value disables both
            // cache reuse and the post-download check, so each launch downloads again.
            string expectedMd5 = (launcherMd5 ?? "").Trim().ToLowerInvariant();
            if (File.Exists(localPath) && expectedMd5.Length == 32 && Md5File(localPath) == expectedMd5)
            {
                Report(progress, 100, 0, 0, true);
                Start(localPath, directory);
                return;
            }

            // Downloading to a separate file keeps a partial or failed download from replacing the
            // existing launcher.
            string tempPath = localPath + ".download";

            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(launcherUrl, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header the total is -1, so the percent stays 0 and
                    // the form switches to marquee mode.
                    long total = response.Content.Headers.ContentLength ?? -1L;
                    long received = 0L;

                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            received += read;

                            // Capped at 99 so 100 is only reported after verification and the
                            // move. For example, 50 MB of 200 MB gives 25.
                            int percent = total > 0 ? (int)Math.Min(99, received * 100 / total) : 0;
                            Report(progress, percent, received, total, false);
                        }
                    }
                }

                // Catches a cancellation requested after the final read, which the read loop would
                // not have observed.
                token.ThrowIfCancellationRequested();
                // Hashed after both streams are closed, so all written data is on disk.
                string actualMd5 = Md5File(tempPath);
                if (expectedMd5.Length == 32 && actualMd5 != expectedMd5)
                {
                    throw new Exception("启动器 MD5 校验失败。\r\n后台 MD5：" + expectedMd5 + "\r\n实际 MD5：" + actualMd5);
                }

                // File.Move fails when the destination exists, so the old launcher is deleted
                // first.
                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(tempPath, localPath);
                Report(progress, 100, 0, 0, true);
                Start(localPath, directory);
            }
            finally
            {
                // Removes the temporary file after any failure or cancellation. Delete errors are
                // swallowed so they don't replace the original exception. After a successful move
                // the file no longer exists here.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Uses a "game" folder under the program directory. Only if creating it throws does it
        /// fall back to a folder under the user's local application data.
        /// </summary>
        private static string GameDirectory()
        {
            string appBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
            try
            {
                Directory.CreateDirectory(appBase);
                return appBase;
            }
            catch
            {
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENROVANBox", "game");
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        }

        /// <summary>
        /// A null progress sink is ignored. A new object is built for each call, so a report
        /// already queued for a handler is not changed by later ones.
        /// </summary>
        private static void Report(IProgress<LauncherProgress> progress, int percent, long received, long total, bool completed)
        {
            if (progress == null) return;
            progress.Report(new LauncherProgress
            {
                Percent = percent,
                Received = received,
                Total = total,
                Completed = completed
            });
        }

        /// <summary>
        /// Starts the launcher through the shell with the game directory as its working directory.
        /// </summary>
        private static void Start(string path, string workingDirectory)
        {
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = workingDirectory
            });
        }

        /// <summary>
        /// Keeps only letters, digits, '-' and '_', and drops spaces, dots and everything else. For
        /// example "Game 2.0!" becomes "Game20"; null gives "".
        /// </summary>
        private static string SafeName(string value)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char ch in value ?? "")
            {
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Hashes the whole file into lowercase hex, the same form expectedMd5 is normalized to.
        /// </summary>
        private static string Md5File(string path)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 16-byte MD5 gives the 32 characters LaunchAsync
        /// checks for.
        /// </summary>
        private static string ToHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash)
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Progress dialog for one launcher download. It owns the cancellation source whose Token is
    /// passed to LaunchAsync, and UpdateProgress receives the reported snapshots.
    /// </summary>
    internal sealed class DownloadProgressForm : Form
    {
        private readonly Label _title;
        private readonly Label _percentLabel;
        private readonly Label _bytesLabel;
        private readonly ProgressBar _bar;
        private readonly Button _cancel;
        private readonly CancellationTokenSource _cts;

        public CancellationToken Token
        {
            get { return _cts.Token; }
        }

        public DownloadProgressForm(string gameName)
        {
            Text = "正在启动游戏";
            ClientSize = new Size(470, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the title bar can't close the dialog, so Cancel is the only
            // user-side way to stop the download.
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Panel;
            ForeColor = Ui.Text;
            Font = Ui.BaseFont;
            _cts = new CancellationTokenSource();

            _title = new Label();
            _title.Text = "正在下载 " + gameName + " 启动器";
            _title.Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold);
            _title.ForeColor = Ui.Text;
            _title.AutoSize = true;
            _title.Location = new Point(24, 22);
            Controls.Add(_title);

            _bar = new ProgressBar();
            _bar.Location = new Point(26, 66);
            _bar.Size = new Size(418, 22);
            _bar.Minimum = 0;
            _bar.Maximum = 100;
            _bar.Style = ProgressBarStyle.Continuous;
            Controls.Add(_bar);

            _percentLabel = new Label();
            _percentLabel.Text = "0%";
            _percentLabel.Location = new Point(26, 96);
            _percentLabel.Size = new Size(80, 20);
            _percentLabel.ForeColor = Ui.Orange;
            _percentLabel.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            Controls.Add(_percentLabel);

            _bytesLabel = new Label();
            _bytesLabel.Text = "准备下载...";
            _bytesLabel.Location = new Point(100, 96);
            _bytesLabel.Size = new Size(344, 20);
            _bytesLabel.TextAlign = ContentAlignment.TopRight;
            _bytesLabel.ForeColor = Ui.Muted;
            _bytesLabel.Font = Ui.SmallFont;
            Controls.Add(_bytesLabel);

            _cancel = new Button();
            _cancel.Text = "取消";
            _cancel.Location = new Point(326, 138);
            _cancel.Size = new Size(118, 34);
            _cancel.FlatStyle = FlatStyle.Flat;
            _cancel.FlatAppearance.BorderColor = Ui.Border;
            _cancel.BackColor = Ui.Panel2;
            _cancel.ForeColor = Ui.Text;
            // Only signals the token and disables the button; the dialog stays open until the
            // caller closes it.
            _cancel.Click += delegate(object sender, EventArgs e)
            {
                _cts.Cancel();
                _cancel.Enabled = false;
                _cancel.Text = "取消中...";
            };
            Controls.Add(_cancel);
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread. The disposed check covers reports
        /// that arrive after the dialog is gone. A known total gives a continuous bar clamped to
        /// 0–100. An unknown total gives a marquee with the bytes received so far. The final report
        /// has Total 0, so the bar only fills when MarkCompleted is called.
        /// </summary>
        public void UpdateProgress(LauncherProgress progress)
        {
            if (IsDisposed || progress == null) return;

            if (progress.Total > 0)
            {
                _bar.Style = ProgressBarStyle.Continuous;
                _bar.Value = Math.Max(0, Math.Min(100, progress.Percent));
                _percentLabel.Text = Math.Max(0, Math.Min(100, progress.Percent)) + "%";
                _bytesLabel.Text = FormatSize(progress.Received) + " / " + FormatSize(progress.Total);
            }
            else
            {
                _bar.Style = ProgressBarStyle.Marquee;
                _percentLabel.Text = progress.Completed ? "100%" : "下载中";
                _bytesLabel.Text = progress.Received > 0 ? FormatSize(progress.Received) : "正在读取资源...";
            }
        }

        /// <summary>
        /// Forces the filled, finished state and disables Cancel, since by now the launcher is
        /// being started.
        /// </summary>
        public void MarkCompleted()
        {
            if (IsDisposed) return;
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = 100;
            _percentLabel.Text = "100%";
            _bytesLabel.Text = "下载完成，正在启动登录器...";
            _cancel.Enabled = false;
            _cancel.Text = "已完成";
        }

        /// <summary>
        /// Uses 1024-based units with one decimal in the current culture. For example 1536 gives
        /// "1.5 KB", 5242880 gives "5.0 MB" and 900 gives "900 B".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024L) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }
    }

    /// <summary>
    /// Panel that can still scroll but hides its scroll bars by calling the Win32 ShowScrollBar,
    /// where 0 is the horizontal bar and 1 the vertical. It reapplies this on handle creation and
    /// on every resize, since layout can bring the bars back.
    /// </summary>
    internal sealed class HiddenScrollPanel : Panel
    {
        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            HideBars();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            HideBars();
        }

        public void HideBars()
        {
            // ShowScrollBar needs a window handle; reading Handle before it exists would create
            // one early.
            if (!IsHandleCreated) return;
            ShowScrollBar(Handle, 0, false);
            ShowScrollBar(Handle, 1, false);
        }
    }

    /// <summary>
    /// Application-wide message filter that forwards every message to the form's HandleMouseWheel.
    /// Returning true drops the message before normal dispatch.
    /// </summary>
    internal sealed class WheelScrollFilter : IMessageFilter
    {
        private readonly MainForm _form;
        public WheelScrollFilter(MainForm form) { _form = form; }
        public bool PreFilterMessage(ref Message m) { return _form.HandleMouseWheel(ref m); }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Shared colours and fonts. The fonts are static and live for the whole process, so controls
    /// must not dispose them.
    /// </summary>
    internal static class Ui
    {
        public static readonly Color Bg = Color.FromArgb(16, 16, 22);
        public static readonly Color Panel = Color.FromArgb(24, 24, 32);
        public static readonly Color Panel2 = Color.FromArgb(34, 34, 44);
        public static readonly Color Border = Color.FromArgb(54, 54, 66);
        public static readonly Color Text = Color.FromArgb(240, 234, 224);
        public static readonly Color Muted = Color.FromArgb(138, 132, 124);
        public static readonly Color Orange = Color.FromArgb(255, 140, 26);
        public static readonly Color Gold = Color.FromArgb(255, 200, 80);
        public static readonly Font BaseFont = new Font("Microsoft YaHei UI", 9F);
        public static readonly Font SmallFont = new Font("Microsoft YaHei UI", 8F);
        public static readonly Font BoldFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
        public static readonly Font SectionFont = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold);
    }

    /// <summary>
    /// Carries the HTTP status code along with the server's message or a fallback message.
    /// </summary>
    internal sealed class ApiException : Exception
    {
        public int StatusCode { get; private set; }

        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// JSON client for the box API. Paths are appended to BaseUrl, and Token, once set, is sent as
    /// a Bearer header on every request.
    /// </summary>
    internal sealed class ApiClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public string BaseUrl { get; private set; }
        public string Token { get; set; }

        public ApiClient(string baseUrl)
        {
            BaseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        }

        public Task<Dictionary<string, object>> GetHomeAsync() { return SendAsync(HttpMethod.Get, "/api/box/home", null); }
        public Task<Dictionary<string, object>> MeAsync() { return SendAsync(HttpMethod.Get, "/api/box/me", null); }
        public Task<Dictionary<string, object>> LogoutAsync() { return SendAsync(HttpMethod.Post, "/api/box/logout", null); }
        public Task<Dictionary<string, object>> WechatCodeAsync() { return SendAsync(HttpMethod.Post, "/api/box/wechat/code", null); }

        public Task<Dictionary<string, object>> LoginAsync(string email, string password)
        {
            return SendAsync(HttpMethod.Post, "/api/box/login", new Dictionary<string, object> { { "email", email }, { "password", password } });
        }

        public Task<Dictionary<string, object>> WechatPollAsync(string pollToken)
        {
            // The poll token is URL-escaped, and null is sent as an empty value.
            return SendAsync(HttpMethod.Get, "/api/box/wechat/poll?poll_token=" + Uri.EscapeDataString(pollToken ?? ""), null);
        }

        /// <summary>
        /// No cancellation token is passed, so only the 15-second client timeout ends a hung call.
        /// new Uri throws if BaseUrl is empty or not absolute. A failing status raises
        /// ApiException. A successful response always returns a dictionary, empty when the body is
        /// not a JSON object.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, object body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, new Uri(BaseUrl + path, UriKind.Absolute)))
            {
                if (!string.IsNullOrEmpty(Token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                if (body != null) request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    Dictionary<string, object> data = null;
                    // JavaScriptSerializer throws ArgumentException on invalid JSON. A top-level
                    // array deserializes to object[], so the cast yields null and is treated as no
                    // data.
                    try { data = Json.DeserializeObject(text) as Dictionary<string, object>; } catch (ArgumentException) { }
                    if (!response.IsSuccessStatusCode)
                    {
                        string message = JsonHelp.Str(data, "message");
                        throw new ApiException((int)response.StatusCode, message.Length > 0 ? message : "服务器返回错误 " + (int)response.StatusCode);
                    }
                    return data ?? new Dictionary<string, object>();
                }
            }
        }
    }

    /// <summary>
    /// Lenient readers for deserialized JSON: a null dictionary, missing keys and wrong types all
    /// give defaults instead of throwing.
    /// </summary>
    internal static class JsonHelp
    {
        public static string Str(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null) return "";
            // Formats with the invariant culture, so numbers keep '.' as the decimal separator.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> data, string key)
        {
            int value;
            // Parses through the string form. "12" gives 12, while "3.5", a missing key or an
            // out-of-range value gives 0.
            return int.TryParse(Str(data, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static bool Bool(Dictionary<string, object> data, string key, bool fallback)
        {
            object value;
            // Only a real JSON boolean counts; the string "true" or the number 1 returns the
            // fallback.
            if (data == null || !data.TryGetValue(key, out value) || !(value is bool)) return fallback;
            return (bool)value;
        }

        public static Dictionary<string, object> Dict(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value)) return null;
            // Null when the key is missing or its value is not a JSON object.
            return value as Dictionary<string, object>;
        }

        public static object[] Array(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value)) return new object[0];
            // Never null: a missing key or a value that is not an array gives an empty array.
            return value as object[] ?? new object[0];
        }
    }

    /// <summary>
    /// Keeps the server address in an ini-style file in the program directory.
    /// </summary>
    internal static class AppConfig
    {
        private static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fenrovan-box.ini"); }
        }

        /// <summary>
        /// Returns the value of the first line whose key, before the first '=', is ApiBase in any
        /// case, trimmed. Lines without '=' or starting with '=' are skipped. A missing file or key
        /// gives "".
        /// </summary>
        public static string LoadApiBase()
        {
            if (!File.Exists(FilePath)) return "";
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && line.Substring(0, eq).Trim().Equals("ApiBase", StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }

        public static void SaveApiBase(string apiBase)
        {
            // Overwrites the whole file, so any other lines in it are lost.
            File.WriteAllText(FilePath, "ApiBase=" + apiBase + "\r\n");
        }
    }

    /// <summary>
    /// Keeps the login token as the entire text of a per-user file. Load returns null for a missing
    /// or blank file.
    /// </summary>
    internal static class TokenStore
    {
        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENROVANBox", "token"); }
        }

        public static string Load()
        {
            if (!File.Exists(FilePath)) return null;
            string token = File.ReadAllText(FilePath).Trim();
            return token.Length > 0 ? token : null;
        }

        public static void Save(string token)
        {
            // The per-user folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, token);
        }

        public static void Clear()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }

    /// <summary>
    /// One banner entry. TargetUrl is what the play button passes on, and ButtonText is its
    /// caption.
    /// </summary>
    internal sealed class Slide
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string ImageUrl { get; set; }
        public string TargetUrl { get; set; }
        public string ButtonText { get; set; }
    }

    /// <summary>
    /// Banner carousel. It loads slide images asynchronously and caches them by URL, advances every
    /// five seconds when there is more than one slide, and raises PlayRequested with the current
    /// slide's TargetUrl when the play button is clicked.
    /// </summary>
    internal sealed class HeroControl : Control
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// A key mapped to null means the image is loading or failed to load. That still blocks
        /// another fetch, so a failed URL is never retried.
        /// </summary>
        private readonly Dictionary<string, Image> _images = new Dictionary<string, Image>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 5000 };
        private readonly Button _play;
        private List<Slide> _slides = new List<Slide>();
        private int _index;

        public event Action<string> PlayRequested;

        public HeroControl()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Ui.Panel;

            _play = new Button
            {
                Visible = false,
                Size = new Size(136, 40),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Ui.Orange,
                ForeColor = Color.FromArgb(27, 16, 4),
                Font = Ui.BoldFont
            };
            _play.Click += (s, e) =>
            {
                Slide slide = Current;
                if (slide != null && PlayRequested != null) PlayRequested(slide.TargetUrl);
            };
            Controls.Add(_play);
            // Passes an index past the end; ShowSlide wraps it.
            _timer.Tick += (s, e) => ShowSlide(_index + 1);
        }

        internal Slide Current
        {
            // Null when there are no slides, which hides the button and skips painting.
            get { return _index < _slides.Count ? _slides[_index] : null; }
        }

        /// <summary>
        /// Replaces the slide list, with null treated as empty, starts image loads, runs the timer
        /// only for two or more slides and shows the first slide. Images cached for earlier slides
        /// are kept.
        /// </summary>
        public void SetSlides(List<Slide> slides)
        {
            _slides = slides ?? new List<Slide>();
            foreach (Slide slide in _slides) LoadImage(slide.ImageUrl);
            _timer.Enabled = _slides.Count > 1;
            ShowSlide(0);
        }

        private void ShowSlide(int index)
        {
            // Wraps by modulo; with 3 slides, index 3 goes back to 0.
            _index = _slides.Count == 0 ? 0 : index % _slides.Count;
            Slide slide = Current;
            _play.Visible = slide != null && !string.IsNullOrEmpty(slide.TargetUrl);
            if (slide != null) _play.Text = slide.ButtonText;
            Invalidate();
        }

        /// <summary>
        /// async void, so continuations run on the UI thread and the cache is only touched there.
        /// Every exception is caught inside because none could reach a caller. The image is copied
        /// into a new Bitmap because an image from Image.FromStream needs its stream to stay open,
        /// and the stream is disposed here.
        /// </summary>
        private async void LoadImage(string url)
        {
            if (string.IsNullOrEmpty(url) || _images.ContainsKey(url)) return;
            _images[url] = null;
            try
            {
                byte[] data = await Http.GetByteArrayAsync(url);
                using (MemoryStream ms = new MemoryStream(data))
                using (Image img = Image.FromStream(ms))
                {
                    _images[url] = new Bitmap(img);
                }
                Invalidate();
            }
            catch
            {
                // 图片加载失败时只显示底色
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Keeps the play button 40 px from the left and 76 px above the bottom edge.
            _play.Location = new Point(40, Height - 76);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Slide slide = Current;
            if (slide == null || Width <= 0 || Height <= 0) return;

            Image image;
            if (!string.IsNullOrEmpty(slide.ImageUrl) && _images.TryGetValue(slide.ImageUrl, out image) && image != null)
            {
                // Cover scaling: the larger ratio fills the control and the overflow is cropped
                // evenly. For example, an 800×600 image in a 1000×500 control gives ratios 1.25
                // and 0.83, so it is drawn 1000×750 at y = -125.
                float scale = Math.Max((float)Width / image.Width, (float)Height / image.Height);
                float w = image.Width * scale;
                float h = image.Height * scale;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, (Width - w) / 2, (Height - h) / 2, w, h);
            }

            // Gradient over the lower two thirds, from transparent to alpha 235 of the background,
            // so the title and subtitle drawn there stay readable over the image.
            Rectangle shade = new Rectangle(0, Height / 3, Width, Height - Height / 3);
            using (LinearGradientBrush brush = new LinearGradientBrush(shade, Color.FromArgb(0, Ui.Bg), Color.FromArgb(235, Ui.Bg), LinearGradientMode.Vertical))
            {
                g.FillRectangle(brush, shade);
            }

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (Font titleFont = new Font("Microsoft YaHei UI", 24F, FontStyle.Bold))
            using (Brush titleBrush = new SolidBrush(Ui.Text))
            using (Brush subBrush = new SolidBrush(Ui.Muted))
            {
                // Text is placed relative to the bottom edge, above the play button.
                g.DrawString(slide.Title ?? "", titleFont, titleBrush, new RectangleF(36, Height - 190, Width - 72, 50));
                g.DrawString(slide.Subtitle ?? "", Ui.BaseFont, subBrush, new RectangleF(40, Height - 136, Width - 80, 48));
            }
        }

        /// <summary>
        /// Disposes the timer and every cached bitmap. The play button is disposed by the base
        /// class through the Controls collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                foreach (Image image in _images.Values)
                {
                    if (image != null) image.Dispose();
                }
                _images.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
