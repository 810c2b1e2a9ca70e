/*
 * Drives the context-menu extension, the sign-in and upload windows, the folder service and the
 * Common helper end to end against the local test server that ServerFixture starts. Each test gets
 * a fresh settings folder from IsolatedSettings and seeds its session and default folder through
 * SettingsManager. It then runs its windows on the shared windows' thread through Ui.Run, which
 * hands back the message-box texts shown. Effects on the server side are read from the line the
 * server prints for each upload, found by file name with UploadOf. Addresses opened in a browser
 * are read from the fake opener's log. Every test here shares one server process, and tests run
 * one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvroNo;
using MRG.Controls.UI;
using SharedSettings;
using Xunit;

namespace PrivoLio.Tests
{
    /// <summary>
    /// The jobs of the Explorer extension, against stubs/PrivoLioServer.
    /// </summary>
    [Collection("server")]
    public class ExtensionTests : IsolatedSettings
    {
        /// <summary>
        /// Signing in with these gives user id 1001 on the server, as the upload tests assert.
        /// </summary>
        private const string EMAIL = "ana@example.org";
        private const string PASSWORD = "ana-secret-1";
        /// <summary>
        /// The message-box texts are compared word for word, so any change to the wording shown to
        /// users breaks these asserts.
        /// </summary>
        private const string UPLOADED = "Document successfully uploaded to PrivoLio.";
        private const string NO_CONNECTION = "No internet or poor connection. Please try again.";

        private readonly ServerFixture m_server;

        public ExtensionTests(ServerFixture server)
        {
            m_server = server;
        }

        /// <summary>
        /// Writes a zero-filled file of the given size under a new unique name in the test's
        /// settings folder, so it is deleted with that folder. The unique name matters because
        /// UploadOf finds the server's line by file name alone.
        /// </summary>
        private string MakeFile(int bytes, string extension = ".pdf")
        {
            string path = Path.Combine(m_configHome, Guid.NewGuid().ToString("N") + extension);
            // The folder may not exist yet when nothing has saved settings before.
            Directory.CreateDirectory(m_configHome);
            File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        /// <summary>
        /// With Unsorted, UploadFile sends at once to folder 0 without asking for a folder, as the
        /// upload tests assert.
        /// </summary>
        private static void UseDefaultFolder(DefaultFolder folder)
        {
            AppSettings settings = new SettingsManager().UserSettings;
            settings.DefaultFolder = folder;
            settings.Save();
        }

        /// <summary>
        /// Signs in against the server and blocks until done; later steps in each test rely on the
        /// session this leaves in the settings file.
        /// </summary>
        private static void SignIn()
        {
            new Common().GetAuthToken(EMAIL, PASSWORD).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Only one selected file with a supported extension gets a menu; an upper-case .JPEG
        /// counts, while .txt, a name with no extension and two selected files all give null.
        /// </summary>
        [Fact]
        public void MenuIsOfferedForExactlyOneFileOfASupportedType()
        {
            ContextMenuStrip menu = new PritaZaExtension().QueryContextMenu(new[] { "/docs/Contract.JPEG" });
            Assert.Equal("Upload to PrivoLio", menu.Items.Cast<ToolStripItem>().Single().Text);
            // The returned menu must still be usable, not disposed, when Explorer's part receives
            // it.
            Assert.False(menu.IsDisposed);

            Assert.Null(new PritaZaExtension().QueryContextMenu(new[] { "/docs/notes.txt" }));
            Assert.Null(new PritaZaExtension().QueryContextMenu(new[] { "/docs/README" }));
            Assert.Null(new PritaZaExtension().QueryContextMenu(new[] { "/docs/a.pdf", "/docs/b.pdf" }));
        }

        [Fact]
        public void UploadWhenSignedOutSignsInSilentlySavesTheSessionAndUploads()
        {
            UseDefaultFolder(DefaultFolder.Unsorted);
            string file = MakeFile(20000);

            var messages = Ui.Run(async () =>
            {
                // The dialog is modal, so the user is set going before the upload starts.
                Func<Task> user = async () =>
                {
                    // With no saved session, UploadFile opens the Login form; the user task polls
                    // until it is open.
                    await Ui.Until(() => Ui.Find<Login>() != null);
                    Login login = Ui.Find<Login>();
                    // In Login, the first CTextBox is taken as the email and the last as the
                    // password.
                    login.Controls.OfType<CTextBox>().First().Text = EMAIL;
                    login.Controls.OfType<CTextBox>().Last().Text = PASSWORD;
                    Ui.Control<Button>(login).PerformClick();
                };
                Task signingIn = user();
                new PritaZaExtension().UploadFile(new[] { file });
                await signingIn;
                await Ui.Until(() => Ui.Messages.Contains(UPLOADED));
            });

            Assert.Equal(new[] { UPLOADED }, messages);
            // A Unsorted upload reaches the server under the signed-in user and folder 0.
            Assert.Contains("user 1001, folder 0,", m_server.UploadOf(file));
            AppSettings settings = new SettingsManager().UserSettings;
            Assert.NotEqual("", settings.AccessToken);
            Assert.Equal("1001", settings.UserId);
            // Expires is in epoch seconds, about a day ahead: 86400 is 24 hours, and the lower
            // bound leaves 100 seconds for the test's own run time.
            Assert.InRange(settings.Expires - new Common().GetCurrentEpochTime(), 86300, 86400);
            Assert.NotEqual(PASSWORD, settings.Password);
            // The password is stored encrypted with StringCipher under Common's
            // encryptionPassword, and decrypting it gives the typed password back.
            Assert.Equal(PASSWORD, StringCipher.Decrypt(settings.Password, new Common().encryptionPassword));
        }

        [Fact]
        public void LoginShowsAMessageForEachFailureAndStaysOpen()
        {
            var messages = Ui.Run(async () =>
            {
                var login = new Login();
                login.Show();
                var boxes = login.Controls.OfType<CTextBox>().ToList();
                // Both boxes are still empty here, which gives the first message; the wrong
                // password then gives the second.
                Ui.Control<Button>(login).PerformClick();
                boxes[0].Text = EMAIL;
                boxes[1].Text = "wrong";
                Ui.Control<Button>(login).PerformClick();
                await Ui.Until(() => Ui.Messages.Count == 2);

                // Nothing listens on loopback port 1, so connections fail at once. The Login made
                // next keeps that address, and the real one is restored before the click.
                ServerFixture.UseApi("http://127.0.0.1:1/api_v3/");
                var offline = new Login();
                ServerFixture.UseApi(m_server.Address + "/api_v3/");
                offline.Show();
                offline.Controls.OfType<CTextBox>().First().Text = EMAIL;
                offline.Controls.OfType<CTextBox>().Last().Text = PASSWORD;
                Ui.Control<Button>(offline).PerformClick();
                await Ui.Until(() => Ui.Messages.Count == 3);

                // A failed sign-in leaves both windows open for another try.
                Assert.True(login.Visible && offline.Visible);
            });

            Assert.Equal(new[] { "Please enter your email and password.", "Wrong email or password. Please try again.", NO_CONNECTION }, messages);
            // No failure saves a token.
            Assert.Equal("", new SettingsManager().UserSettings.AccessToken);
        }

        [Fact]
        public async Task ExpiredTokenIsRenewedWithTheSavedPasswordAndTheUploadUsesTheNewOne()
        {
            SignIn();
            AppSettings settings = new SettingsManager().UserSettings;
            settings.AccessToken = "expired";
            // An Expires of 1000 epoch seconds lies long in the past, so UploadFiles must sign in
            // again with the saved password before it sends.
            settings.Expires = 1000;
            settings.Save();

            string documentId = await new Common().UploadFiles(new[] { MakeFile(100) });

            Assert.NotNull(documentId);
            AppSettings renewed = new SettingsManager().UserSettings;
            Assert.NotEqual("expired", renewed.AccessToken);
            // The renewed token is written back to the settings file, with an expiry in the
            // future.
            Assert.True(renewed.Expires > new Common().GetCurrentEpochTime());
        }

        [Fact]
        public void UnsortedUploadsAtOnceWithProgressAndTimeLeft()
        {
            UseDefaultFolder(DefaultFolder.Unsorted);
            SignIn();
            string file = MakeFile(300000);

            var messages = Ui.Run(async () =>
            {
                new PritaZaExtension().UploadFile(new[] { file });
                await Ui.Until(() => Ui.Messages.Contains(UPLOADED));
                Uploading window = Ui.Find<Uploading>();
                // At the end of the upload the bar reads 100 and a label reads like "100% sent, …
                // left".
                Assert.Equal(100, Ui.Control<ProgressBar>(window).Value);
                Assert.Contains(window.Controls.OfType<Label>(), label => label.Text.StartsWith("100% sent, ") && label.Text.EndsWith(" left"));
                Assert.True(Ui.Control<LinkLabel>(window, "Open the document").Visible);
            });

            Assert.Equal(new[] { UPLOADED }, messages);
            // The server line ends with the folder, the file's name and its size in bytes.
            Assert.EndsWith("folder 0, file " + Path.GetFileName(file) + ", 300000 bytes", m_server.UploadOf(file));
        }

        [Fact]
        public void ChooseFolderListsFoldersUploadsThereLinksTheDocumentAndPreselectsItNextTime()
        {
            SignIn();
            string file = MakeFile(1000);
            // The browser log is shared by all tests, so only entries past this count belong to
            // this test.
            int opened = Browser.Opened.Length;

            Ui.Run(async () =>
            {
                var view = new Uploading();
                new UploadPresenter(new UploadModel(new SettingsManager().UserSettings, file), view).Run();
                // The loading circle shows while the folder list is fetched and hides once folders
                // arrive.
                Assert.True(Ui.Control<LoadingCircle>(view).Visible);
                await Ui.Until(() => view.Folders.Count > 0);
                Assert.False(Ui.Control<LoadingCircle>(view).Visible);
                Assert.Equal(new[] { "Contracts", "Invoices" }, view.Folders.Select(f => f.Name));

                // Index 1 is Invoices, which the server line below reports as folder 12.
                view.SelectedFolder = view.Folders[1];
                Ui.Control<Button>(view, "Upload").PerformClick();
                await Ui.Until(() => Ui.Messages.Contains(UPLOADED));
                // LinkLabel raises LinkClicked only through its protected OnLinkClicked, so it is
                // called through reflection to open the document.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Ui.Control<LinkLabel>(view, "Open the document"), new object[] { new LinkLabelLinkClickedEventArgs(null) });
                view.Close();

                var next = new Uploading();
                // The second presenter lists the saved folders at once, checked without waiting,
                // and preselects the folder chosen last time.
                new UploadPresenter(new UploadModel(new SettingsManager().UserSettings, file), next).Run();
                Assert.Equal(2, next.Folders.Count);
                Assert.Equal("Invoices", next.SelectedFolder.Name);
                await Browser.Await(opened + 1);
            });

            string line = m_server.UploadOf(file);
            Assert.Contains("user 1001, folder 12,", line);
            // The document id is taken as the third token of the server line split on spaces and
            // colons.
            string documentId = line.Split(' ', ':')[2];
            // The opened address is the web app's document page for that id.
            Assert.Equal("https://app.docsign.example/webapp/document/" + documentId, Browser.Opened.Last());
        }

        [Fact]
        public void CancelStopsARunningUploadWithoutAnError()
        {
            UseDefaultFolder(DefaultFolder.Unsorted);
            SignIn();
            // At 80000000 bytes the upload is still running when Cancel is clicked after the first
            // progress.
            string file = MakeFile(80000000);

            var messages = Ui.Run(async () =>
            {
                new PritaZaExtension().UploadFile(new[] { file });
                await Ui.Until(() => Ui.Find<Uploading>() != null && Ui.Control<ProgressBar>(Ui.Find<Uploading>()).Value > 0);
                Ui.Control<Button>(Ui.Find<Uploading>(), "Cancel").PerformClick();
                // Three seconds gives the window time to close and any error box time to appear.
                await Task.Delay(3000);
                Assert.Null(Ui.Find<Uploading>());
            });

            Assert.Empty(messages);
            // A cancelled upload leaves no upload line on the server.
            Assert.Null(m_server.UploadOf(file));
        }

        [Fact]
        public void FileInUseIsReportedAndNothingIsSent()
        {
            UseDefaultFolder(DefaultFolder.Unsorted);
            SignIn();
            string file = MakeFile(1000);

            // FileShare.None holds the file exclusively, so the extension's open of it fails while
            // this stream lives.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var messages = Ui.Run(async () =>
                {
                    new PritaZaExtension().UploadFile(new[] { file });
                    await Ui.Until(() => Ui.Messages.Count > 0);
                });
                Assert.Equal(new[] { "The file you are trying to upload is being used by another process. Please close any application that are using this file." }, messages);
            }
            Assert.Null(m_server.UploadOf(file));

            // A read-only file is not in use. Root may write it anyway; the immutable flag keeps
            // even root to reading it.
            string readOnly = MakeFile(1000);
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            Process.Start("chattr", "+i \"" + readOnly + "\"").WaitForExit();
            try
            {
                Assert.Equal(new[] { UPLOADED }, Ui.Run(async () =>
                {
                    new PritaZaExtension().UploadFile(new[] { readOnly });
                    await Ui.Until(() => Ui.Messages.Count > 0);
                }));
            }
            finally
            {
                // The immutable flag is cleared so that Dispose can delete the settings folder.
                Process.Start("chattr", "-i \"" + readOnly + "\"").WaitForExit();
            }
        }

        [Fact]
        public async Task FormsLinkOrElseTheMainPageOpensInTheBrowser()
        {
            int opened = Browser.Opened.Length;
            var common = new Common();
            // Signed out, there is no forms link.
            Assert.Null(await common.GetUserFormsLink());
            SignIn();
            string link = await common.GetUserFormsLink();
            Assert.Equal(m_server.Address + "/app/en/forms", link);

            common.OpenPritaZaMainPage(link);
            // Waiting for the first open keeps the order of the two log entries fixed.
            await Browser.Await(opened + 1);
            common.OpenPritaZaMainPage(null);

            // Passing null opens the main page address, urlPrivoLio.
            Assert.Equal(new[] { link, common.urlPrivoLio }, (await Browser.Await(opened + 2)).Skip(opened));
        }

        [Fact]
        public async Task SignOutClearsTheSessionAndTheNextUploadAsksToSignIn()
        {
            SignIn();
            new Common().SignOut();

            AppSettings settings = new SettingsManager().UserSettings;
            // Concatenation checks that both the token and the password are empty at once.
            Assert.Equal("", settings.AccessToken + settings.Password);
            Assert.Equal(0, settings.Expires);
            // After sign-out, an upload check throws UnauthorizedException instead of asking the
            // server.
            await Assert.ThrowsAsync<UnauthorizedException>(() => new Common().CanUploadFiles(new[] { MakeFile(10) }));
        }

        [Fact]
        public async Task FolderStructureFailsAsRejectedCredentialsOrAsNoConnection()
        {
            // Signed out, the server rejects the folder request, which surfaces as
            // InvalidCredentialsException.
            await Assert.ThrowsAsync<InvalidCredentialsException>(() => new FolderService(new SettingsManager().UserSettings).GetFolderStructure());
            // In the window, with no folders saved, the loading indicator stops.
            Ui.Run(async () =>
            {
                var view = new Uploading();
                new UploadPresenter(new UploadModel(new SettingsManager().UserSettings, MakeFile(10)), view).Run();
                Assert.True(Ui.Control<LoadingCircle>(view).Visible);
                await Ui.Until(() => !Ui.Control<LoadingCircle>(view).Visible);
            });

            ServerFixture.UseApi("http://127.0.0.1:1/api_v3/");
            try
            {
                // An unreachable API gives NoInternetConnectionException instead.
                await Assert.ThrowsAsync<NoInternetConnectionException>(() => new FolderService(new SettingsManager().UserSettings).GetFolderStructure());
            }
            finally
            {
                // The real API address is restored even if the assert fails, since later tests
                // share the environment.
                ServerFixture.UseApi(m_server.Address + "/api_v3/");
            }
        }

        [Fact]
        public void SavedFoldersComeBackWithCommasInNamesAndAnUnreadableSelectionIsNone()
        {
            AppSettings settings = new SettingsManager().UserSettings;
            var service = new FolderService(settings);
            service.SaveFolders(new[] { new RemoteFolder(3, "Offers, 2026"), new RemoteFolder(4, "Misc") }.ToList());
            // SelectedFolder is changed on this object only, not saved, and the FolderService at
            // the end reads it from this same object.
            settings.SelectedFolder = "no folder";

            // A fresh SettingsManager reads the file, showing that SaveFolders wrote the folders
            // there.
            var folders = new FolderService(new SettingsManager().UserSettings).LoadFolders();
            Assert.Equal(new[] { "3 Offers, 2026", "4 Misc" }, folders.Select(f => f.Id + " " + f.Name));
            // "no folder" does not parse as a saved selection, so none is returned.
            Assert.Null(new FolderService(settings).LoadSelectedFolder());
        }

        [Fact]
        public void WatermarkShowsWhileEmptyAndGoesWhenTextIsTyped()
        {
            Ui.Run(async () =>
            {
                var form = new Form();
                var box = new CTextBox { WaterMark = "Email" };
                form.Controls.Add(box);
                form.Show();
                // While the box is empty, the watermark is the box's only Panel child.
                Panel watermark = Ui.Control<Panel>(box);

                box.Text = "a";
                Assert.Empty(box.Controls);
                // The removed watermark is disposed; a refresh of it paints nothing.
                watermark.Refresh();
                box.Text = "";
                // Clearing the text puts a single watermark panel back.
                Assert.Single(box.Controls.OfType<Panel>());
                await Task.Yield();
            });
        }
    }
}
