using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Net.Http;
// AppSettings object structure
namespace SharedSettings
{
    // This class with fields wich are stored in XML format
    public class AppSettings : AppSettingsBase
    {
        // Store folder file path
        private const string APP_DATA_FOLDER = @"PrivoLioSettings"; 
        // Store file name
        private const string APP_DATA_FILENAME = @"Settings.xml"; 
        // Store Default File comments
        private const string FILE_COMMENT = "PrivoLio Shared User Seettings";

        /// <summary>
        /// Gets and sets the user's login email.
        /// </summary>
        public string Email
        {
            get
            {
                return m_email;
            }
            set
            {
                m_email = value;
            }
        }

        /// <summary>
        /// Gets and sets the user's password.
        /// </summary>
        public string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                m_password = value;
            }
        }

        /// <summary>
        /// Gets and sets the access token.
        /// </summary>
        public string AccessToken
        {
            get
            {
                return m_accessToken;
            }
            set
            {
                m_accessToken = value;
            }
        }

        protected int m_expires;
        /// <summary>
        /// Gets and sets the token expiry time from authorization.
        /// </summary>
        public int Expires {
            get {
                return m_expires;
            }
            set {
                m_expires = value;
            }
        }

        /// <summary>
        /// Gets and sets the PrivoLio's id of user.
        /// </summary>
        public string UserId
        {
            get
            {
                return m_userId;
            }
            set
            {
                m_userId = value;
            }
        }

        /// <summary>
        /// Gets and sets whether autorun is enabled.
        /// </summary>
        public bool IsAutorunEnabled
        {
            get
            {
                return m_autorunEnabled;
            }
            set
            {
                m_autorunEnabled = value;
            }
        }

        /// <summary>
        /// Gets and sets whether notifications are enabled.
        /// </summary>
        public bool IsNotificationEnabled
        {
            get
            {
                return m_notificationsEnabled;
            }
            set
            {
                m_notificationsEnabled = value;
            }
        }

        /// <summary>
        /// Gets and sets the default folder.
        /// </summary>
        protected DefaultFolder m_defaultFolder;
        public DefaultFolder DefaultFolder
        {
            get
            {
                return m_defaultFolder;
            }
            set
            {
                m_defaultFolder = value;
            }
        }

        /// <summary>
        /// Gets and sets the folder structure.
        /// </summary>
        protected string m_folderStructure = ""; 
        public string FolderStructure
        {
            get
            {
                return m_folderStructure;
            }
            set
            {
                m_folderStructure = value;
            }
        }


        /// <summary>
        /// The name of selected folder.
        /// </summary>
        protected string m_selectedFolder = "";
        public string SelectedFolder
        {
            get
            {
                return m_selectedFolder;
            }
            set
            {
                m_selectedFolder = value;
            }
        }

        /// <summary>
        /// Initialize the settings with default values.
        /// </summary>
        public void SetValuesToDefault()
        {
            Email = "";
            Password = "";
            UserId = "";
            Expires = 0;
            IsAutorunEnabled = true;
            IsNotificationEnabled = true;
            // m_defaultFolder has no initializer, so until this runs it holds the enum's zero
            // value.
            DefaultFolder = DefaultFolder.ChooseFolder;            
            m_folderStructure = "";
            m_selectedFolder = "";
        }
        /// <summary>
        /// Gets and sets an XML element representing this settings.
        /// </summary>
        public override XElement XElement
        {
            get 
            {
                // Element names here must match those read by the setter below. Booleans are
                // written through ToString as "True" or "False", which Convert.ToBoolean reads
                // back. DefaultFolder is stored as its integer value, so renumbering the enum
                // changes what saved files mean.
                return new XElement(m_settingsKeyName,
                                    new XElement("Email", this.Email),
                                    new XElement("Password", this.Password),
                                    new XElement("AccessToken", this.AccessToken),
                                    new XElement("Expires", this.Expires.ToString()),
                                    new XElement("UserId", this.UserId),
                                    new XElement("IsAutorunOn", this.IsAutorunEnabled.ToString()),
                                    new XElement("IsNotificationOn", this.IsNotificationEnabled.ToString()),
                                    new XElement("DefaultFolder", ((int)this.DefaultFolder).ToString()),
                                    new XElement("FolderStructure", this.FolderStructure),
                                    new XElement("SelectedFolder", this.SelectedFolder)
                                    );
            }
            set 
            {
                // Every child element must be present. Element returns null for a missing name,
                // and reading Value then throws NullReferenceException, leaving the properties set
                // before it already changed.
                this.Email = value.Element("Email").Value;
                this.Password = value.Element("Password").Value;
                this.AccessToken = value.Element("AccessToken").Value;
                // An empty or non-numeric Expires throws FormatException, and a number outside the
                // Int32 range throws OverflowException.
                this.Expires = Convert.ToInt32(value.Element("Expires").Value);
                this.UserId = value.Element("UserId").Value;
                // Only "True" or "False" in any letter case is accepted here. Any other text, such
                // as "1" or an empty element, throws FormatException.
                this.IsAutorunEnabled = Convert.ToBoolean(value.Element("IsAutorunOn").Value);
                this.IsNotificationEnabled = Convert.ToBoolean(value.Element("IsNotificationOn").Value);
                // The cast does not check the number against the enum, so an unknown value such as
                // 99 is kept as an undefined DefaultFolder without any error.
                this.DefaultFolder = (DefaultFolder)Convert.ToInt32(value.Element("DefaultFolder").Value);
                this.FolderStructure = value.Element("FolderStructure").Value;
                this.SelectedFolder = value.Element("SelectedFolder").Value;
            }
        }

        /// <summary>
        /// Gets the full path of the storage file.
        /// </summary>
        public string StorageFullPath
        {
            get
            {
                // If the file name is an absolute path, Path.Combine returns it alone and the
                // folder part is dropped.
                return Path.Combine(m_dataFilePath, m_fileName);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppSettings"/> class.
        /// </summary>
        /// <param name="settingsKeyName">The top level key for the XML settings.</param>
        /// <param name="element">The XElement with settings.</param>
        public AppSettings(string settingsKeyName, XElement element)
            : base(APP_DATA_FOLDER, APP_DATA_FILENAME, settingsKeyName, FILE_COMMENT, element)
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="AppSettings"/> class.
        /// </summary>
        /// <param name="appDataFolder">The app data folder.</param>
        /// <param name="appDataFilename">The app data filename.</param>
        /// <param name="settingsKeyName">The top level key for the XML settings.</param>
        /// <param name="fileComment">File comment in settings file.</param>
        public AppSettings(string appDataFolder, string appDataFilename, string settingsKeyName, string fileComment, XElement element)
            : base(appDataFolder, appDataFilename, settingsKeyName, fileComment, element)
        {

        }

        // User settings
        protected string m_email = "";
        protected string m_password = "";
        protected string m_accessToken = "";
        protected string m_userId = "";
        /// <summary>
        /// Autorun and notifications start enabled, as SetValuesToDefault also sets them, so change
        /// both places together.
        /// </summary>
        protected bool m_autorunEnabled = true;
        protected bool m_notificationsEnabled = true;      
    }
}
