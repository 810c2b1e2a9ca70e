/*
 * Holds the event key under which UserNotificationManager observes notification-center posts.
 */
using NotificationCenter;

namespace Privolio.Services.NotificationCenter
{
    public static class NotificationCenterEvents
    {
        public static string UserNotificationSettingChanged = "UserNotificationSettingChanged";
    }
}
