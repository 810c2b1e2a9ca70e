using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MRG.Controls.UI;
using SharedSettings;

namespace EvroNo
{
    /// <summary>
    /// The upload window. For DefaultFolder.ChooseFolder it lists the user's folders with an Upload
    /// button; for Unsorted it shows the file name, the progress and the time left only.
    /// </summary>
    public class Uploading : Form
    {
        private const int CHOOSE_FOLDER_HEIGHT = 370;
        private const int UNSORTED_HEIGHT = 215;

        private readonly Common m_common = new Common();
        private readonly Label m_filename = new Label();
        private readonly ProgressBar m_progress = new ProgressBar();
        private readonly Label m_timeLeft = new Label();
        private readonly Label m_status = new Label();
        private readonly LinkLabel m_openDocument = new LinkLabel();
        private readonly ListBox m_folders = new ListBox();
        private readonly LoadingCircle m_loading = new LoadingCircle();
        private readonly LinkLabel m_mainPage = new LinkLabel();
        private readonly Button m_upload = new Button();
        private readonly Button m_cancel = new Button();
        private DefaultFolder m_defaultFolder;
        private string m_fileId;
        private int m_progressShown = -1;
        private TimeSpan m_timeLeftShown;

        /// <summary>
        /// Raised when Cancel is clicked; the window closes after it.
        /// </summary>
        public event EventHandler UploadingCancel;

        /// <summary>
        /// Raised when a folder is selected in the list.
        /// </summary>
        public event EventHandler<RemoteFolder> SelectedFolderChanged;

        /// <summary>
        /// Raised when Upload is clicked, with the selected folder.
        /// </summary>
        public event EventHandler<RemoteFolder> UploadingRequested;

        public Uploading()
        {
            Text = "PrivoLio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Colors.ProjectBackgroundLightGray;
            ClientSize = new Size(420, CHOOSE_FOLDER_HEIGHT);

            var title = new Label();
            title.Text = "Upload to PrivoLio";
            title.ForeColor = Colors.ProjectBlue;
            title.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
            title.SetBounds(20, 12, 380, 30);

            m_filename.SetBounds(20, 48, 380, 20);
            m_progress.SetBounds(20, 74, 380, 18);
            m_timeLeft.ForeColor = Colors.ProjectServiceInfoColor;
            m_timeLeft.SetBounds(20, 96, 380, 18);
            m_status.SetBounds(20, 120, 380, 18);
            m_openDocument.Text = "Open the document";
            m_openDocument.Visible = false;
            m_openDocument.SetBounds(20, 142, 380, 18);
            m_openDocument.LinkClicked += (sender, e) => m_common.OpenUploadedFile(m_fileId);

            m_folders.SetBounds(20, 168, 380, 140);
            m_folders.SelectedIndexChanged += Folders_SelectedIndexChanged;
            m_loading.ForeColor = Colors.ProjectBlue;
            m_loading.Visible = false;
            m_loading.SetBounds(190, 218, 40, 40);

            m_mainPage.Text = "Go to PrivoLio";
            m_mainPage.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_mainPage.SetBounds(20, ClientSize.Height - 38, 150, 20);
            m_mainPage.LinkClicked += async (sender, e) => m_common.OpenPritaZaMainPage(await m_common.GetUserFormsLink());

            m_upload.Text = "Upload";
            m_upload.Enabled = false;
            m_upload.BackColor = Colors.ProjectButtonGray;
            m_upload.FlatStyle = FlatStyle.Flat;
            m_upload.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_upload.SetBounds(210, ClientSize.Height - 45, 90, 30);
            m_upload.Click += (sender, e) => UploadingRequested?.Invoke(this, SelectedFolder);

            m_cancel.Text = "Cancel";
            m_cancel.BackColor = Colors.ProjectButtonGray;
            m_cancel.FlatStyle = FlatStyle.Flat;
            m_cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_cancel.SetBounds(310, ClientSize.Height - 45, 90, 30);
            m_cancel.Click += (sender, e) =>
            {
                UploadingCancel?.Invoke();
                Close();
            };

            // The loading circle is added first so that it lies over the folder list.
            Controls.AddRange(new Control[] { m_loading, title, m_filename, m_progress, m_timeLeft, m_status, m_openDocument, m_folders, m_mainPage, m_upload, m_cancel });
        }

