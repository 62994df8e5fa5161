/*
 * Two modal dialogs sign a member in and hand the caller a login token and member data through
 * their Token and Member properties. LoginForm sends email and password through
 * ApiClient.LoginAsync, and its WeChat button opens WechatLoginForm, whose result it copies before
 * closing itself with OK. When WechatLoginForm is first shown, it fetches a one-time code and a
 * poll token. A two-second timer then polls the server with that token until a login token
 * arrives, the code expires or is rejected, or the user refreshes or cancels. Both dialogs report
 * success only by closing with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuavoNia
{
    internal sealed class LoginForm : Form
    {
        /// <summary>
        /// Shared with the WeChat dialog, which WechatClick creates with this same client.
        /// </summary>
        private readonly ApiClient _api;
        private readonly TextBox _email;
        private readonly TextBox _password;
        private readonly Label _error;
        private readonly Button _submit;
        private readonly Button _wechat;
        /// <summary>
        /// Assigned by LoginClick from the login response or copied from WechatLoginForm, and
        /// paired with Member; the dialog closes with OK right after a successful assignment.
        /// </summary>
        public string Token { get; private set; }
        public Dictionary<string, object> Member { get; private set; }

        /// <summary>
        /// Every control is placed at fixed pixel coordinates inside a 420 by 410 fixed-size client
        /// area, so resizing any control or the form means moving its neighbours by hand.
        /// </summary>
        public LoginForm(ApiClient api)
        {
            _api = api;
            Text = "登录 FENROVAN 游戏盒子";
            ClientSize = new Size(420, 410);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Panel;
            ForeColor = Ui.Text;
            Font = Ui.BaseFont;

            var title = new Label
            {
                Text = "登录会员账号",
                Font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold),
                ForeColor = Ui.Text,
                AutoSize = true,
                Location = new Point(30, 26)
            };
            Controls.Add(title);
            var hint = new Label
            {
                Text = "登录后同步 VIP、月卡、储值和角色数据",
                ForeColor = Ui.Muted,
                AutoSize = true,
                Location = new Point(32, 64)
            };
            Controls.Add(hint);

            var emailLabel = new Label { Text = "邮箱", ForeColor = Ui.Muted, AutoSize = true, Location = new Point(32, 106) };
            Controls.Add(emailLabel);
            _email = new TextBox
            {
                Location = new Point(32, 128),
                Size = new Size(356, 28),
                BackColor = Ui.Panel2,
                ForeColor = Ui.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_email);
            var passwordLabel = new Label { Text = "密码", ForeColor = Ui.Muted, AutoSize = true, Location = new Point(32, 170) };
            Controls.Add(passwordLabel);
            _password = new TextBox
            {
                Location = new Point(32, 192),
                Size = new Size(356, 28),
                BackColor = Ui.Panel2,
                ForeColor = Ui.Text,
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true
            };
            Controls.Add(_password);
            // Starts empty, shows the validation message or the exception text of a failed
            // attempt, and is cleared when a new request starts.
            _error = new Label
            {
                Location = new Point(32, 232),
                Size = new Size(356, 40),
                ForeColor = Color.FromArgb(255, 120, 110)
            };
            Controls.Add(_error);

            _submit = new Button
            {
                Text = "邮箱登录",
                Location = new Point(32, 292),
                Size = new Size(110, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Orange,
                ForeColor = Color.FromArgb(27, 16, 4),
                Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold)
            };
            _submit.FlatAppearance.BorderSize = 0;
            _submit.Click += LoginClick;
            Controls.Add(_submit);

            _wechat = new Button
            {
                Text = "微信登录",
                Location = new Point(150, 292),
                Size = new Size(110, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Panel2,
                ForeColor = Ui.Text
            };
            _wechat.FlatAppearance.BorderColor = Ui.Border;
            _wechat.Click += WechatClick;
            Controls.Add(_wechat);

            var cancel = new Button
            {
                Text = "取消",
                Location = new Point(268, 292),
                Size = new Size(120, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Panel2,
                ForeColor = Ui.Text
            };
            cancel.FlatAppearance.BorderColor = Ui.Border;
            // Sets the result explicitly so the caller sees Cancel rather than depending on how
            // the form was closed.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            // Enter runs the email login and Escape runs the cancel handler.
            AcceptButton = _submit;
            CancelButton = cancel;
        }

        /// <summary>
        /// Opens the WeChat dialog modally over this one; on Cancel this dialog stays open so the
        /// user can still try email, and only on OK are the results copied before the using block
        /// disposes the child.
        /// </summary>
        private void WechatClick(object sender, EventArgs e)
        {
            using (var dialog = new WechatLoginForm(_api))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Token = dialog.Token;
                    Member = dialog.Member;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        /// <summary>
        /// Runs as an async event handler, so every failure is caught here and turned into a
        /// message; nothing escapes to the message loop.
        /// </summary>
        private async void LoginClick(object sender, EventArgs e)
        {
            // The email is trimmed but the password is not, so leading or trailing spaces in a
            // password are sent as typed.
            var email = _email.Text.Trim();
            var password = _password.Text;
            // Blank input is rejected before any network call, and the button stays enabled.
            if (email.Length == 0 || password.Length == 0)
            {
                _error.Text = "请输入邮箱和密码。";
                return;
            }
            // The button stays disabled while the request is awaited, so a second click cannot
            // start a parallel login.
            _submit.Enabled = false;
            _submit.Text = "登录中...";
            _error.Text = "";
            try
            {
                var data = await _api.LoginAsync(email, password);
                Token = JsonHelp.Str(data, "token");
                Member = JsonHelp.Dict(data, "member");
                // A response without a token becomes an exception so it follows the same catch
                // path and shows this message instead of closing.
                if (string.IsNullOrEmpty(Token)) throw new Exception("服务器没有返回登录令牌。");
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _error.Text = ex.Message;
            }
            finally
            {
                // Runs on success as well, after Close has already been called.
                _submit.Enabled = true;
                _submit.Text = "邮箱登录";
            }
        }
    }

    internal sealed class WechatLoginForm : Form
    {
        private readonly ApiClient _api;
        private readonly PictureBox _qr;
        private readonly Label _code;
        private readonly Label _status;
        private readonly Button _refresh;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Identifies the currently displayed code to the server; it is null while no code is
        /// loaded, and PollAsync then returns without a request.
        /// </summary>
        private string _pollToken;
        /// <summary>
        /// Local deadline in UTC, computed from expires_in when the code arrives.
        /// </summary>
        private DateTime _expiresAt;
        /// <summary>
        /// Timer ticks keep coming every two seconds whether or not the previous awaited request
        /// has finished, so this flag lets only one poll be in flight at a time.
        /// </summary>
        private bool _polling;

        public string Token { get; private set; }
        public Dictionary<string, object> Member { get; private set; }

        public WechatLoginForm(ApiClient api)
        {
            _api = api;
            Text = "微信验证码登录";
            ClientSize = new Size(420, 520);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Panel;
            ForeColor = Ui.Text;
            Font = Ui.BaseFont;

            var title = new Label
            {
                Text = "微信验证码登录",
                Font = new Font("Microsoft YaHei UI", 17f, FontStyle.Bold),
                ForeColor = Ui.Text,
                AutoSize = true,
                Location = new Point(28, 20)
            };
            Controls.Add(title);
            var hint = new Label
            {
                Text = "扫码关注公众号，把下方登录码发送给公众号",
                ForeColor = Ui.Muted,
                AutoSize = true,
                Location = new Point(30, 56)
            };
            Controls.Add(hint);

            _qr = new PictureBox
            {
                Location = new Point(120, 86),
                Size = new Size(180, 180),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };
            Controls.Add(_qr);

            _code = new Label
            {
                Text = "------",
                Font = new Font("Consolas", 28f, FontStyle.Bold),
                ForeColor = Ui.Orange,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(30, 280),
                Size = new Size(360, 54)
            };
            Controls.Add(_code);
            _status = new Label
            {
                Text = "正在获取登录码...",
                ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(30, 338),
                Size = new Size(360, 30)
            };
            Controls.Add(_status);

            _refresh = new Button
            {
                Text = "刷新登录码",
                Location = new Point(30, 382),
                Size = new Size(170, 38),
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Panel2,
                ForeColor = Ui.Text
            };
            _refresh.FlatAppearance.BorderColor = Ui.Border;
            // Refresh discards the current code and requests a new one; LoadCodeAsync disables
            // this button until the fetch ends.
            _refresh.Click += async delegate { await LoadCodeAsync(); };
            Controls.Add(_refresh);
            var cancel = new Button
            {
                Text = "取消",
                Location = new Point(220, 382),
                Size = new Size(170, 38),
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Panel2,
                ForeColor = Ui.Text
            };
            cancel.FlatAppearance.BorderColor = Ui.Border;
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            // A WinForms timer raises Tick on the UI thread, so PollAsync and LoadCodeAsync share
            // the fields and controls without locking.
            _timer = new System.Windows.Forms.Timer { Interval = 2000 };
            _timer.Tick += async delegate { await PollAsync(); };
            CancelButton = cancel;
        }

        /// <summary>
        /// The first code is requested only once the window is visible, so the loading status is on
        /// screen during the fetch.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await LoadCodeAsync();
        }

        /// <summary>
        /// Stopping the timer before disposal ensures no new poll starts after the dialog has
        /// closed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            _timer.Dispose();
            base.OnFormClosed(e);
        }

        private async Task LoadCodeAsync()
        {
            // The timer is stopped and the poll token cleared before fetching, so no tick can poll
            // the old code while the new one is loading.
            _timer.Stop();
            _pollToken = null;
            _code.Text = "------";
            _status.Text = "正在获取登录码...";
            _refresh.Enabled = false;
            try
            {
                var data = await _api.WechatCodeAsync();
                _pollToken = JsonHelp.Str(data, "poll_token");
                _code.Text = JsonHelp.Str(data, "code");
                // expires_in is read as seconds, and 300 is used when the value is null or missing.
                // For example, expires_in = 120 gives a deadline two minutes after the response
                // arrives. Convert.ToInt32 throws on a non-numeric value, and the catch below then
                // shows that message.
                object expiresIn;
                data.TryGetValue("expires_in", out expiresIn);
                _expiresAt = DateTime.UtcNow.AddSeconds(Convert.ToInt32(expiresIn ?? 300));
                _status.Text = "等待扫码并发送登录码...";
                var qrUrl = JsonHelp.Str(data, "qr_url");
                // Uses the QR address from the response, or a fixed image path under the API's
                // base URL when none is given.
                _qr.LoadAsync(string.IsNullOrEmpty(qrUrl) ? _api.BaseUrl + "/images/wechat-qr.png" : qrUrl);
                // Polling starts only after a successful fetch; if the fetch fails, the timer
                // stays stopped until Refresh succeeds.
                _timer.Start();
            }
            catch (Exception ex)
            {
                // The exception message replaces the status line, and the refresh button is
                // re-enabled below so the user can retry.
                _status.Text = ex.Message;
            }
            finally
            {
                _refresh.Enabled = true;
            }
        }

        private async Task PollAsync()
        {
            // Skips this tick while a poll is pending or no code is loaded.
            if (_polling || string.IsNullOrEmpty(_pollToken)) return;
            // Expiry is checked locally before each request; with the default of 300 seconds and a
            // 2000 ms interval, that allows at most about 150 polls per code.
            if (DateTime.UtcNow > _expiresAt)
            {
                _timer.Stop();
                _status.Text = "登录码已过期，请刷新。";
                return;
            }
            _polling = true;
            // The code that this poll asks about; a Refresh while it is pending loads another one.
            string pollToken = _pollToken;
            try
            {
                // Sends the captured token, not the field, so the response is tied to the code
                // that was asked about.
                var data = await _api.WechatPollAsync(pollToken);
                var token = JsonHelp.Str(data, "token");
                // A non-empty token means the member finished the WeChat step, and the dialog
                // closes with OK so LoginForm can copy Token and Member.
                if (!string.IsNullOrEmpty(token))
                {
                    Token = token;
                    Member = JsonHelp.Dict(data, "member");
                    _timer.Stop();
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                var status = JsonHelp.Str(data, "status");
                // Only "expired" and "used" end polling here, and only for the code still shown.
                // Any other status, or none, leaves the timer running.
                if ((status == "expired" || status == "used") && pollToken == _pollToken)
                {
                    _timer.Stop();
                    _status.Text = "登录码已失效，请刷新。";
                }
            }
            catch (ApiException ex)
            {
                // A 404 means the server does not recognise the poll token, so polling stops,
                // unless a Refresh has loaded another code meanwhile. Other API errors are ignored
                // and retried on the next tick until the code expires.
                if (ex.StatusCode == 404 && pollToken == _pollToken)
                {
                    _timer.Stop();
                    _status.Text = "登录码无效，请刷新。";
                }
            }
            catch
            {
            }
            finally
            {
                // Cleared in every case, including the silently swallowed non-API exceptions, so
                // one failed request never blocks later ticks.
                _polling = false;
            }
        }
    }
}
