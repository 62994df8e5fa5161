using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuavoNia
{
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

            AcceptButton = save;
            CancelButton = cancel;
        }
    }

    internal sealed class LauncherProgress
    {
        public int Percent;
        public long Received;
        public long Total;
        public bool Completed;
    }

    internal static class GameLauncher
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        public static async Task LaunchAsync(string gameName, string launcherUrl, string launcherMd5, IProgress<LauncherProgress> progress, CancellationToken token)
        {
            if (string.IsNullOrEmpty(launcherUrl))
            {
                throw new Exception("该游戏还没有配置登陆器下载地址。");
            }

            if (!launcherUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !launcherUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Report(progress, 100, 0, 0, true);
                Process.Start(new ProcessStartInfo(launcherUrl) { UseShellExecute = true });
                return;
            }

            string directory = GameDirectory();
            Directory.CreateDirectory(directory);
            string safeName = SafeName(gameName);
            if (string.IsNullOrEmpty(safeName)) safeName = "game";

            string localPath = Path.Combine(directory, safeName + ".exe");
            string expectedMd5 = (launcherMd5 ?? "").Trim().ToLowerInvariant();
            if (File.Exists(localPath) && expectedMd5.Length == 32 && Md5File(localPath) == expectedMd5)
            {
                Report(progress, 100, 0, 0, true);
                Start(localPath, directory);
                return;
            }

            string tempPath = localPath + ".download";

            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(launcherUrl, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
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

                            int percent = total > 0 ? (int)Math.Min(99, received * 100 / total) : 0;
                            Report(progress, percent, received, total, false);
                        }
                    }
                }

                token.ThrowIfCancellationRequested();
                string actualMd5 = Md5File(tempPath);
                if (expectedMd5.Length == 32 && actualMd5 != expectedMd5)
                {
                    throw new Exception("启动器 MD5 校验失败。\r\n后台 MD5：" + expectedMd5 + "\r\n实际 MD5：" + actualMd5);
                }

                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(tempPath, localPath);
                Report(progress, 100, 0, 0, true);
                Start(localPath, directory);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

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

        private static void Start(string path, string workingDirectory)
        {
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = workingDirectory
            });
        }

        private static string SafeName(string value)
        {
            StringBuilder builder = new StringBuilder();
            string text = value ?? "";
            foreach (char ch in text)
            {
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        private static string Md5File(string path)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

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
            _cancel.Click += delegate(object sender, EventArgs e)
            {
                _cts.Cancel();
                _cancel.Enabled = false;
                _cancel.Text = "取消中...";
            };
            Controls.Add(_cancel);
        }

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

        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024L) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }
    }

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
            if (!IsHandleCreated) return;
            ShowScrollBar(Handle, 0, false);
            ShowScrollBar(Handle, 1, false);
        }
    }

    internal sealed class WheelScrollFilter : IMessageFilter
    {
        private readonly MainForm _form;
        public WheelScrollFilter(MainForm form) { _form = form; }
        public bool PreFilterMessage(ref Message m) { return _form.HandleMouseWheel(ref m); }
    }
}
