/*
 * Drives game launching against the box server and checks that no partial or failed launcher file
 * is left in GameDir. Starting from an emptied GameDir, the first test starts a launcher twice,
 * with the server disposed before the second start. Launcher-started.log, which Started reads, is
 * expected to gain one line per start. The dialog test runs DownloadProgressForm alone, while the
 * last test calls GameLauncher.LaunchAsync directly for a wrong MD5, a missing file and a
 * cancelled download.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuavoNia.Tests
{
    public class LaunchTests
    {
        /// <summary>
        /// Shared by every test here; only the first test deletes it, so the last test's file check
        /// also sees what earlier runs left.
        /// </summary>
        private static readonly string GameDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");

        private static string[] Started()
        {
            string log = Path.Combine(GameDir, "launcher-started.log");
            // A missing log counts as no starts, so waits on the length work before the first
            // launch.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        [Fact]
        public void StartGameDownloadsChecksAndStartsTheLauncherThenStartsItAgainWithoutDownloading()
        {
            // Without this, a launcher kept from an earlier run could be started without any
            // download.
            if (Directory.Exists(GameDir)) Directory.Delete(GameDir, true);
            using (Box box = new Box())
            {
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    // The button is looked up inside the card that holds the 烈焰37区 label, so other
                    // cards' 启动游戏 buttons are not clicked.
                    Button start = Gui.Find<Button>(Gui.Find<Label>(form, "烈焰37区").Parent, "启动游戏");
                    start.PerformClick();
                    Gui.Until(() => Gui.Texts(form).Contains("已启动 烈焰之城 登陆器。"));
                    Gui.Until(() => Started().Length == 1);

                    // Disposing closes the server's listener, so the second start can only succeed
                    // with the file already downloaded.
                    box.Server.Dispose();
                    start.PerformClick();
                    Gui.Until(() => Started().Length == 2);
                    Assert.Contains("已启动 烈焰之城 登陆器。", Gui.Texts(form));
                });
                // Both starts are expected to run the same file, named after the game.
                Assert.Equal(new[] { "烈焰之城.exe", "烈焰之城.exe" }, Started());
                Assert.Empty(Directory.GetFiles(GameDir, "*.download"));
            }
        }

        [Fact]
        public void ProgressDialogShowsPercentSizesCompletionAndCancels()
        {
            Gui.Run(() =>
            {
                DownloadProgressForm dialog = new DownloadProgressForm("烈焰之城");
                dialog.Show();
                // 2048 and 5120 bytes are expected as 2.0 KB and 5.0 KB, so sizes are divided by
                // 1024 and shown with one decimal.
                dialog.UpdateProgress(new LauncherProgress { Percent = 40, Received = 2048, Total = 5120 });
                Assert.Contains("40%", Gui.Texts(dialog));
                Assert.Contains("2.0 KB / 5.0 KB", Gui.Texts(dialog));

                // A Total of -1 stands for an unknown length: only the received size is expected
                // (1536 / 1024 = 1.5 KB), along with 下载中 in place of a percentage.
                dialog.UpdateProgress(new LauncherProgress { Received = 1536, Total = -1 });
                Assert.Contains("下载中", Gui.Texts(dialog));
                Assert.Contains("1.5 KB", Gui.Texts(dialog));

                Gui.Click(dialog, "取消");
                Assert.True(dialog.Token.IsCancellationRequested);
                Assert.Contains("取消中...", Gui.Texts(dialog));

                // Completion is marked after a cancel request and still has to show 100%.
                dialog.MarkCompleted();
                Assert.Contains("100%", Gui.Texts(dialog));
                Assert.Contains("下载完成，正在启动登录器...", Gui.Texts(dialog));
            });
        }

        [Fact]
        public async Task LauncherThatFailsItsCheckOrItsDownloadLeavesNoFileBehind()
        {
            using (Box box = new Box())
            {
                string url = box.Url + "/downloads/launcher.exe";
                string actual;
                using (MD5 md5 = MD5.Create())
                {
                    // The reference hash is the lowercase hex MD5 of the served file, the same
                    // form the server puts in launcher_md5.
                    actual = string.Concat(md5.ComputeHash(File.ReadAllBytes(Path.Combine(box.DataDir, "downloads", "launcher.exe"))).Select(b => b.ToString("x2")));
                }
                string wrong = new string('0', 32);
                Exception ex = await Assert.ThrowsAsync<Exception>(() => GameLauncher.LaunchAsync("校验失败", url, wrong.ToUpperInvariant(), null, CancellationToken.None));
                // The error text carries both hashes on separate lines joined by \r\n, with the
                // configured value first.
                Assert.Equal("启动器 MD5 校验失败。\r\n后台 MD5：" + wrong + "\r\n实际 MD5：" + actual, ex.Message);

                // The server answers 404 for a file it does not have, and that is expected to
                // surface as HttpRequestException.
                await Assert.ThrowsAsync<HttpRequestException>(() => GameLauncher.LaunchAsync("下载失败", box.Url + "/downloads/missing.exe", "", null, CancellationToken.None));

                CancellationTokenSource cts = new CancellationTokenSource();
                // CancelOnReport cancels at the first progress report, so the download is stopped
                // part way; ThrowsAnyAsync also accepts TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => GameLauncher.LaunchAsync("取消下载", url, "", new CancelOnReport(cts), cts.Token));

                // The game names given to the three failed calls must not appear in any file name,
                // and no .download file may remain.
                Assert.DoesNotContain(Directory.GetFiles(GameDir), f => f.EndsWith(".download") || f.Contains("校验失败") || f.Contains("下载失败") || f.Contains("取消下载"));
            }
        }

        /// <summary>
        /// Progress sink that cancels its token source on every report it gets.
        /// </summary>
        private sealed class CancelOnReport : IProgress<LauncherProgress>
        {
            private readonly CancellationTokenSource _cts;
            public CancelOnReport(CancellationTokenSource cts) { _cts = cts; }
            public void Report(LauncherProgress value) { _cts.Cancel(); }
        }
    }
}
