/*
 * Shows tray balloon alerts for ALERT messages that arrive over a socket connection. The
 * constructor watches the settings file, and each change re-reads the settings and calls Start.
 * Start opens the socket once an access token is present and does nothing while already started.
 * Stop closes it so that a later Start can reconnect. Posts of the setting-changed event refresh
 * NotificationEnabled, which gates every balloon and stays false until the first post.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using NotificationCenter;
using Privolio.Services.NotificationCenter;
using SharedSettings;

namespace Privolio.Services
{
    class UserNotificationManager
    {
        private bool isStarted;
        private FileSystemWatcher watcher;
        private NotifyIcon notifyIcon;
        public bool NotificationEnabled { get; set; }

        public NotificationCenterManager notificationCenterManager = NotificationCenterManager.Instance;

        public SocketConnectionController socketController = null;


        public UserNotificationManager(NotifyIcon notifyIcon)
        {
            this.notifyIcon = notifyIcon;
            isStarted = false;

            var manager = new SettingsManager();
            var settings = manager.UserSettings;

            string settingsFullPath = settings.StorageFullPath;
            watcher = new FileSystemWatcher();
            // The watcher covers the settings file's folder, filtered to that one file name.
            watcher.Path = Path.GetDirectoryName(settingsFullPath);
            watcher.Filter = Path.GetFileName(settingsFullPath);
            watcher.EnableRaisingEvents = true;
            watcher.Changed += Watcher_Changed;

            notificationCenterManager.AddObserver(OnNotification, NotificationCenterEvents.UserNotificationSettingChanged);
        }

        // Synchronized: the watcher's events come on several pool threads at once, and the guard
        // below must see one Start finish before the next checks it.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start(AppSettings settings)
        {
            // With an empty token nothing connects, and the next settings change tries again.
            if (settings.AccessToken == string.Empty)
                return;

            if (isStarted)
                return;

            socketController = new SocketConnectionController(UserId: settings.UserId);

            // The handler is attached before the connection starts, so messages arriving right
            // after connecting reach it.
            socketController.OnMessage += SocketController_OnMessage;


            socketController.Start();

            // The flag is set only after Start returns, so if it throws, the next watcher event
            // retries.
            isStarted = true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            socketController?.Stop();
            socketController = null;

            isStarted = false;
        }

        public async void Notify(string message)
        {
            if (!NotificationEnabled) return;

            // Each message gets its own temporary tray icon, separate from the one passed to the
            // constructor.
            var ni = new NotifyIcon();
            ni.BalloonTipText = message;
            ni.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ni.Visible = true;

            ni.BalloonTipShown += (s, e) => { };

            ni.ShowBalloonTip(5000);

            // The wait matches the 5000 ms balloon timeout, so the icon stays until the balloon
            // has had its time.
            await Task.Delay(5000);

            // Disposing the tray icon leaves the extracted icon to be freed here.
            var icon = ni.Icon;
            ni.Dispose();
            icon.Dispose();
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Any failure while reading settings or starting is swallowed, and the next change
            // event tries again.
            try
            {
                var manager = new SettingsManager();
                var settings = manager.UserSettings;

                Start(settings);
            }
            catch { }
        }


        private void SocketController_OnMessage(object sender, SocketManagerMessageEventArgs e)
        {

            // For example, {"type":"ALERT","message":"Hi"} shows "Hi", while any other type is
            // ignored.
            var type = e.Obj["type"];
            var isAlert = (type.Value != null) && (type.Value == "ALERT");

            if (isAlert && (e.Obj["message"].Value != null)) Notify(e.Obj["message"].Value);

        }

        private void OnNotification(Notification p_notification)
        {
            // Reads the flag fresh from the stored settings and ignores the notification's own
            // contents.
            var manager = new SettingsManager();
            var settings = manager.UserSettings;

            NotificationEnabled = settings.IsNotificationEnabled;
        }
    }
}
