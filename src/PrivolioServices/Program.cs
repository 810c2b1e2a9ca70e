using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using NotificationCenter;
using Privolio.Services.NotificationCenter;
using Privolio.Services.Shortcut;
using SharedSettings;

namespace Privolio.Services
{
    static class Program
    {
        /// <summary>
        /// Starts the tray program: the tray icon with its Exit item, the notification manager on
        /// the signed-in user's socket, and the startup shortcut as the settings ask.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SocketConnectionController.UiContext = SynchronizationContext.Current;

            var trayIcon = new NotifyIcon();
            trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            trayIcon.Text = "PrivoLio";
            var manager = new UserNotificationManager(trayIcon);
            trayIcon.ContextMenuStrip = new ContextMenuStrip();
            trayIcon.ContextMenuStrip.Items.Add("Exit", null, (sender, e) =>
            {
                manager.Stop();
                trayIcon.Dispose();
                Application.Exit();
            });
            trayIcon.Visible = true;

            // Nothing else posts it at start, so the manager reads whether notifications are on.
            NotificationCenterManager.Instance.PostNotification(NotificationCenterEvents.UserNotificationSettingChanged);

            AppSettings settings = new SettingsManager().UserSettings;
            if (settings.IsAutorunEnabled)
            {
                ShortcutService.CreateStartupFolderShortcut(Application.ExecutablePath);
            }
            else
            {
                ShortcutService.RemoveStartupFolderShortcut(Application.ExecutablePath);
            }

            manager.Start(settings);
            Application.Run();
        }
    }
}
