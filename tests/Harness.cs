/*
 * Shared test machinery that reaches the code under test through process-wide state. ServerFixture
 * runs the test server as a child process and queues each output line, for tests to search. Ui
 * owns one thread with a message loop where test bodies run; a timer there answers each message
 * box and records its text. Browser puts a fake opener first on PATH and reads back the addresses
 * it logged. PRIVOLIO_API_URL, PRIVOLIO_SOCKET_URL and PATH are set here for the whole process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PrivoLio.Tests
{
    /// <summary>
    /// Starts stubs/PrivoLioServer on a free loopback port and points PRIVOLIO_API_URL and
    /// PRIVOLIO_SOCKET_URL at it.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process m_server;

        /// <summary>
        /// Filled from the server's output thread and read by tests, hence a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public readonly string Address;

        public ServerFixture()
        {
            // Port 0 makes the system pick a free port, which is freed again for the server to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The server's assembly path comes from assembly metadata with the key
            // "PrivoLioServer"; Single throws if it is missing.
            string dll = typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PrivoLioServer").Value;
            string uploads = Path.Combine(Path.GetTempPath(), "privolio-uploads-" + Guid.NewGuid().ToString("N"));
            var listening = new ManualResetEventSlim();
            m_server = new Process();
            m_server.StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Address} --uploads \"{uploads}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            m_server.OutputDataReceived += (sender, e) =>
            {
                // A null line marks the end of the output stream.
                if (e.Data == null)
                    return;
                Lines.Enqueue(e.Data);
                // The server counts as started once a line containing "Now listening" appears.
                if (e.Data.Contains("Now listening"))
                    listening.Set();
            };
            m_server.Start();
            m_server.BeginOutputReadLine();
            Assert.True(listening.Wait(60000), "stubs/PrivoLioServer did not start");
            UseApi(Address + "/api_v3/");
            Environment.SetEnvironmentVariable("PRIVOLIO_SOCKET_URL", "ws" + Address.Substring(4) + "/socket");
        }

        /// <summary>
        /// Points the client at an API address; a Common made after this uses it.
        /// </summary>
        public static void UseApi(string url)
        {
            Environment.SetEnvironmentVariable("PRIVOLIO_API_URL", url);
        }

        /// <summary>
        /// The line the server printed for the upload of a file of this name, or null.
        /// </summary>
        public string UploadOf(string path)
        {
            // The last matching line is the latest upload of that name; the trailing comma keeps
            // "a.pdf" from matching "a.pdfx".
            return Lines.LastOrDefault(line => line.Contains("file " + Path.GetFileName(path) + ","));
        }

        public void Dispose()
        {
            m_server.Kill();
            m_server.Dispose();
        }
    }

    /// <summary>
    /// Binds one ServerFixture instance to every class in the "server" collection.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Runs a test's body on the windows' thread, a thread with a Windows Forms message loop, as
    /// the programs run; every message box is answered with OK and its text kept in Messages.
    /// Windows still open at the end are closed. There is one such thread for all the tests: Mono
    /// posts every WindowsFormsSynchronizationContext's work to the first one's thread.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Cleared at the start of each Run and filled by the timer on the windows' thread.
        /// </summary>
        public static readonly List<string> Messages = new List<string>();

        private static readonly SynchronizationContext s_windows = StartWindowsThread();

        private static SynchronizationContext StartWindowsThread()
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                // Every 50 ms, each open MessageBoxForm has its private msgbox_text read and is
                // then closed, which counts as answering OK.
                var answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                answer.Start();
                ready.Set();
                Application.Run();
            });
            // As a background thread it does not keep the test process alive at exit; STA is what
            // Windows Forms needs.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        }

        public static List<string> Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<Exception>();
            // The async lambda runs as a fire-and-forget callback on the windows' thread, so its
            // outcome is passed back through done.
            s_windows.Post(async _ =>
            {
                Messages.Clear();
                Exception failure = null;
                try
                {
                    await body();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                // Boxes still open are first answered, so their texts reach Messages before the
                // forms are closed.
                await Until(() => !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm"));
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    form.Close();
                done.SetResult(failure);
            }, null);
            Assert.True(done.Task.Wait(120000), "the test's windows did not finish");
            if (done.Task.Result != null)
                ExceptionDispatchInfo.Capture(done.Task.Result).Throw();
            return Messages.ToList();
        }

        public static async Task Until(Func<bool> condition)
        {
            // Checks every 50 ms for up to 30 seconds; awaited on the windows' thread, it resumes
            // there, so the condition reads controls on the thread that owns them.
            for (var end = DateTime.UtcNow.AddSeconds(30); !condition(); await Task.Delay(50))
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("the condition did not come true");
            }
        }

        public static T Find<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault();
        }

        public static T Control<T>(Control parent, string text = null) where T : Control
        {
            // Single throws when no child, or more than one, matches the type and text.
            return parent.Controls.OfType<T>().Single(c => text == null || c.Text == text);
        }
    }

    /// <summary>
    /// A fake xdg-open, first on PATH, that notes each address it is asked to open.
    /// </summary>
    public static class Browser
    {
        private static readonly string s_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "privolio-browser-" + Guid.NewGuid().ToString("N"))).FullName;
        private static readonly string s_log = Path.Combine(s_folder, "opened");

        static Browser()
        {
            string opener = Path.Combine(s_folder, "xdg-open");
            // The script appends its first argument as one line to the log.
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> '" + s_log + "'\n");
            Process.Start("chmod", "+x \"" + opener + "\"").WaitForExit();
            // Putting the folder first on PATH makes this script the xdg-open that is found.
            Environment.SetEnvironmentVariable("PATH", s_folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public static string[] Opened
        {
            get
            {
                // Before anything is opened there is no log, which counts as nothing opened.
                return File.Exists(s_log) ? File.ReadAllLines(s_log) : new string[0];
            }
        }

        public static async Task<string[]> Await(int count)
        {
            await Ui.Until(() => Opened.Length >= count);
            return Opened;
        }
    }
}
