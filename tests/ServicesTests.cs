/*
 * Tests the tray program's notification and startup-shortcut services against the test server.
 * Each test gets its own settings folder and current directory and writes a session straight into
 * settings. It starts a UserNotificationManager on the windows' thread and pushes messages to a
 * user's sockets through the server's /send endpoint, whose answer counts the sockets reached.
 * Balloons are read as open BalloonWindow forms. Exit leaves each manager stopped even if late
 * settings-file events arrive.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using NotificationCenter;
using Privolio.Services;
using Privolio.Services.NotificationCenter;
using Privolio.Services.Shortcut;
using SharedSettings;
using Xunit;

namespace PrivoLio.Tests
{
    /// <summary>
    /// The jobs of the tray program, against stubs/PrivoLioServer. Each runs in a folder of its
    /// own, where the log and the shortcut land.
    /// </summary>
    [Collection("server")]
    public class ServicesTests : IsolatedSettings
    {
        /// <summary>
        /// An ALERT with a message is what shows a balloon; the INFO one never does.
        /// </summary>
        private const string ALERT = "{\"type\":\"ALERT\",\"message\":\"Contract signed\"}";
        private const string INFO = "{\"type\":\"INFO\",\"message\":\"Not an alert\"}";

        private static readonly HttpClient s_http = new HttpClient();

        private readonly ServerFixture m_server;
        private readonly string m_previousDirectory = Environment.CurrentDirectory;

        public ServicesTests(ServerFixture server)
        {
            m_server = server;
            // The log file and the shortcut land in the current directory, so it is moved into the
            // test's folder and moved back in Dispose.
            Environment.CurrentDirectory = Directory.CreateDirectory(m_configHome).FullName;
        }

        public override void Dispose()
        {
            Environment.CurrentDirectory = m_previousDirectory;
            base.Dispose();
        }

        private static string[] Balloons
        {
            get
            {
                // Each balloon form's Text is the alert's message.
                return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").Select(f => f.Text).ToArray();
            }
        }

        /// <summary>
        /// Writes a session without asking the server; the socket is keyed only by the user id.
        /// </summary>
        private static AppSettings SignIn(bool notifications = true)
        {
            AppSettings settings = new SettingsManager().UserSettings;
            settings.AccessToken = "token";
            settings.UserId = "1001";
            settings.IsNotificationEnabled = notifications;
            settings.Save();
            return settings;
        }

        /// <summary>
        /// The manager as Program joins it, on the windows' thread.
        /// </summary>
        private static UserNotificationManager StartManager()
        {
            // The controller posts its balloons to this context, so they show on the windows'
            // thread.
            SocketConnectionController.UiContext = SynchronizationContext.Current;
            var manager = new UserNotificationManager(new NotifyIcon());
            NotificationCenterManager.Instance.PostNotification(NotificationCenterEvents.UserNotificationSettingChanged);
            return manager;
        }

        /// <summary>
        /// Stops a manager for good, as the program's exit does: a settings-file event that comes
        /// late would start it again, so it is left marked started (under the lock that Start and
        /// Stop take) and ignores one.
        /// </summary>
        private static void Exit(UserNotificationManager manager)
        {
            lock (manager)
            {
                manager.Stop();
                typeof(UserNotificationManager).GetField("isStarted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, true);
            }
        }

        /// <summary>
        /// Sends a message to the user's sockets until as many as wanted get it.
        /// </summary>
        private async Task SendUntil(string userId, string message, Func<int, bool> delivered)
        {
            // Posts every 100 ms for up to 20 seconds until the count of sockets reached satisfies
            // the predicate; a predicate that always holds sends just once.
            for (var end = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(100))
            {
                HttpResponseMessage response = await s_http.PostAsync(m_server.Address + "/send?userId=" + userId, new StringContent(message));
                // The answer is JSON whose "delivered" field counts the sockets that got the
                // message.
                dynamic answer = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
                if (delivered((int)answer.delivered))
                    return;
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("the user's sockets stayed at " + answer.delivered);
            }
        }

        [Fact]
        public void AlertShowsItsMessageInABalloonForFiveSecondsAndNothingElseDoes()
        {
            Ui.Run(async () =>
            {
                UserNotificationManager manager = StartManager();
                manager.Start(SignIn());
                try
                {
                    // Reaching one socket shows that it is connected before the others are sent.
                    await SendUntil("1001", INFO, n => n == 1);
                    // An alert with no message, and one for user 1002, are sent once each; the
                    // exact list below shows that neither made a balloon.
                    await SendUntil("1001", "{\"type\":\"ALERT\"}", n => true);
                    await SendUntil("1002", "{\"type\":\"ALERT\",\"message\":\"For another user\"}", n => true);
                    await SendUntil("1001", ALERT, n => n == 1);
                    await Ui.Until(() => Balloons.Length > 0);
                    DateTime shown = DateTime.UtcNow;
                    Assert.Equal(new[] { "Contract signed" }, Balloons);
                    await Ui.Until(() => Balloons.Length == 0);
                    // A balloon lasts about five seconds; the range leaves room for the timer and
                    // the 50 ms polling.
                    Assert.InRange((DateTime.UtcNow - shown).TotalSeconds, 4, 7);
                }
                finally
                {
                    Exit(manager);
                }
            });
        }

        [Fact]
        public void SigningInWhileRunningStartsOneSocketWithoutARestart()
        {
            Ui.Run(async () =>
            {
                // Saving default settings writes a session with no token or user id, so no socket
                // starts.
                new SettingsManager().UserSettings.Save();
                UserNotificationManager manager = StartManager();
                manager.Start(new SettingsManager().UserSettings);
                try
                {
                    await Task.Delay(500);
                    await SendUntil("1001", INFO, n => n == 0);
                    // A sign-in written over the file, as a copy does: several change events at once.
                    string file = new SettingsManager().UserSettings.StorageFullPath;
                    // The empty AccessToken and UserId elements in the saved XML are filled in to
                    // sign in.
                    string signedIn = File.ReadAllText(file).Replace("<AccessToken></AccessToken>", "<AccessToken>token</AccessToken>").Replace("<UserId></UserId>", "<UserId>1001</UserId>");
                    File.WriteAllText(file, signedIn);
                    await SendUntil("1001", ALERT, n => n > 0);
                    await Ui.Until(() => Balloons.Contains("Contract signed"));
                    await Task.Delay(1000);
                    // One second after the sign-in, exactly one socket must be left, so the burst
                    // of change events did not open extra ones; asserting inside the predicate
                    // stops any retry.
                    await SendUntil("1001", INFO, n => { Assert.Equal(1, n); return true; });
                    await Ui.Until(() => Balloons.Length == 0);
                }
                finally
                {
                    Exit(manager);
                }
            });
        }

        [Fact]
        public void NoBalloonWhenNotificationsAreOff()
        {
            Ui.Run(async () =>
            {
                SignIn(notifications: false);
                UserNotificationManager manager = StartManager();
                manager.Start(new SettingsManager().UserSettings);
                try
                {
                    // With notifications off, the socket still receives the alert but shows no
                    // balloon.
                    Assert.False(manager.NotificationEnabled);
                    await SendUntil("1001", ALERT, n => n == 1);
                    await Task.Delay(1000);
                    Assert.Empty(Balloons);
                }
                finally
                {
                    Exit(manager);
                }
            });
        }

        [Fact]
        public void ExitStopsTheSocket()
        {
            Ui.Run(async () =>
            {
                UserNotificationManager manager = StartManager();
                manager.Start(SignIn());
                await SendUntil("1001", INFO, n => n == 1);

                Exit(manager);

                // After Exit, the socket for user 1001 is closed, so sends reach none.
                await SendUntil("1001", INFO, n => n == 0);
            });
        }

        [Fact]
        public async Task ConnectionFailuresAreLogged()
        {
            // Nothing listens on loopback port 1, so every connection attempt fails.
            Environment.SetEnvironmentVariable("PRIVOLIO_SOCKET_URL", "ws://127.0.0.1:1/socket");
            var controller = new SocketConnectionController(UserId: "1001");
            try
            {
                controller.Start();
                await Ui.Until(() => File.Exists("log.txt"));
            }
            finally
            {
                controller.Stop();
                // The real socket address is restored for the tests that follow.
                Environment.SetEnvironmentVariable("PRIVOLIO_SOCKET_URL", "ws" + m_server.Address.Substring(4) + "/socket");
            }
            // The log names the full socket address, with the user id as a query parameter.
            Assert.Contains("Socket connection to ws://127.0.0.1:1/socket?userId=1001 failed", File.ReadAllText("log.txt"));
        }

        [Fact]
        public void StartupShortcutIsCreatedAndRemoved()
        {
            const string program = "/opt/privolio/PrivolioServices.exe";
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);

            ShortcutService.CreateStartupFolderShortcut(program);
            // The shortcut is a text file whose TargetPath line names the program, at a path
            // joined with a backslash.
            Assert.Contains("TargetPath=" + program, File.ReadAllLines(startup + "\\PrivolioServices.lnk"));

            // Mono's Startup folder is "", where the shortcut is made as "\name.lnk" but removed as
            // "name.lnk"; on Windows the two are one file.
            string link = Path.Combine(startup, "PrivolioServices.lnk");
            // A file is placed at the path that the removal uses, so its deletion can be checked.
            File.WriteAllText(link, "");
            ShortcutService.RemoveStartupFolderShortcut(program);
            Assert.False(File.Exists(link));
        }
    }
}
