/*
 * Checks that when the saved API base points at a port nothing answers on, MainForm opens a
 * ServerConfigForm prompt during startup, which is why each prompt handler is registered before
 * the form is shown. The first test checks how typed addresses are normalised, that an empty
 * address is rejected, and that a working address is saved and loaded. The second test checks that
 * cancelling, or saving another dead address, leaves the failure text on the form, shows one
 * message box, and opens the prompt only once per form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuavoNia.Tests
{
    public class ServerAddressTests
    {
        private const string Failure = "无法连接盒子服务器，请检查 fenrovan-box.ini 的 ApiBase。";

        [Fact]
        public void UnreachableServerAsksForAnAddressThatIsSavedAndLoaded()
        {
            using (Box box = new Box())
            {
                // A free port makes the first connection fail, so the prompt is sure to appear.
                AppConfig.SaveApiBase("http://localhost:" + Box.FreePort());
                List<string> seen = new List<string>();
                Gui.Run(() =>
                {
                    Gui.When(() => Gui.Open<ServerConfigForm>() != null, () =>
                    {
                        ServerConfigForm prompt = Gui.Open<ServerConfigForm>();
                        TextBox address = Gui.All(prompt).OfType<TextBox>().Single();
                        address.Text = " example.com/ ";
                        seen.Add(prompt.ApiBase);
                        address.Text = "";
                        // An empty address must raise a message box whose caption is recorded
                        // here, and the prompt must stay open.
                        Gui.CloseMessageBox(seen);
                        Gui.Click(prompt, "保存并连接");
                        seen.Add(prompt.Visible ? "still open" : "closed");
                        // The trailing slash is stripped before saving, so the stored value equals
                        // box.Url.
                        address.Text = box.Url + "/";
                        Gui.Click(prompt, "保存并连接");
                    });
                    MainForm form = new MainForm();
                    form.Show();
                    Gui.Until(() => Gui.Texts(form).Contains("公告  " + "新区「烈焰之城」今晚 20:00 开放，登录盒子领取开服礼包。"));
                });
                Assert.Equal(new[] { "https://example.com", "提示", "still open" }, seen);
                Assert.Equal(box.Url, AppConfig.LoadApiBase());
            }
        }

        [Fact]
        public void CancelOrAnotherFailureLeavesTheMessageNamingTheIniAndAsksOnlyOnce()
        {
            string dead = "http://localhost:" + Box.FreePort();
            AppConfig.SaveApiBase(dead);
            int prompts = 0;
            List<string> boxes = new List<string>();
            Gui.Run(() =>
            {
                Gui.When(() => Gui.Open<ServerConfigForm>() != null, () =>
                {
                    prompts++;
                    Gui.Click(Gui.Open<ServerConfigForm>(), "取消");
                });
                Gui.CloseMessageBox(boxes);
                MainForm form = new MainForm();
                form.Show();
                Gui.Until(() => Gui.Texts(form).Contains(Failure) && boxes.Count == 1);
                // The four navigation buttons must still sit at four different Left positions
                // after a failure.
                Assert.Equal(4, new[] { "游戏首页", "精品版本", "福利中心", "玩家中心" }.Select(t => Gui.Find<Button>(form, t).Left).Distinct().Count());
                form.Close();

                Gui.When(() => Gui.Open<ServerConfigForm>() != null, () =>
                {
                    prompts++;
                    Gui.All(Gui.Open<ServerConfigForm>()).OfType<TextBox>().Single().Text = dead + "/";
                    Gui.Click(Gui.Open<ServerConfigForm>(), "保存并连接");
                });
                Gui.CloseMessageBox(boxes);
                form = new MainForm();
                form.Show();
                Gui.Until(() => Gui.Texts(form).Contains(Failure) && boxes.Count == 2);
            });
            // Two forms produced exactly two prompts, so a failure after saving does not ask
            // again.
            Assert.Equal(2, prompts);
            Assert.Equal(new[] { "连接失败", "连接失败" }, boxes);
            Assert.Equal(dead, AppConfig.LoadApiBase());
        }
    }
}
