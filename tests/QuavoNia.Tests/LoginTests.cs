/*
 * Drives the login paths of the GUI against the box server: email and password, the WeChat code,
 * the player centre and the token kept by TokenStore between starts. In the WeChat test, posting
 * the shown code to /api/box/wechat/message plays the part of the player. A listener started
 * inside that test stands in for a server whose code reply has no expires_in. Each test works on
 * the data of its own Box and checks the texts that the main form shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuavoNia.Tests
{
    public class LoginTests
    {
        // Fills the email dialog and presses 邮箱登录.
        private static void Submit(LoginForm login, string email, string password)
        {
            // Relies on the dialog's text boxes coming in this order: email first, then password.
            TextBox[] boxes = Gui.All(login).OfType<TextBox>().ToArray();
            boxes[0].Text = email;
            boxes[1].Text = password;
            Gui.Click(login, "邮箱登录");
        }

        [Fact]
        public void EmailLoginShowsTheMemberOrTheReason()
        {
            using (new Box())
            {
                List<string> errors = new List<string>();
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Gui.When(() => Gui.Open<LoginForm>() != null, () =>
                    {
                        LoginForm login = Gui.Open<LoginForm>();
                        // A blank email is expected to be refused before any request, with exactly
                        // one text ending in 。, which must be 请输入邮箱和密码。.
                        Submit(login, " ", "fenrovan123");
                        errors.Add(Gui.Texts(login).Single(t => t.EndsWith("。")));
                        // A wrong password makes the server answer 401 with 邮箱或密码错误。, and the
                        // dialog is expected to show that label.
                        Submit(login, "player@example.com", "wrong");
                        Gui.When(() => Gui.Find<Label>(login, "邮箱或密码错误。") != null, () =>
                        {
                            errors.Add("邮箱或密码错误。");
                            // The padded email still signs in, because the server trims it and
                            // compares it ignoring case.
                            Submit(login, " player@example.com ", "fenrovan123");
                        });
                    });
                    Gui.Click(form, "登录");
                    Assert.Contains("战神无双 · VIP3 黄金", Gui.Texts(form));
                    Assert.NotNull(Gui.Find<Button>(form, "退出"));
                    Assert.Contains("战神无双 · 会员ID #10086", Gui.Texts(form));
                    Assert.Contains("VIP3 黄金 · 余额 ¥128.5", Gui.Texts(form));
                });
                // The errors are in the order of the failed attempts, blank email first.
                Assert.Equal(new[] { "请输入邮箱和密码。", "邮箱或密码错误。" }, errors);
            }
        }

        [Fact]
        public void WechatLoginClosesLoggedInOnceTheCodeIsConfirmedAndSaysWhenItExpired()
        {
            using (Box box = new Box())
            {
                string code = null;
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    // The steps chain: once the login dialog is open its 微信登录 button is clicked,
                    // and the next step waits for a six-digit text in the WeChat form.
                    Gui.When(() => Gui.Open<LoginForm>() != null, () => Gui.Click(Gui.Open<LoginForm>(), "微信登录"));
                    Gui.When(() => Gui.Open<WechatLoginForm>() != null && Gui.Texts(Gui.Open<WechatLoginForm>()).Any(t => Regex.IsMatch(t, "^[0-9]{6}$")), () =>
                    {
                        // The server issues 100000 + n % 900000, always six digits from 100000 to
                        // 999999, so the pattern matches the code and nothing else.
                        code = Gui.Texts(Gui.Open<WechatLoginForm>()).First(t => Regex.IsMatch(t, "^[0-9]{6}$"));
                        using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
                        {
                            // This ties the code to the member's email; the form's next poll then
                            // gets confirmed and receives a token, and the login dialog is
                            // expected to have closed.
                            web.UploadString(box.Url + "/api/box/wechat/message", "{\"code\":\"" + code + "\",\"email\":\"player@example.com\"}");
                        }
                    });
                    Gui.Click(form, "登录");
                    Assert.Null(Gui.Open<LoginForm>());
                    Assert.Contains("战神无双 · VIP3 黄金", Gui.Texts(form));
                });
                Assert.NotNull(code);
                // A successful WeChat login must also store the token.
                Assert.NotNull(TokenStore.Load());

                // The server reads WechatSeconds each time it issues a code, so only codes issued
                // from here on expire after one second; polls then report expired.
                box.Server.WechatSeconds = 1;
                Gui.Run(() =>
                {
                    WechatLoginForm wechat = new WechatLoginForm(new ApiClient(box.Url));
                    wechat.Show();
                    Gui.Until(() => Gui.Find<Label>(wechat, "登录码已过期，请刷新。") != null);
                });

                // A code response that leaves out expires_in: the code is shown and polled.
                int polls = 0;
                // This listener answers /poll with pending and every other request with a code
                // that has no expires_in; counting polls shows the form keeps polling without one.
                using (HttpListener listener = new HttpListener())
                {
                    string url = "http://localhost:" + Box.FreePort();
                    listener.Prefixes.Add(url + "/");
                    listener.Start();
                    new Thread(() =>
                    {
                        try
                        {
                            while (true)
                            {
                                HttpListenerContext context = listener.GetContext();
                                bool poll = context.Request.Url.AbsolutePath.EndsWith("/poll");
                                if (poll) Interlocked.Increment(ref polls);
                                // qr_url points at the box server, so the QR image still loads.
                                byte[] body = Encoding.UTF8.GetBytes(poll ? "{\"status\":\"pending\"}" : "{\"code\":\"123456\",\"poll_token\":\"p\",\"qr_url\":\"" + box.Url + "/images/wechat-qr.png\"}");
                                context.Response.OutputStream.Write(body, 0, body.Length);
                                context.Response.Close();
                            }
                        }
                        catch { }
                    }) { IsBackground = true }.Start();
                    Gui.Run(() =>
                    {
                        WechatLoginForm wechat = new WechatLoginForm(new ApiClient(url));
                        wechat.Show();
                        Gui.Until(() => Gui.Find<Label>(wechat, "123456") != null);
                        Assert.NotNull(Gui.Find<Label>(wechat, "等待扫码并发送登录码..."));
                        Gui.Until(() => polls > 0);
                    });
                }
            }
        }

        [Fact]
        public void PlayerCentreShowsTheMemberRefreshesAndLogsOut()
        {
            using (Box box = new Box())
            {
                // The token is issued before the main form opens, and the form is expected to pick
                // it up and show 退出.
                string token = box.SignIn();
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Gui.Until(() => Gui.Find<Button>(form, "退出") != null);
                    Gui.Click(form, "玩家中心");
                    List<string> texts = Gui.Texts(form);
                    Assert.Contains("战神无双", texts);
                    // The player centre puts two spaces between label and value, unlike the
                    // header's · separated lines.
                    Assert.Contains("会员ID  #10086", texts);
                    Assert.Contains("VIP3 黄金", texts);
                    Assert.Contains("余额  ¥128.5", texts);

                    // The server reads members.json on every lookup, so the new balance is served
                    // without a restart; 300 is expected as ¥300, with no decimals.
                    box.Edit<object[]>("members.json", members => ((Dictionary<string, object>)members[0])["balance_yuan"] = 300);
                    Gui.Click(form, "刷新");
                    Gui.Until(() => Gui.Find<Label>(form, "余额  ¥300") != null);

                    Gui.Click(form, "退出登录");
                    Gui.Until(() => Gui.Find<Label>(form, "登录后同步会员ID、VIP、月卡、储值和角色数据。") != null);
                    Assert.Contains("游客", Gui.Texts(form));
                });
                // After logging out the server drops the token, so /api/box/me answers 401; Wait
                // wraps the failure in AggregateException, which is unwrapped here.
                ApiException ex = Assert.Throws<ApiException>(() =>
                {
                    try { new ApiClient(box.Url) { Token = token }.MeAsync().Wait(); }
                    catch (System.AggregateException e) { throw e.InnerException; }
                });
                Assert.Equal(401, ex.StatusCode);
            }
        }

        [Fact]
        public void LoginIsKeptBetweenStartsUntilTheServerDropsItOrTheMemberLogsOut()
        {
            using (Box box = new Box())
            {
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Gui.When(() => Gui.Open<LoginForm>() != null, () => Submit(Gui.Open<LoginForm>(), "guest@example.com", "guest 2026"));
                    Gui.Click(form, "登录");
                    Assert.Contains("新手玩家 · VIP1 青铜", Gui.Texts(form));
                    // The second form is expected to show the member again from the stored token,
                    // with no new login.
                    form.Close();

                    form = Gui.ShowMain();
                    Gui.Until(() => Gui.Find<Label>(form, "新手玩家 · VIP1 青铜") != null);
                    Gui.Click(form, "退出");
                    Gui.Until(() => Gui.Find<Label>(form, "游客") != null);
                });
                // Logging out must also delete the stored token.
                Assert.Null(TokenStore.Load());

                // The server has no session for this token, so /api/box/me answers 401, and the
                // program is expected to clear the stored token and stay a guest.
                TokenStore.Save("a-token-the-server-never-issued");
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Gui.Until(() => TokenStore.Load() == null);
                    Assert.Contains("游客", Gui.Texts(form));
                    Assert.NotNull(Gui.Find<Button>(form, "登录"));
                });
            }
        }
    }
}
