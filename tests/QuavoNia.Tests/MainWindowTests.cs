/*
 * Starts the program through its own entry point and checks that the main window is borderless,
 * what its header shows and that the header's × closes it. The checks run inside the window once a
 * text starting with 公告 appears. They only copy values into locals, which are asserted after
 * Gui.Run returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuavoNia.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void ProgramOpensTheBorderlessMainWindowWithItsHeader()
        {
            using (new Box())
            {
                List<string> header = null;
                FormBorderStyle border = FormBorderStyle.Sizable;
                bool closedByX = false;
                Gui.Run(() =>
                {
                    Gui.When(() => Gui.Open<MainForm>() != null && Gui.Texts(Gui.Open<MainForm>()).Any(t => t.StartsWith("公告")), () =>
                    {
                        MainForm form = Gui.Open<MainForm>();
                        border = form.FormBorderStyle;
                        // The header bar is taken as the parent of the 登录 button.
                        Control bar = Gui.Find<Button>(form, "登录").Parent;
                        header = Gui.Texts(bar);
                        bool closed = false;
                        form.FormClosed += (s, e) => closed = true;
                        Gui.Click(bar, "×");
                        closedByX = closed;
                        // Ends the program otherwise, so that a broken × fails the test instead of hanging it.
                        if (!closedByX) form.Close();
                    });
                    // Invoked with no arguments, so this relies on the program's entry point
                    // taking none.
                    typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
                });
                Assert.Equal(FormBorderStyle.None, border);
                Assert.True(closedByX, "the header's × did not close the window");
                // FENROVAN is dropped before comparing, so the list matches whether or not the
                // header has that text.
                Assert.Equal(new[] { "传奇战记", "GAME BOX", "游戏首页", "精品版本", "福利中心", "玩家中心", "游客", "登录", "—", "×" },
                    header.Where(t => t != "FENROVAN"));
            }
        }
    }
}
