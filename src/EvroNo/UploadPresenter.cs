using System;
using System.Linq;
using System.Management.Instrumentation;
using System.Windows.Forms;

namespace EvroNo
{
    /// <summary>
    /// Forwards view events to the model, and the model's loading and progress to the view.
    /// </summary>
    public class UploadPresenter
    {
        private UploadModel model;
        private Uploading view;
        private bool needSilentUpdate;

        // Constructor
        public UploadPresenter(UploadModel model, Uploading view)
        {
            this.model = model;
            this.view = view;

            // With cached folders already on screen, the refresh runs silently and shows no
            // loading indicator.
            needSilentUpdate = !this.model.IsEmptyFolderSet;

            this.view.UploadingFilename = model.UploadingFilename;
            this.view.DefaultFolder = this.model.DefaultFolder;

            // event from primary control which occurs after cancel button is clicked
            this.view.UploadingCancel += View_UploadingCancel;

            // event from primary control which occurs after the user selects a folder
            this.view.SelectedFolderChanged += View_SelectedFolderChanged;

            // event from primary control which occurs after upload button is clicked
            this.view.UploadingRequested += View_UploadingRequested;

            // event from model which occurs when folder loading starts
            this.model.LoadingIsStarted += () =>
            {
                if (!needSilentUpdate)
                {
                    this.view.LoadingIndicator(true);
                }
            };

            // event from model which occurs after data is retrieved from the server
            this.model.LoadingIsFinished += () =>
            {
                if (!needSilentUpdate)
                {
                    this.view.LoadingIndicator(false);
                }

                // Runs after every load, silent or not. It replaces the list with the server copy
                // and reselects the saved folder.
                this.view.Folders              = this.model.Folders.ToList();
                this.view.SelectedFolder       = this.model.SelectedFolder;
            };

            // event from model which occurs after a part of the document is uploaded
            this.model.UploadProgress += (int val, TimeSpan timeLeft) =>
            {
                this.view.SetUploadProgress(val, timeLeft);
            };
        }

        /// <summary>
        /// Nothing awaits this async void handler, so failures are handled here. A cancelled upload
        /// is ignored, and unlisted errors close the view after a message.
        /// </summary>
        private async void View_UploadingRequested(object sender, RemoteFolder e)
        {
            try
            {
                var fileId = await model.Upload(e);
                // A null result is reported to the view with the error flag set and no document id.
                if (fileId == null)
                {
                    //Unable to upload file, please try again.
                    view.updateComplete("Unable to upload file, please try again.", null, true);
                }
                else
                {
                    //Document successfully uploaded to PrivoLio.
                    view.updateComplete("Document successfully uploaded to PrivoLio.", fileId, false);
                    MessageBox.Show("Document successfully uploaded to PrivoLio.");
                }
            }
            catch (LockedFilesException)
            {
                MessageBox.Show("The file you are trying to upload is being used by another process. Please close any application that are using this file.");
            }
            catch (NoInternetConnectionException)
            {
                if (view != null)
                {
                    MessageBox.Show("No internet or poor connection. Please try again.");
                    view.Close();
                }
            }
            catch (UploadingCancelledException)
            {
            }
            catch (Exception)
            {
                if(view != null)
                {
                    MessageBox.Show("Unable to upload file, please try again.");
                    view.Close();
                }
            }
        }

        private void View_SelectedFolderChanged(object sender, RemoteFolder e)
        {
            model.SelectedFolder = e;
        }

        /// <summary>
        /// Callers get no completion or error from this async void method. All load failures are
        /// handled inside.
        /// </summary>
        public async void Run()
        {
            view.Show();

            // The Unsorted default has no folder picker to fill, so no folder load is made.
            if (model.DefaultFolder == SharedSettings.DefaultFolder.Unsorted)
            {
                return;
            }

            // With no cached folders the load is not silent, so the view shows its loading
            // indicator until data arrives.
            if (model.Folders.Count == 0)
            {
                // here "try" is needed for the rare case when the user does not connect after the notification.
                try
                {
                    // Failures other than a lost connection leave the view open, with the loading
                    // indicator stopped.
                    await model.LoadFolders();
                }
                catch (NoInternetConnectionException)
                {
                    MessageBox.Show("No internet or poor connection. Please try again.");
                    view.Close();
                }
                catch
                {
                    view.LoadingIndicator(false);
                }
            }
            else
            {
                // The cached list is shown at once and then refreshed from the server.
                view.Folders = model.Folders.ToList();
                view.SelectedFolder = model.SelectedFolder;

                try
                {
                    await model.LoadFolders();
                }
                catch (NoInternetConnectionException)
                {
                    MessageBox.Show("No internet or poor connection. Please try again.");
                    view.Close();
                }
                catch
                {
                }
            }
        }

        private void View_UploadingCancel()
        {
            model.CancelUploading();
        }
    }
}
