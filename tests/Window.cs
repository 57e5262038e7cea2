using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Opens the program's window through Checker.Main under the X display that xvfb-run gives the tests, and
// runs the test's steps once the window is up. Mono's Windows Forms posts the continuations of every window
// to the first UI thread of the process, so all the tests' windows open on that one thread, one at a time.
internal static class Window
{
    internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();

    static Window()
    {
        var thread = new Thread(() => { foreach (var open in windows.GetConsumingEnumerable()) open(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(Func<Form, Task> steps)
    {
        Exception failure = null;
        var closed = new ManualResetEventSlim();
        windows.Add(() =>
        {
            EventHandler idle = null;
            idle = async delegate
            {
                Application.Idle -= idle;
                var window = Application.OpenForms.OfType<Checker>().Single();
                try { await steps(window); }
                catch (Exception ex) { failure = ex; }
                window.Close();
            };
            Application.Idle += idle;
            try { typeof(Checker).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }); }
            catch (Exception ex) { failure = ex; }
            closed.Set();
        });
        Assert.True(closed.Wait(TimeSpan.FromMinutes(1)), "La ventana no se cerró.");
        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static T Get<T>(Form window, string field)
    {
        return (T)typeof(Checker).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    internal static Control[] All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child))).ToArray();
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 30000, "La ventana no llegó al estado esperado.");
            await Task.Delay(50);
        }
    }

    internal static async Task SignIn(Form window, string user, string password)
    {
        Get<TextBox>(window, "username").Text = user;
        Get<TextBox>(window, "password").Text = password;
        var status = Get<Label>(window, "status");
        status.Text = "";
        Get<Button>(window, "login").PerformClick();
        await Until(() => status.Visible && status.Text != "");
    }

    // Answers the next message box with the given button, and returns its text.
    internal static async Task<string> Answer(DialogResult answer)
    {
        Form box = null;
        await Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is Checker))) != null);
        var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.DialogResult = answer;
        await Until(() => !box.Visible);
        return text;
    }
}

// The web site's stand-in (stubs/WebSite.exe) on a free loopback port, which the program is pointed at.
public sealed class Site : IDisposable
{
    internal static readonly string Url;
    private static readonly int port;
    private Process process;

    static Site()
    {
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("CHECKER_WEB_URL", Url);
    }

    public Site()
    {
        Publish(null);
    }

    // Starts the stand-in anew, publishing the build in the given folder.
    internal void Publish(string folder)
    {
        Dispose();
        process = Process.Start(new ProcessStartInfo(Path.Combine(Window.Folder, "WebSite.exe"), port + (folder == null ? "" : " \"" + folder + "\""))
            { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.NotNull(process.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        if (process == null)
            return;
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        process = null;
    }
}

[CollectionDefinition("Ventana")]
public sealed class WindowCollection : ICollectionFixture<Site> { }
