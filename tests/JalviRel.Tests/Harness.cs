using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviRel.Tests
{
    // A site on 127.0.0.1 that records the paths asked for: "/" links to "two" in a new window and
    // to a file: address, "/two" is a page and the rest is 404.
    internal sealed class Site : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentQueue<string> Paths = new ConcurrentQueue<string>();
        public readonly string Root;

        public Site()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Root);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    string path = context.Request.Url.AbsolutePath;
                    Paths.Enqueue(path);
                    byte[] page = Encoding.UTF8.GetBytes(path == "/" ? "<title>Один</title><a href=\"two\" target=\"_blank\">Два</a> <a href=\"file:///etc/hostname\">Файл</a>" : "<title>Два</title>");
                    context.Response.StatusCode = path == "/" || path == "/two" ? 200 : 404;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() { listener.Close(); }
    }

    internal static class Harness
    {
        // The tests' one UI thread: the runtime's WinForms await continuations keep to the first
        // thread that made a control.
        private static readonly Lazy<Control> Ui = new Lazy<Control>(() =>
        {
            var ready = new TaskCompletionSource<Control>();
            var thread = new Thread(() =>
            {
                var host = new Control();
                host.CreateControl();
                ready.SetResult(host);
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return ready.Task.Result;
        });

        public static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalvirel-" + Guid.NewGuid())).FullName; }

        // JalviRel.exe under Mono, its per-user folder under dataHome.
        public static Process Start(string arguments, string dataHome)
        {
            var info = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Program).Assembly.CodeBase).LocalPath + "\" " + arguments) { UseShellExecute = false };
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(info);
        }

        public static string Smoke(string folder)
        {
            using (Process process = Start("--smoke \"" + folder + "\"", folder)) Assert.True(process.WaitForExit(60000));
            return File.ReadAllText(Path.Combine(folder, "result.txt"));
        }

        // Opens the form on a site's "/" as Main does, with a new per-user folder, and runs body on
        // the UI thread once the page has loaded.
        public static void Browse(Func<Site, BrowserForm, WebView2, Task> body)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
            var done = new TaskCompletionSource<bool>();
            using (var site = new Site())
            {
                Ui.Value.BeginInvoke(new Action(() =>
                {
                    var form = new BrowserForm(site.Root, null);
                    var web = form.Controls.OfType<WebView2>().Single();
                    form.Shown += async delegate
                    {
                        try
                        {
                            await Until(() => web.Source != null);
                            await body(site, form, web);
                            done.SetResult(true);
                        }
                        catch (Exception ex) { done.SetException(ex); }
                        form.Close();
                    };
                    form.Show();
                }));
                Assert.Equal(0, Task.WaitAny(new Task[] { done.Task }, 60000));
            }
            done.Task.GetAwaiter().GetResult();
        }

        public static async Task Until(Func<bool> condition)
        {
            for (int wait = 0; !condition(); wait += 50) await (wait < 20000 ? Task.Delay(50) : Task.FromException(new TimeoutException()));
        }

        public static Panel Toolbar(Form form) { return form.Controls.OfType<Panel>().Single(); }

        public static TextBox Address(Form form) { return (TextBox)Toolbar(form).Controls[0].Controls.OfType<AddressSurface>().Single().Controls[0]; }

        public static BrowserIcon Button(Form form, string name) { return Toolbar(form).Controls[0].Controls.OfType<BrowserIcon>().Single(icon => icon.AccessibleName == name); }

        public static void Press(Form form, Keys keys)
        {
            typeof(BrowserForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new Message(), keys });
        }

        public static void Click(WebView2 web, string text)
        {
            var page = web.Controls.OfType<LinkLabel>().Single();
            var link = page.Links.Cast<LinkLabel.Link>().Single(item => page.Text.Substring(item.Start, item.Length) == text);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new LinkLabelLinkClickedEventArgs(link) });
        }

        // The text of the message box that action shows; the box is closed.
        public static string Dialog(Action action)
        {
            string text = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true })
            {
                // The runtime's message box form keeps its text in a field.
                timer.Tick += delegate
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    text = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(field => field.GetValue(box)).OfType<string>().First();
                    box.Close();
                };
                action();
            }
            return text;
        }
    }
}
