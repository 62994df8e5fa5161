using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavoNia.Tests
{
    // Runs the tests' Windows Forms work on one STA thread with a Windows Forms synchronization
    // context, as the program's own UI thread runs it.
    internal static class Gui
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static Exception _failure;
        // Why the thread could not start Windows Forms (no display, say): Run reports it, since the
        // test host drops an exception that ends a thread, and Run would wait for that thread forever.
        private static Exception _noWindowsForms;

        // libgdiplus opens the display and closes it again as it starts; Xvfb resets once its last
        // client has left, and refuses Windows Forms' own connection if it comes during the reset.
        // A connection held open for the whole run keeps the server from resetting.
        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);
        private static readonly IntPtr KeptDisplay = XOpenDisplay(IntPtr.Zero);

        // Mono hands a URL that the program opens to Process.Start as a program name looked up on
        // PATH; a script at that name, in a folder first on PATH, writes the URL down instead.
        private static readonly string Bin = Path.Combine(Path.GetTempPath(), "quavonia-bin-" + Guid.NewGuid().ToString("N"));
        public static readonly string OpenedLog = Path.Combine(Bin, "opened.log");

        public static void ExpectOpen(string url)
        {
            string script = Path.Combine(Bin, url.Replace("://", ":/"));
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            File.WriteAllText(script, "#!/bin/sh\necho \"$0\" >> '" + OpenedLog + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        }

        static Gui()
        {
            Directory.CreateDirectory(Bin);
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            Thread thread = new Thread(() =>
            {
                try { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }
                catch (Exception ex) { _noWindowsForms = ex; }
                foreach (Action action in Work.GetConsumingEnumerable()) action();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    _failure = null;
                    try
                    {
                        if (_noWindowsForms != null) throw new InvalidOperationException("Windows Forms did not start", _noWindowsForms);
                        body();
                    }
                    catch (Exception ex) { error = ex; }
                    try { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose(); }
                    catch (Exception ex) { error = error ?? ex; }
                    done.Set();
                });
                done.Wait();
            }
            error = error ?? _failure;
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // Pumps the message loop until the condition holds.
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (_failure != null) ExceptionDispatchInfo.Capture(_failure).Throw();
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // Acts once the condition holds, from a timer, so it also reaches a modal dialog's own loop.
        public static void When(Func<bool> condition, Action act)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                try
                {
                    if (!condition()) return;
                    timer.Dispose();
                    act();
                }
                catch (Exception ex)
                {
                    timer.Dispose();
                    _failure = _failure ?? ex;
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) form.Close();
                }
            };
            timer.Start();
        }

        public static T Open<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        }

        // The open message box (Mono shows it as a form of its own) and its text.
        public static Form MessageBox()
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
        }

        // Once a message box opens, notes its text and closes it.
        public static void CloseMessageBox(List<string> texts)
        {
            When(() => MessageBox() != null, () =>
            {
                texts.Add(MessageBox().Text);
                MessageBox().Close();
            });
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control grandchild in All(child)) yield return grandchild;
            }
        }

        public static List<string> Texts(Control root)
        {
            return All(root).Where(c => c.Visible && !string.IsNullOrEmpty(c.Text)).Select(c => c.Text).ToList();
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All(root).OfType<T>().FirstOrDefault(c => c.Visible && c.Text == text);
        }

        public static void Click(Control root, string text)
        {
            Button button = Find<Button>(root, text);
            Assert.True(button != null, "no button " + text + " in " + string.Join(" | ", Texts(root)));
            button.PerformClick();
        }

        // A main window as Program opens it, shown and with its home page loaded.
        public static MainForm ShowMain()
        {
            MainForm form = new MainForm();
            form.Show();
            Until(() => Texts(form).Any(t => t.StartsWith("公告")));
            return form;
        }
    }

    // The box-server replacement on a free port, with a copy of its data that a test may edit,
    // and fenrovan-box.ini pointing at it; no saved login.
    internal sealed class Box : IDisposable
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public readonly string Url;
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "quavonia-data-" + Guid.NewGuid().ToString("N"));
        public readonly BoxServer.Server Server;

        public Box()
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = DataDir + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            int port = FreePort();
            Url = "http://localhost:" + port;
            Server = new BoxServer.Server(DataDir, port);
            Server.Start();
            AppConfig.SaveApiBase(Url);
            TokenStore.Clear();
        }

        public void Edit<T>(string name, Action<T> edit)
        {
            string path = Path.Combine(DataDir, name);
            T data = (T)Json.DeserializeObject(File.ReadAllText(path));
            edit(data);
            File.WriteAllText(path, Json.Serialize(data));
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Signs the first member in through the server and saves the token, as a past login left it.
        public string SignIn()
        {
            string token = JsonHelp.Str(new ApiClient(Url).LoginAsync("player@example.com", "fenrovan123").Result, "token");
            TokenStore.Save(token);
            return token;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
