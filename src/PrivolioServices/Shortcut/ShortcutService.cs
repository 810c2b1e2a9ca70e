/*
 * Adds or removes a shortcut to a given executable in the current user's Startup folder, whose
 * items Windows launches at sign-in. Both methods build the shortcut name from the executable's
 * file name without its extension, so removal targets the same .lnk that creation wrote.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;

namespace Privolio.Services.Shortcut
{
    public static class ShortcutService
    {


        public static void CreateStartupFolderShortcut(string sourcePath)
        {
            WshShellClass wshShell = new WshShellClass();

            string dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);
            string workingDir = Path.GetDirectoryName(sourcePath);
            // For example, a source path of C:\Apps\Privolio.exe gives Privolio.lnk in the Startup
            // folder.
            string fileName = Path.GetFileNameWithoutExtension(sourcePath);

            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wshShell.CreateShortcut(dir + "\\" + fileName + ".lnk");
            shortcut.TargetPath = sourcePath;
            // The working directory is the executable's own folder, so relative paths it opens
            // resolve there and not in the Startup folder.
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = "Launch PrivoLio";
            shortcut.Save();
        }

        public static void RemoveStartupFolderShortcut(string sourcePath)
        {
            string startupFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string shortcutName = Path.GetFileNameWithoutExtension(sourcePath);
            string shortcutPath = Path.Combine(startupFolderPath, shortcutName + ".lnk");

            // A missing shortcut is not an error, so removing twice is harmless.
            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }
        }
    }
}
