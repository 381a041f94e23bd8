using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using fenvaTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fenvaTia.Tests
{
    /// <summary>
    /// Drives the wizard's windows from a test: starts it on a given step, pumps the message loop,
    /// finds controls, and closes and records the message boxes the installer shows.
    /// </summary>
    internal static class TestUi
    {
        public static readonly string RegistryCopy = Path.Combine(Path.GetTempPath(), "fenvaTia-registry-" + Guid.NewGuid().ToString("N"));
        private static readonly List<Form> _opened = new List<Form>();
        private static System.Windows.Forms.Timer _messageBoxCloser;

        static TestUi()
        {
            // The device stand-in is copied, so a test can remove its values without touching
            // stubs/. Mono reads MONO_REGISTRY_PATH on the first registry access.
            CopyFolder(Path.Combine(FindRepoRoot(), "stubs", "registry"), RegistryCopy);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryCopy);
            // Until a test starts its own server, the key step's health checks go to a closed
            // loopback port, never to the code's default server.
            Environment.SetEnvironmentVariable("LICENCE_SERVER_BASEURL", "http://127.0.0.1:" + FreePort());
        }

        /// <summary>Messages shown so far, as "title|text".</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Resets the wizard to start on the given step, as Program.Main does, and shows it.
        /// </summary>
        public static T Begin<T>(T first) where T : Form
        {
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Form form in Steps.Concat(_opened).Distinct().ToList())
                form.Dispose();
            _opened.Clear();
            Steps.Clear();
            Messages.Clear();
            Program.IsExiting = false;
            StartMessageBoxCloser();

            Steps.Push(first);
            _opened.Add(first);
            first.Show();
            Pump(() => false, 100);
            return first;
        }

        public static Stack<Form> Steps =>
            (Stack<Form>)typeof(Program).GetField("_steps", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static Form Current => Steps.Peek();

        public static bool Pump(Func<bool> done, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (done())
                    return true;
                Thread.Sleep(10);
            }
            return done();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control =>
            All(root).OfType<T>().First(c => match == null || match(c));

        public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

        public static bool HasLabel(Control root, string text) => All(root).OfType<Label>().Any(l => l.Text == text);

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static object Call(object owner, string name, params object[] args) =>
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);

        /// <summary>
        /// A message box is modal: a timer on the test's thread ticks inside its loop, records
        /// the box and closes it.
        /// </summary>
        private static void StartMessageBoxCloser()
        {
            _messageBoxCloser?.Dispose();
            _messageBoxCloser = new System.Windows.Forms.Timer { Interval = 50 };
            _messageBoxCloser.Tick += (_, __) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    string text = (string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    Messages.Add(box.Text + "|" + text);
                    box.Close();
                }
            };
            _messageBoxCloser.Start();
        }

        public static string TempFolder(string name = "")
        {
            string path = Path.Combine(Path.GetTempPath(), "fenvaTia-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static byte[] Zip(params string[] names)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (string name in names)
                    {
                        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                            writer.Write(name);
                    }
                }
                return buffer.ToArray();
            }
        }

        private static string FindRepoRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }

    /// <summary>
    /// The test's own licence server on a loopback port: it answers health checks, each other
    /// request is answered by the test's handler, and LICENCE_SERVER_BASEURL points the installer
    /// at it.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<HttpListenerContext, string> _handler;
        public readonly List<string> Requests = new List<string>();

        public TestServer(Action<HttpListenerContext, string> handler)
        {
            _handler = handler;
            int port = TestUi.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Environment.SetEnvironmentVariable("LICENCE_SERVER_BASEURL", $"http://127.0.0.1:{port}");
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                // Health checks, from this test's key step or an earlier one's, are answered here
                // and not recorded.
                if (context.Request.Url.AbsolutePath == "/health")
                {
                    Reply(context, 200, "OK");
                }
                else
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests)
                        Requests.Add(context.Request.Url.AbsolutePath + " " + body);
                    _handler(context, body);
                }
                context.Response.Close();
            }
        }

        public static void Reply(HttpListenerContext context, int status, string body)
        {
            Reply(context, status, Encoding.UTF8.GetBytes(body));
        }

        public static void Reply(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
