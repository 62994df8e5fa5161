/*
 * Checks the home page, the games grid, the welfare page and the hero slides, using texts, enabled
 * states, positions and pixels. Most tests first change home.json or members.json through box.Edit
 * and then open a new main form. The server reads these files again on every request, so each new
 * form sees the change. TopIn and Pixel turn layout and drawing into numbers the asserts can
 * compare.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuavoNia.Tests
{
    public class PagesTests
    {
        [Fact]
        public void HomePageShowsTheServersSettingsSidePanelAndCards()
        {
            using (Box box = new Box())
            {
                // Removing the games flag is expected to leave 精品版本 shown, while welfare set to
                // false hides 福利中心.
                box.Edit<Dictionary<string, object>>("home.json", home =>
                {
                    Dictionary<string, object> settings = (Dictionary<string, object>)home["settings"];
                    settings["title"] = "烈焰盒子";
                    settings["subtitle"] = "BOX TEST";
                    settings["notice"] = "今晚开区";
                    settings["side_title"] = "推荐";
                    settings["new_title"] = "新服";
                    settings["latest_title"] = "最新";
                    ((Dictionary<string, object>)settings["nav"]).Remove("games");
                    ((Dictionary<string, object>)settings["nav"])["welfare"] = false;
                });
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    List<string> texts = Gui.Texts(form);
                    // The window title is the configured title followed by · 游戏盒子.
                    Assert.Equal("烈焰盒子 · 游戏盒子", form.Text);
                    Assert.Contains("烈焰盒子", texts);
                    Assert.Contains("BOX TEST", texts);
                    // The notice is shown after 公告 and two spaces.
                    Assert.Contains("公告  今晚开区", texts);
                    Assert.Contains("新服", texts);
                    Assert.Contains("最新", texts);

                    Assert.Null(Gui.Find<Button>(form, "福利中心"));
                    // Nav buttons are 96 apart from x = 260, so with 福利中心 gone 精品版本 sits at 356
                    // and 玩家中心 moves up to 452.
                    Assert.Equal(260 + 96, Gui.Find<Button>(form, "精品版本").Left);
                    Assert.Equal(260 + 2 * 96, Gui.Find<Button>(form, "玩家中心").Left);

                    Control side = Gui.Find<Label>(form, "推荐").Parent;
                    // Bold labels longer than two characters pick the game names out of the side
                    // panel and leave out short bold labels.
                    Assert.Equal(new[] { "烈焰之城", "龙城霸业", "战神归来", "热血复古" },
                        Gui.All(side).OfType<Label>().Where(l => l.Font.Bold && l.Text.Length > 2).Select(l => l.Text));
                    Assert.Contains("进入游戏", Gui.Texts(side));
                    Assert.NotNull(Gui.Find<Button>(side, "查看全部游戏"));

                    Control serverCard = Gui.Find<Label>(form, "龙城29区").Parent;
                    Assert.Contains("12-16 19:00 开区", Gui.Texts(serverCard));
                    // A server card with no launcher is expected to show a disabled 未配置 button.
                    Assert.False(Gui.Find<Button>(serverCard, "未配置").Enabled);
                    Assert.Equal(3, Gui.All(serverCard.Parent).OfType<Label>().Count(l => l.Text == "新服"));
                    Control latestCard = Gui.Find<Label>(form, "三职业平衡").Parent;
                    Assert.True(Gui.Find<Button>(latestCard, "启动游戏").Enabled);
                    Assert.Equal(4, latestCard.Parent.Controls.Count);
                    // The latest list is expected to hold four controls, one of them showing 28
                    // 个区服.
                    Assert.Contains("28 个区服", Gui.Texts(latestCard.Parent));
                });

                box.Edit<Dictionary<string, object>>("home.json", home =>
                {
                    // The server makes logo_url absolute from the request's host, because it
                    // starts with / and is one of its image keys, so the client can load it.
                    home["side_items"] = new object[0];
                    ((Dictionary<string, object>)home["settings"])["logo_url"] = "/images/cover.png";
                });
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Control header = Gui.Find<Button>(form, "游戏首页").Parent;
                    Gui.Until(() => Gui.All(header).OfType<PictureBox>().Any(p => p.Visible && p.Image != null));
                    // Once the logo shows, the header no longer shows the title and subtitle.
                    Assert.DoesNotContain("烈焰盒子", Gui.Texts(header));
                    Assert.DoesNotContain("BOX TEST", Gui.Texts(header));

                    // The side panel is built once the logo has loaded.
                    Control sidePanel = Gui.Find<Label>(form, "推荐").Parent;
                    Gui.Until(() => Gui.Texts(sidePanel).Contains("冰雪王座"));
                    List<string> side = Gui.Texts(sidePanel);
                    // side_items is now empty, so the panel is expected to list games instead:
                    // after its title comes rank 1, 烈焰之城, its players with a thousands separator,
                    // then 开玩.
                    Assert.Equal(new[] { "1", "烈焰之城", "12,860 人在玩", "开玩" }, side.Skip(1).Take(4));
                    Assert.Contains("6 个区服", side);
                });
            }
        }

        [Fact]
        public void HomePageStartsBelowTheHeaderAndScrollsWithTheWheelDownToTheLastCards()
        {
            using (new Box())
            {
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Control header = Gui.Find<Button>(form, "游戏首页").Parent;
                    Label sideTitle = Gui.Find<Label>(form, "人气好服榜");
                    // Both sides are in the form's client coordinates, so the side title must
                    // start at or below the header's bottom edge.
                    Assert.True(TopIn(form, sideTitle) >= header.Bottom, "side title at " + TopIn(form, sideTitle) + ", header ends at " + header.Bottom);

                    HiddenScrollPanel content = Gui.All(form).OfType<HiddenScrollPanel>().Single();
                    // The cursor is put at the middle of the part of the scroll panel that is on
                    // the primary screen.
                    Rectangle visible = Rectangle.Intersect(content.RectangleToScreen(content.ClientRectangle), Screen.PrimaryScreen.Bounds);
                    Cursor.Position = new Point(visible.X + visible.Width / 2, visible.Y + visible.Height / 2);
                    // 0x020A is WM_MOUSEWHEEL; the delta sits in the high word of wParam, and -120
                    // is one notch toward the user, that is, a scroll down.
                    Message wheelDown = Message.Create(content.Handle, 0x020A, new IntPtr(-120 << 16), IntPtr.Zero);
                    int top = TopIn(form, sideTitle);
                    // A true result means the home page took the wheel and its content moved up.
                    Assert.True(form.HandleMouseWheel(ref wheelDown));
                    Assert.True(TopIn(form, sideTitle) < top);
                    for (int i = 0; i < 20; i++) form.HandleMouseWheel(ref wheelDown);
                    Button last = Gui.Find<Button>(Gui.Find<Label>(form, "冰雪单职业").Parent, "启动游戏");
                    int lastTop = TopIn(content, last);
                    // After 20 more notches the last card's button must lie wholly inside the
                    // panel, so scrolling reaches the end without overshooting it.
                    Assert.True(lastTop >= 0 && lastTop + last.Height <= content.ClientSize.Height, "button at " + lastTop + " in " + content.ClientSize.Height);

                    Gui.Click(form, "精品版本");
                    // On the games page the same message is expected to be left unhandled.
                    Assert.False(form.HandleMouseWheel(ref wheelDown));
                });
            }
        }

        // A control's top in the client coordinates of a control that holds it.
        private static int TopIn(Control holder, Control control)
        {
            int top = 0;
            // The holder must be an ancestor of the control, or the walk reaches a null parent and
            // throws.
            for (Control c = control; c != holder; c = c.Parent) top += c.Top;
            return top;
        }

        [Fact]
        public void GamesPageShowsACardForEveryGame()
        {
            using (new Box())
            {
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Gui.Click(form, "精品版本");
                    // The label's parent is a card and the card's parent is the grid, so the six
                    // controls are the six game cards.
                    Control grid = Gui.Find<Label>(form, "王者传说").Parent.Parent;
                    Assert.Equal(6, grid.Controls.Count);
                    Assert.Contains("36 个区服 · 12,860 人在玩", Gui.Texts(grid));
                    Assert.Contains("6 个区服", Gui.Texts(grid));
                    Assert.False(Gui.Find<Button>(Gui.Find<Label>(grid, "龙城霸业").Parent, "未配置启动器").Enabled);
                    // Every card but 龙城霸业, which has no launcher, is expected to have an enabled
                    // 启动游戏 button.
                    Assert.Equal(5, Gui.All(grid).OfType<Button>().Count(b => b.Text == "启动游戏" && b.Enabled));
                });
            }
        }

        [Fact]
        public void WelfarePageShowsVipLevelsMonthCardsAndTheMember()
        {
            using (Box box = new Box())
            {
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Gui.Click(form, "福利中心");
                    List<string> texts = Gui.Texts(form);
                    Assert.Contains("VIP2 白银", texts);
                    Assert.Contains("累计充值 ¥2000", texts);
                    Assert.Contains("经验加成 10%，回收加成 5%", texts);
                    Assert.Contains("¥98 / 30 天", texts);
                    Assert.Contains("每天领取 100 积分", texts);
                    Assert.Contains("附赠至尊称号与专属坐骑", texts);
                    // A guest sees no balance anywhere on the welfare page.
                    Assert.DoesNotContain(texts, t => t.Contains("余额"));
                });

                // Signing in first makes the next form show the member's line on the welfare page.
                box.SignIn();
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    Gui.Until(() => Gui.Find<Button>(form, "退出") != null);
                    Gui.Click(form, "福利中心");
                    Assert.Contains("战神无双 · VIP3 黄金 · 余额 ¥128.5", Gui.Texts(form));
                });
            }
        }

        [Fact]
        public void HeroShowsTheSlidesInTurnAndItsButtonOpensTheTarget()
        {
            using (Box box = new Box())
            {
                // The expected URL is registered before the run; the asserts then read the URL
                // logged when the hero's button is clicked.
                Gui.ExpectOpen(box.Url + "/games/longcheng");
                Gui.Run(() =>
                {
                    MainForm form = Gui.ShowMain();
                    HeroControl hero = Gui.All(form).OfType<HeroControl>().Single();
                    Assert.Equal("烈焰之城 今晚开区", hero.Current.Title);
                    // Each slide is told apart by the colour Pixel samples, 120,40,30 for the
                    // first and 30,60,120 for the second.
                    Gui.Until(() => Pixel(hero) == Color.FromArgb(120, 40, 30));
                    Assert.Equal("立即开玩", hero.Controls[0].Text);

                    Gui.Until(() => hero.Current.Title == "龙城霸业 全新赛季", 10);
                    Gui.Until(() => Pixel(hero) == Color.FromArgb(30, 60, 120));
                    Gui.Click(hero, "了解详情");
                    Gui.Until(() => File.Exists(Gui.OpenedLog));
                });
                // The logged line must end with / followed by the target URL.
                Assert.EndsWith("/" + box.Url + "/games/longcheng", File.ReadAllText(Gui.OpenedLog).Trim());
            }
        }

        private static Color Pixel(Control control)
        {
            // Draws the control into a bitmap and reads the pixel at its horizontal middle, 10 px
            // from the top.
            using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
                return bitmap.GetPixel(control.Width / 2, 10);
            }
        }
    }
}
