/*
 * Adds a shell context-menu entry that uploads one selected document or image file. CanShowMenu
 * shows the menu only for a single selection with one of seven extensions. CreateMenu rebuilds a
 * shared static strip whose item calls UploadFile with the current selection. UploadFile creates
 * the progress window, model and presenter, awaits the upload check, runs the presenter, then
 * uploads while forwarding progress to the window. An unauthorized failure opens a silent login
 * whose SignedIn event retries the upload after a short delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvroNo.Properties;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using SharedSettings;
using System.Drawing;

namespace EvroNo
{
    [ComVisible(true)]
    [COMServerAssociation(AssociationType.AllFiles)]
    public class PritaZaExtension : SharpContextMenu
    {
        private Common common = new Common();

        /// <summary>
        /// The counter makes a second item fail: {a.PDF} gives ".pdf" at i=1 and returns true,
        /// while {a.pdf, b.png} reaches i=2, skips the continue, and ends with false; an empty
        /// selection also returns false.
        /// </summary>
        protected override bool CanShowMenu()
        {
            bool canShow = false;
            // Only show the menu if a single file is selected...
            int i = 0;
            foreach (string SelectedPath in SelectedItemPaths)
            {
                i++;
                string extension = Path.GetExtension(SelectedPath).ToLower();
                if (extension == ".doc" || extension == ".docx" || extension == ".png" || extension == ".pdf"
                    || extension == ".rtf" || extension == ".jpg" || extension == ".jpeg")
                {
                    if (i == 1)
                    {
                        canShow = true;
                        continue;
                    }
                }
                canShow = false;
                break;
            }
            return canShow;
        }

        protected override ContextMenuStrip CreateMenu()
        {
            BuildMenu();
            return menu;
        }

        /// <summary>
        /// Shared across instances; every BuildMenu call replaces it with a new strip.
        /// </summary>
        private static ContextMenuStrip menu = new ContextMenuStrip();

        public void BuildMenu()
        {
            // The last strip is disposed with its items, and the item goes on a new one.
            menu.Dispose();
            menu = new ContextMenuStrip();

            var item = new ToolStripMenuItem();
            item.Text = "Upload to PrivoLio";
            item.Image = Resources.PrivoLio_icon;
            // SelectedItemPaths is read when the item is clicked, not when the menu is built.
            item.Click += (sender, args) => UploadFile(SelectedItemPaths);

            //  Add the item to the context menu.
            menu.Items.Add(item);
        }

        private void SignIn()
        {
            Login view = new Login();
            view.ShowDialog();
        }

        /// <summary>
        /// Only the first path feeds the model, but the whole sequence goes to the check and upload
        /// calls, so failures of either land in the catch blocks below.
        /// </summary>
        public async void UploadFile(IEnumerable<string> SelectedPaths)
        {
            string FilePath = string.Empty;
            foreach (string SelectedPath in SelectedPaths)
            {
                FilePath = SelectedPath;
                break;
            }

            Uploading uploading = null;

            try
            {
                uploading = new Uploading();

                UploadModel model = new UploadModel(new SharedSettings.SettingsManager().UserSettings, FilePath);

                UploadPresenter presenter = new UploadPresenter(model, uploading);

                // The check is awaited before the presenter runs, so an exception thrown here
                // skips the presenter entirely.
                await common.CanUploadFiles(SelectedPaths);

                model.UploadingCancel += () => common.CancelFileUploading();

                presenter.Run();

                // When the model does not allow an immediate upload, the method stops here.
                if (!model.CanUploadImmediately)
                    return;

                // Progress callbacks are wired only after the presenter has run, just before the
                // upload starts.
                common.UploadProgress = (uploadProgress, timeLeft) =>
                {
                    uploading.SetUploadProgress(uploadProgress, timeLeft);
                };

                // A non-null result counts as success and is handed to the window; null reports
                // failure.
                string message = await common.UploadFiles(SelectedPaths, 0);
                if (message != null)
                {
                    uploading.updateComplete("Document successfully uploaded to PrivoLio.", message, false);
                    MessageBox.Show("Document successfully uploaded to PrivoLio.");
                }
                else
                    uploading.updateComplete("Unable to upload file, please try again.", null, true);
            }
            catch (UnauthorizedException ex)
            {
                Login login = new Login();
                // The retry is chained to sign-in, so the upload restarts only after a successful
                // login.
                login.SignedIn += () => DelayedUpload(SelectedPaths);
                login.IsSilent = true;
                login.ShowDialog();
            }
            catch (LockedFilesException fileEx)
            {
                MessageBox.Show("The file you are trying to upload is being used by another process. Please close any application that are using this file.");
            }
            catch (NoInternetConnectionException ex)
            {
                // The message and close happen only if the progress window was created before the
                // failure.
                if (uploading != null)
                {
                    MessageBox.Show("No internet or poor connection. Please try again.");
                    uploading.Close();
                }
            }
            catch (UploadingCancelledException)
            {
            }
            catch (Exception ex)
            {
                if (uploading != null)
                {
                    MessageBox.Show("Unable to upload file, please try again.");
                    uploading.Close();
                }
            }
        }

        private async Task DelayedUpload(IEnumerable<string> SelectedPaths)
        {
            // The 800 ms pause comes before the upload is restarted from the beginning.
            await Task.Delay(800);
            UploadFile(SelectedPaths);
        }
    }
}
