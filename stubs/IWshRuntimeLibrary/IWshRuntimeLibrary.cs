// A stand-in for IWshRuntimeLibrary, the Windows Script Host's COM library, which is not on this
// machine: a shell that makes shortcuts, and a shortcut whose Save writes its link file. The file
// is plain text (target, working folder, description), not Windows' binary link format.
using System.IO;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// A shortcut to a program, written to its link file by Save.
    /// </summary>
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        string Description { get; set; }

        void Save();
    }

    public class WshShellClass
    {
        /// <summary>
        /// Gives a shortcut that Save writes to the given link file.
        /// </summary>
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string m_pathLink;

        public WshShortcut(string pathLink)
        {
            m_pathLink = pathLink;
        }

        public string TargetPath { get; set; }

        public string WorkingDirectory { get; set; }

        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(m_pathLink, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Description=" + Description });
        }
    }
}
