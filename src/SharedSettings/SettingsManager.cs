/*
 * Creates two settings objects in a fixed order: the defaults are built with no element and loaded
 * first, because the user settings take the defaults' XElement when constructed.
 */
namespace SharedSettings
{
    public class SettingsManager
    {
        private AppSettings m_userSettings;
        private AppSettings m_defaultSettings;

        public AppSettings UserSettings
        {
            get { return m_userSettings; }
        }

        public AppSettings DefaultSettings
        {
            get { return m_defaultSettings; }
        }

        public SettingsManager()
        {
            m_defaultSettings = new AppSettings("DEFAULT_SETTINGS", null);
            m_defaultSettings.Load();

            // XElement is read after the defaults' Load call, so it reflects whatever that call
            // set.
            m_userSettings = new AppSettings("USER_SETTINGS", m_defaultSettings.XElement);
            m_userSettings.Load();
        }
    }
}
