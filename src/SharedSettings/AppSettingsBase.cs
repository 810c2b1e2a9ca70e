using System;
using System.IO;
using System.Xml.Linq;

namespace SharedSettings
{
    /// <summary>
    /// Keeps one settings key as an element of a shared XML file in the user's application data
    /// folder; every key of the file sits under one root element beside the file comment.
    /// </summary>
    public abstract class AppSettingsBase
    {
        private const string ROOT_NAME = "Settings";

        protected string m_settingsKeyName;
        protected string m_dataFilePath;
        protected string m_fileName;
        protected string m_fileComment;

        /// <summary>
        /// Gets and sets an XML element representing this settings.
        /// </summary>
        public abstract XElement XElement { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppSettingsBase"/> class.
        /// </summary>
        /// <param name="appDataFolder">The folder under the application data folder.</param>
        /// <param name="appDataFilename">The settings file name.</param>
        /// <param name="settingsKeyName">The top level key for the XML settings.</param>
        /// <param name="fileComment">File comment in settings file.</param>
        /// <param name="element">Starting values; null keeps the derived class's own.</param>
        protected AppSettingsBase(string appDataFolder, string appDataFilename, string settingsKeyName, string fileComment, XElement element)
        {
            m_settingsKeyName = settingsKeyName;
            m_fileName = appDataFilename;
            m_fileComment = fileComment;
            m_dataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appDataFolder);
            Directory.CreateDirectory(m_dataFilePath);

            if (element != null)
            {
                XElement = element;
            }
        }

        /// <summary>
        /// Takes this key's element from the file when the file holds one.
        /// </summary>
        public void Load()
        {
            XDocument document = ReadDocument();
            XElement element = document == null ? null : document.Root.Element(m_settingsKeyName);
            if (element != null)
            {
                XElement = element;
            }
        }

        /// <summary>
        /// Writes this key's element into the file, keeping the elements of the other keys.
        /// </summary>
        public void Save()
        {
            XDocument document = ReadDocument() ?? new XDocument(new XComment(m_fileComment), new XElement(ROOT_NAME));
            XElement element = document.Root.Element(m_settingsKeyName);
            if (element != null)
            {
                element.ReplaceWith(XElement);
            }
            else
            {
                document.Root.Add(XElement);
            }
            document.Save(Path.Combine(m_dataFilePath, m_fileName));
        }

        /// <summary>
        /// Reads the file as it is, or null when there is none; the other part may be writing it
        /// meanwhile, so a writer is let in.
        /// </summary>
        private XDocument ReadDocument()
        {
            string path = Path.Combine(m_dataFilePath, m_fileName);
            if (!File.Exists(path))
            {
                return null;
            }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return XDocument.Load(stream);
            }
        }
    }
}