        /// <summary>
        /// Gets and sets the name of the file being uploaded.
        /// </summary>
        public string UploadingFilename
        {
            get
            {
                return m_filename.Text;
            }
            set
            {
                m_filename.Text = value;
            }
        }

        /// <summary>
        /// Gets and sets the default folder setting, which decides whether a folder is chosen here.
        /// </summary>
        public DefaultFolder DefaultFolder
        {
            get
            {
                return m_defaultFolder;
            }
            set
            {
                m_defaultFolder = value;
                bool chooseFolder = value == DefaultFolder.ChooseFolder;
                m_folders.Visible = chooseFolder;
                m_upload.Visible = chooseFolder;
                ClientSize = new Size(ClientSize.Width, chooseFolder ? CHOOSE_FOLDER_HEIGHT : UNSORTED_HEIGHT);
            }
        }

        /// <summary>
        /// Gets and sets the folders offered in the list.
        /// </summary>
        public List<RemoteFolder> Folders
        {
            get
            {
                return m_folders.Items.Cast<RemoteFolder>().ToList();
            }
            set
            {
                m_folders.Items.Clear();
                m_folders.Items.AddRange(value.ToArray());
            }
        }

        /// <summary>
        /// Gets and sets the folder selected in the list; a folder is found in it by its id.
        /// </summary>
        public RemoteFolder SelectedFolder
        {
            get
            {
                return m_folders.SelectedItem as RemoteFolder;
            }
            set
            {
                m_folders.SelectedItem = value;
            }
        }

        /// <summary>
        /// Shows or hides the loading circle over the folder list.
        /// </summary>
        public void LoadingIndicator(bool show)
        {
            m_loading.Visible = show;
            m_loading.Active = show;
        }

        /// <summary>
        /// Shows the share of the file sent and the time left; called from the upload's worker
        /// thread, so it passes itself on to the window's thread.
        /// </summary>
        public void SetUploadProgress(int progress, TimeSpan timeLeft)
        {
            if (InvokeRequired)
            {
                // The upload reports every few kilobytes; only a change is passed on, so the
                // window's thread is not flooded.
                if (!IsDisposed && (progress != m_progressShown || timeLeft != m_timeLeftShown))
                {
                    m_progressShown = progress;
                    m_timeLeftShown = timeLeft;
                    BeginInvoke((Action)(() => SetUploadProgress(progress, timeLeft)));
                }
                return;
            }
            m_upload.Enabled = false;
            m_progress.Value = Math.Max(0, Math.Min(100, progress));
            m_timeLeft.Text = string.Format("{0}% sent, {1} left", progress, timeLeft.ToString(@"hh\:mm\:ss"));
        }

        /// <summary>
        /// Shows how the upload ended; after a success, a link opens the uploaded document.
        /// </summary>
        public void updateComplete(string message, string fileId, bool isError)
        {
            m_fileId = fileId;
            m_status.Text = message;
            m_status.ForeColor = isError ? Color.Firebrick : Colors.ProjectBlue;
            m_openDocument.Visible = !isError && fileId != null;
            m_upload.Enabled = isError && SelectedFolder != null;
            m_cancel.Text = "Close";
        }

        private void Folders_SelectedIndexChanged(object sender, EventArgs e)
        {
            RemoteFolder folder = SelectedFolder;
            m_upload.Enabled = folder != null;
            if (folder != null)
            {
                SelectedFolderChanged?.Invoke(this, folder);
            }
        }
    }
}
