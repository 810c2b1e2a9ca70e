/*
 * Signs a user in to a document web service, keeps the session in shared user settings, and
 * uploads a selected file with progress reporting and cancellation. GetAuthToken posts the
 * credentials and stores the token, the user id, an expiry and the encrypted password in
 * AppSettings. UserSignedIn reads those settings and silently logs in again when the token is
 * missing or expired. Every authenticated request (GetUserFormsLink, UploadFiles) first goes
 * through that check, then sends the stored token and user id as headers. A running upload can be
 * cancelled through the CancellationTokenSource field it shares with CancelFileUploading.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using SharedSettings;
using System.Threading;
using System.Windows.Forms;
using MRG.Controls.UI;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using Microsoft.Win32;

namespace EvroNo
{
    public class Common
    {
        public string encryptionPassword = @"ENCRYPTION_PASSWORD_PLACEHOLDER";
        public string key = "APP_KEY_PLACEHOLDER";
        public string url = "https://www.docservice.example/api_v3/";
        public readonly string urlPrivoLio = "https://www.docservice.example";

        /// <summary>
        /// Forces TLS 1.2 for the whole process. The PRIVOLIO_API_URL environment variable, if set,
        /// replaces the base URL. Endpoint names such as "users/login" are appended directly, so
        /// the base URL must end with a slash.
        /// </summary>
        public Common()
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            url = Environment.GetEnvironmentVariable("PRIVOLIO_API_URL") ?? url;
        }

        /// <summary>
        /// Set only while UploadFiles is running and cleared in its finally block, so
        /// CancelFileUploading has something to cancel only during an upload.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Receives the upload percentage (0 to 100) and the estimated time left, invoked from the
        /// progress callback built in UploadFiles.
        /// </summary>
        public Action<int, TimeSpan> UploadProgress { get; set; }

        private class AuthResponse
        {
            public int ExpiresIn { get; set; }
            public string TokenType { get; set; }
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }
            public string Scope { get; set; }
            public int LastLogin { get; set; }
        }

        public int GetCurrentEpochTime()
        {
            // Whole seconds since the Unix epoch, truncated to int. The result is compared against
            // AppSettings.Expires, which is stored in the same unit.
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public void OpenPritaZaMainPage(string link)
        {
            if (link == null)
            {
                OpenInBrowser(urlPrivoLio);
                return;
            }
            OpenInBrowser(link);
        }

        /// <summary>
        /// Keeps the email but clears the password, so UserSignedIn afterwards cannot log in again
        /// on its own and returns false.
        /// </summary>
        public void SignOut()
        {
            SettingsManager manager = new SettingsManager();
            AppSettings settings = manager.UserSettings;
            settings.AccessToken = string.Empty;
            settings.Password = string.Empty;
            settings.Expires = 0;
            settings.Save();
        }

        /// <summary>
        /// Never returns false. A non-OK status is rethrown as InvalidCredentialsException, and any
        /// other failure becomes NoInternetConnectionException, including a response that is not
        /// valid JSON.
        /// </summary>
        public async Task<bool> GetAuthToken(string email, string password)
        {
            SettingsManager manager = new SettingsManager();
            AppSettings settings = manager.UserSettings;
            HttpClient httpClient = new HttpClient();
            httpClient.Timeout = new TimeSpan(0, 0, 45);
            FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = email,
                ["password"] = password
            });
            httpClient.DefaultRequestHeaders.Add("appKey", key);
            try
            {
                HttpResponseMessage response = await httpClient.PostAsync(url + "users/login", content);
                string data = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    dynamic json = JsonConvert.DeserializeObject(data);
                    settings.Email = email;
                    settings.Password = StringCipher.Encrypt(password, encryptionPassword);
                    settings.AccessToken = json["token"].Value;
                    // Round-trips through int so the stored id is plain digits whether the JSON
                    // held a number or a numeric string, e.g. 42 or "42" both become "42".
                    settings.UserId = Convert.ToInt32(json["userId"].Value).ToString();
                    // The token is treated as valid for one day from now, e.g. a login at epoch
                    // 1000 stays valid until 87400.
                    settings.Expires = GetCurrentEpochTime() + 86400;
                    settings.Save();
                    return true;
                }
                throw new InvalidCredentialsException();
            }
            catch (InvalidCredentialsException)
            {
                throw new InvalidCredentialsException();
            }
            catch (Exception ex)
            {
                throw new NoInternetConnectionException();
            }
        }

        /// <summary>
        /// Returns true without a network call while the stored token is unexpired. Otherwise it
        /// logs in again with the stored email and decrypted password. Exceptions from that login
        /// propagate to the caller instead of yielding false.
        /// </summary>
        public async Task<bool> UserSignedIn()
        {
            SettingsManager manager = new SettingsManager();
            AppSettings settings = manager.UserSettings;

            bool SignedIn = false;
            if (settings.AccessToken != string.Empty)
            {
                if (GetCurrentEpochTime() <= settings.Expires)
                {
                    SignedIn = true;
                }
                else
                {
                    // Re-login is only attempted when both an email and a saved password exist.
                    // After SignOut the password is empty, so this branch returns false.
                    if (settings.Email.Length > 0 && settings.Password.Length > 0)
                    {
                        if (await GetAuthToken(settings.Email, StringCipher.Decrypt(settings.Password, encryptionPassword)))
                        {
                            SignedIn = true;
                        }
                    }
                }
            }
            else
            {
                if (settings.Email.Length > 0 && settings.Password.Length > 0)
                {
                    if (await GetAuthToken(settings.Email, StringCipher.Decrypt(settings.Password, encryptionPassword)))
                    {
                        SignedIn = true;
                    }
                }
            }
            return SignedIn;
        }
        /// <summary>
        /// Checks sign-in, then tries to open every path. The first path that cannot be opened
        /// raises LockedFilesException naming it. An empty list passes.
        /// </summary>
        public async Task<bool> CanUploadFiles(IEnumerable<string> selectedItemPaths)
        {
            bool loggedIn = await UserSignedIn();
            if (!loggedIn)
            {
                throw new UnauthorizedException();
            }
            foreach (string path in selectedItemPaths)
            {
                if (IsFileLocked(path))
                {
                    throw new LockedFilesException(path);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null for a non-OK response or any failure inside the try block. Exceptions
        /// raised by UserSignedIn happen before that block and still reach the caller.
        /// </summary>
        public async Task<string> GetUserFormsLink()
        {
            if (!await UserSignedIn())
            {
                return null;
            }
            SettingsManager manager = new SettingsManager();
            AppSettings settings = manager.UserSettings;
            HttpClient httpClient = new HttpClient();
            httpClient.Timeout = new TimeSpan(0, 0, 45);
            httpClient.DefaultRequestHeaders.Add("appKey", key);
            httpClient.DefaultRequestHeaders.Add("token", settings.AccessToken);
            httpClient.DefaultRequestHeaders.Add("userId", settings.UserId);
            try
            {
                HttpResponseMessage res = await httpClient.GetAsync(url + "app/getLink?link=/en/forms");
                string data = await res.Content.ReadAsStringAsync();
                if (res.StatusCode == HttpStatusCode.OK)
                {
                    dynamic json = JsonConvert.DeserializeObject(data);
                    return json["location"].Value;
                }
                return null;
            }
            catch (InvalidCredentialsException)
            {
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the server id of the uploaded document as a string, or null when the server
        /// answers with a status other than OK.
        /// </summary>
        public async Task<string> UploadFiles(IEnumerable<string> selectedItemPaths, int folderId = 0)
        {
            if (!await CanUploadFiles(selectedItemPaths))
            {
                return null;
            }
            // Read after CanUploadFiles, which may have renewed the token.
            SettingsManager manager = new SettingsManager();
            AppSettings settings = manager.UserSettings;
            string path = "";
            // temperory show only first selected to be uploaded.
            foreach (string spath in selectedItemPaths)
            {
                path = spath;
                break;
            }
            // Only reached with an empty selection, because CanUploadFiles accepts an empty list.
            if (path == string.Empty)
            {
                return null;
            }
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("appKey", key);
            httpClient.DefaultRequestHeaders.Add("token", settings.AccessToken);
            httpClient.DefaultRequestHeaders.Add("userId", settings.UserId);
            var formData = new MultipartFormDataContent();
            // The server also receives the local path as "url", together with folderId; the
            // default of 0 is sent as "0".
            formData.Add(new StringContent(folderId.ToString()), "folderId");
            formData.Add(new StringContent(path), "url");
            formData.Add(new StringContent("LOCAL"), "uploadType");
            formData.Add(new StringContent("true"), "forceFolder");
            // The file part is always labelled application/pdf, whatever the file's actual type.
            formData.Add(CreateFileContent(path, "application/pdf"));

            cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // create instance of custom progress content and specify callback handler method
                var progressContent = new ProgressableStreamContent(formData, 4096, (sent, total, timeLeft) =>
                {
                    // Computes the percentage from bytes sent and total bytes, e.g. 2048 of 8192
                    // gives 25, which is rounded to the nearest int before UploadProgress is
                    // called.
                    var percentage = ((double)sent / total) * 100;

                    if (UploadProgress != null)
                        UploadProgress.Invoke((int)Math.Round(percentage), timeLeft);
                });

                // No timeout is set on this client, so HttpClient's default applies. A timeout
                // surfaces as a TaskCanceledException, which the first catch below turns into
                // UploadingCancelledException as well.
                HttpResponseMessage response = await httpClient.PostAsync(url + "upload/multipart", progressContent, cancellationTokenSource.Token);
                string data = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    dynamic json = JsonConvert.DeserializeObject(data);
                    long id = json["id"].Value;
                    return id.ToString();
                }
                return null;
            }
            catch (OperationCanceledException ex)
            {
                throw new UploadingCancelledException();
            }
            catch (Exception ex)
            {
                throw new NoInternetConnectionException();
            }
            finally
            {
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Does nothing when no upload is in progress. Otherwise the pending PostAsync ends with
        /// OperationCanceledException, and UploadFiles reports it as UploadingCancelledException.
        /// </summary>
        public void CancelFileUploading()
        {
            if (cancellationTokenSource == null)
                return;
            cancellationTokenSource.Cancel();
        }

        public void OpenUploadedFile(String fileId)
        {
            OpenInBrowser("https://app.docsign.example/webapp/document/" + fileId);
        }

        /// <summary>
        /// Opens an address in the default browser. Mono's shell execute finds xdg-open but never
        /// starts it, so off Windows xdg-open is started directly.
        /// </summary>
        private void OpenInBrowser(string address)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The address is wrapped in quotes so that it reaches xdg-open as a single
                // argument even when it contains spaces.
                Process.Start("xdg-open", "\"" + address + "\"");
                return;
            }
            Process.Start(address);
        }

        private DateTime FromUnixTime(long unixTime)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Interprets the value as seconds after midnight UTC on 1 January 1970, e.g. 1000
            // gives 00:16:40 UTC that day.
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// Any failure to open the file for reading counts as locked, so a missing file or a denied
        /// permission is reported the same way.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    stream.Close();
                }
            }
            catch
            {
                return true;
            }
            // If it gets here if's okay
            return false;
        }

        private StreamContent CreateFileContent(string path, string contentType)
        {
            string fileName = System.IO.Path.GetFileName(path);
            // The FileStream is handed to the StreamContent and is read when the multipart body is
            // sent.
            StreamContent fileContent = new StreamContent(new FileStream(path, FileMode.Open, FileAccess.Read));
            // Sends the file as the form field "pdf". The file name is placed inside quotes, so a
            // name such as "a b.pdf" keeps its spaces in the header.
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") 
                                                               {
                                                                  Name = "pdf",
                                                                  FileName = "\"" + fileName + "\"" 
                                                               };
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

            return fileContent;
        }

    }

}
