/*
 * Checks that a new manager reports built-in values before any file exists, that each saved
 * section is read back by a later manager, and that unsaved user settings take saved defaults.
 */
using System.IO;
using System.Xml.Linq;
using SharedSettings;
using Xunit;

namespace PrivoLio.Tests
{
    public class SettingsTests : IsolatedSettings
    {
        [Fact]
        public void NewFileGivesDefaultsAndWhatOnePartSavesTheOtherReads()
        {
            var first = new SettingsManager();
            // Building a manager alone writes no file; nothing is stored until Save.
            Assert.False(File.Exists(first.UserSettings.StorageFullPath));
            Assert.Equal("", first.UserSettings.AccessToken);
            Assert.True(first.UserSettings.IsNotificationEnabled);
            Assert.True(first.UserSettings.IsAutorunEnabled);
            Assert.Equal(DefaultFolder.ChooseFolder, first.UserSettings.DefaultFolder);

            first.DefaultSettings.DefaultFolder = DefaultFolder.Unsorted;
            first.DefaultSettings.Save();
            first.UserSettings.Email = "ana@example.org";
            first.UserSettings.IsNotificationEnabled = false;
            first.UserSettings.Save();

            // A separate manager only sees these values if both Save calls reached storage.
            var second = new SettingsManager();
            Assert.Equal("ana@example.org", second.UserSettings.Email);
            Assert.False(second.UserSettings.IsNotificationEnabled);
            Assert.Equal(DefaultFolder.Unsorted, second.DefaultSettings.DefaultFolder);
            // Both sections share one XML file, with defaults as the root's first child and user
            // settings as its last.
            var root = XDocument.Load(second.UserSettings.StorageFullPath).Root;
            Assert.Equal(new[] { "DEFAULT_SETTINGS", "USER_SETTINGS" }, new[] { ((XElement)root.FirstNode).Name.LocalName, ((XElement)root.LastNode).Name.LocalName });
        }

        [Fact]
        public void UserSettingsStartFromSavedDefaultsUntilSavedThemselves()
        {
            var manager = new SettingsManager();
            manager.DefaultSettings.IsNotificationEnabled = false;
            manager.DefaultSettings.Save();

            // User settings were never saved, so they take the saved default false instead of the
            // built-in true.
            Assert.False(new SettingsManager().UserSettings.IsNotificationEnabled);
        }
    }
}
