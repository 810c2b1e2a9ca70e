/*
 * Holds the folder list, the selected folder and the chosen file path for a single-file upload.
 * The constructor fills them from FolderService's saved data, and LoadFolders refreshes them from
 * the server, raising LoadingIsStarted before and LoadingIsFinished after. Upload puts the path in
 * a one-element array, awaits Common's check, forwards Common's progress through UploadProgress
 * and returns Common's upload result.
 */
using SharedSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvroNo
{
    public class UploadModel
    {
        private List<RemoteFolder> m_folders;
        private RemoteFolder m_selectedFolder;
        private string m_selectedPath;

        public event Action LoadingIsStarted;
        public event Action LoadingIsFinished;
        public event Action UploadingCancel;
        public Action<int, TimeSpan> UploadProgress;

        // Properties
        private AppSettings settings;
        public DefaultFolder DefaultFolder { get; private set; }
        public FolderService FolderService { get; set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<RemoteFolder> Folders { get { return m_folders.AsReadOnly(); } }
        /// <summary>
        /// True only when the default folder setting is Unsorted, and CancelUploading uses it to
        /// choose between raising UploadingCancel and cancelling through Common.
        /// </summary>
        public bool CanUploadImmediately { get { return DefaultFolder == DefaultFolder.Unsorted; } }
        public RemoteFolder SelectedFolder
        {
            get { return m_selectedFolder; }
            set
            {
                // Setting the same folder again returns early, so SaveSelectedFolder runs only on
                // a real change.
                if (m_selectedFolder == value) return;
                m_selectedFolder = value;
                FolderService.SaveSelectedFolder(m_selectedFolder);
            }
        }
        public bool IsEmptyFolderSet { get { return m_folders.Count == 0; } }
        public string UploadingFilename { get { return System.IO.Path.GetFileNameWithoutExtension(m_selectedPath); } }

        // Constructor
        public UploadModel(AppSettings settings, string selectedPath)
        {
            FolderService = new FolderService(settings);
            m_selectedPath = selectedPath;
            this.settings = settings;

            DefaultFolder = settings.DefaultFolder;
            m_folders = FolderService.LoadFolders();
            m_selectedFolder = FolderService.LoadSelectedFolder();
        }

        Common common = new Common();

        // Methods
        public async Task<bool> LoadFolders()
        {
            // If GetFolderStructure throws, LoadingIsFinished is not raised and m_folders keeps
            // its earlier contents.
            LoadingIsStarted?.Invoke();
            var folders = await FolderService.GetFolderStructure();
            // Folders with a negative Id are dropped before saving, so they never reach Folders.
            m_folders = folders.Where(f => f.Id >= 0).ToList();
            FolderService.SaveFolders(m_folders);
            LoadingIsFinished?.Invoke();
            return true;
        }

        public void CancelUploading()
        {
            if (CanUploadImmediately)
            {
                UploadingCancel?.Invoke();
            }
            else
            {
                common.CancelFileUploading();
            }
        }

        public async Task<string> Upload(RemoteFolder folder)
        {
            string[] paths = new string[] { m_selectedPath };

            await common.CanUploadFiles(paths);

            // The handler is assigned, not added, so each Upload call replaces the one set by the
            // previous call.
            common.UploadProgress = (int val, TimeSpan timeLeft) =>
            {
                UploadProgress?.Invoke(val, timeLeft);
            };

            return await common.UploadFiles(paths, folder.Id);
        }
    }
}
