/*
 * Talks to a remote folder service and persists the folder choices in application settings, and
 * supplies an upload content wrapper that reports progress plus the exception types used to signal
 * failures. FolderService fetches the folder list over HTTP, flattens it into one colon-separated
 * string in the settings, and rebuilds it from that string. ProgressableStreamContent copies
 * wrapped content to the request stream in chunks, while a timer recomputes the estimated time
 * left that each progress callback receives.
 */
using Newtonsoft.Json;
using SharedSettings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvroNo
{
    public class FolderService : Common
    {
        /// <summary>
        /// Settings passed in at construction, read and written by every save and load method and
        /// persisted through Save().
        /// </summary>
        private AppSettings settings;
        public FolderService(AppSettings settings)
        {
            this.settings = settings;
        }
        /// <summary>
        /// Posts to "folders/getStructure" with the app key, access token and user id as headers,
        /// then reads the id and name of the first property of each child of
        /// rows.folders.myBox.subFolders.
        /// </summary>
        public async Task<List<RemoteFolder>> GetFolderStructure()
        {
            // Credentials come from a new SettingsManager's UserSettings, not from the settings
            // field.
            var settings = new SettingsManager().UserSettings;
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("appKey", key);
            client.DefaultRequestHeaders.Add("token", settings.AccessToken);
            client.DefaultRequestHeaders.Add("userId", settings.UserId);

            try
            {
                var response = await client.PostAsync(url + "folders/getStructure", null);
                var data = await response.Content.ReadAsStringAsync();
                var structure = new List<RemoteFolder>();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    dynamic jsonResponse = JsonConvert.DeserializeObject<object>(data);

                    foreach (var folder in jsonResponse.rows.folders.myBox.subFolders)
                    {
                        var id = (int)folder.First.id.Value;
                        var name = (string)folder.First.name.Value;
                        structure.Add(new RemoteFolder(id, name));
                    }
                    return structure;
                }
                else
                {
                    throw new InvalidCredentialsException();
                }
            }
            catch (InvalidCredentialsException e)
            {
                throw new InvalidCredentialsException();
            }
            catch
            {
                throw new NoInternetConnectionException();
            }
        }
        public void SaveSelectedFolder(RemoteFolder folder)
        {
            settings.SelectedFolder = folder.Serialize();
            settings.Save();
        }
        /// <summary>
        /// Joins the serialized folders with ':' and no trailing separator, so three folders become
        /// "a:b:c" and an empty list becomes "".
        /// </summary>
        public void SaveFolders(List<RemoteFolder> folders)
        {
            var builder = new StringBuilder();
            var first = true;
            foreach (var folder in folders)
            {
                var separator = string.Empty;
                if (!first) separator = ":";
                var serialized = separator + folder.Serialize();
                first = false;
                builder.Append(serialized);
            }
            settings.FolderStructure = builder.ToString();
            settings.Save();
        }
        /// <summary>
        /// Rebuilds folders by splitting the stored string on ':', so the round trip holds only
        /// while Serialize output contains no ':'. Any error shows the stack trace in a message box
        /// and yields an empty list.
        /// </summary>
        public List<RemoteFolder> LoadFolders()
        {
            try
            {
                var folders = settings.FolderStructure;
                // An empty string stands for no folders; without this check Split would yield one
                // empty entry.
                if (folders.Length == 0) return new List<RemoteFolder>();
                var serializedFolders = folders.Split(':');
                var result = new List<RemoteFolder>();
                foreach (var folder in serializedFolders)
                {
                    result.Add(new RemoteFolder(folder));
                }
                return result;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.StackTrace);
                return new List<RemoteFolder>();
            }

        }
        /// <summary>
        /// Returns null when nothing is stored or when the stored text cannot be turned into a
        /// RemoteFolder.
        /// </summary>
        public RemoteFolder LoadSelectedFolder()
        {
            try
            {
                var selectedFolder = settings.SelectedFolder;
                if (selectedFolder.Length == 0) return null;
                return new RemoteFolder(selectedFolder);
            }
            catch
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Wraps another HttpContent so an upload reports bytes sent, the total size and an estimated
    /// time left.
    /// </summary>
    internal class ProgressableStreamContent : HttpContent
    {
        /// <summary>
        /// 20 KB, that is 20480 bytes per read.
        /// </summary>
        const int defaultBufferSize = 20 * 1024;
        private HttpContent content;
        private int bufferSize;
        private Action<long, long, TimeSpan> progress;
        private long currentBytesTransferred;
        private long totalBytesTransferred;
        private long fileSize;
        private System.DateTime startDate;
        /// <summary>
        /// Stays zero until the timer first fires, so early callbacks report no estimate.
        /// </summary>
        private TimeSpan timeLeft = TimeSpan.Zero;
        /// <summary>
        /// Fires every 500 ms to refresh timeLeft.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(500);

        public ProgressableStreamContent(HttpContent content, Action<long, long, TimeSpan> progress) : this(content, defaultBufferSize, progress)
        {
        }

        public ProgressableStreamContent(HttpContent content, int bufferSize, Action<long, long, TimeSpan> progress)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }

            this.content = content;
            this.bufferSize = bufferSize;
            this.progress = progress;

            // Copies the wrapped content's headers so the request carries the same content type
            // and length.
            foreach (var h in content.Headers)
            {
                this.Headers.Add(h.Key, h.Value);
            }
            timer.Elapsed += (sender, e) =>
            {
                // Estimates from average speed since the start: 10,000,000 bytes total, 2,000,000
                // sent after 4 s gives 500,000 B/s, so 8,000,000 remaining take 16 s, reported as
                // 17 s after adding one second.
                var remainingBytes = fileSize - totalBytesTransferred;
                var time = (System.DateTime.Now - startDate).TotalSeconds;

                var speed = totalBytesTransferred / time;
                var remainingTime = remainingBytes / speed;
                timeLeft = TimeSpan.FromSeconds(remainingTime + 1);
            };
        }

        /// <summary>
        /// Reads the wrapped stream in bufferSize chunks until Read returns zero, calling progress
        /// before each write with the running total, the size and the latest timeLeft.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return Task.Run(async () =>
            {
                var buffer = new Byte[this.bufferSize];
                long size;
                TryComputeLength(out size);
                var uploaded = 0;
                // fileSize and startDate feed the timer's estimate, so they are set around timer
                // start, before any bytes are copied.
                fileSize = size;
                timer.Start();
                startDate = DateTime.Now;
                using (var sinput = await content.ReadAsStreamAsync())
                {
                    while (true)
                    {
                        var length = sinput.Read(buffer, 0, buffer.Length);
                        currentBytesTransferred = length;
                        if (length <= 0) break;

                        uploaded += length;
                        totalBytesTransferred = uploaded;
                        progress?.Invoke(uploaded, size, timeLeft);
                        stream.Write(buffer, 0, length);
                        // Flushing each chunk pushes the bytes on before the next read.
                        stream.Flush();
                    }
                }
                stream.Flush();
                timer.Stop();
            });
        }

        /// <summary>
        /// Uses the wrapped content's Content-Length, or 0 when it has none, and always claims the
        /// length is known.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = content.Headers.ContentLength.GetValueOrDefault();
            return true;
        }

        /// <summary>
        /// Stops the timer on every call, but disposes the wrapped content only when called with
        /// disposing set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
            if (disposing)
            {
                content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Thrown to signal that a file failed to upload, with an optional file name in the message.
    /// </summary>
    class FileUploadingException : Exception
    {
        public FileUploadingException()
        {
        }

        public FileUploadingException(string filename)
            : base(String.Format("File {0} is not uploaded", filename))
        {

        }
    }
    /// <summary>
    /// Thrown by GetFolderStructure for any non-OK response.
    /// </summary>
    class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException()
        {
        }

        public InvalidCredentialsException(string filename)
            : base(String.Format("File {0} is locked", filename))
        {

        }
    }
    /// <summary>
    /// Signals locked files, with an optional file name in the message.
    /// </summary>
    class LockedFilesException : Exception
    {
        public LockedFilesException()
        {
        }

        public LockedFilesException(string filename)
            : base(String.Format("File {0} is locked", filename))
        {

        }
    }
    /// <summary>
    /// Thrown by GetFolderStructure for any failure other than a non-OK status.
    /// </summary>
    class NoInternetConnectionException : Exception
    {
        public NoInternetConnectionException()
        {
        }

        public NoInternetConnectionException(string filename)
            : base(String.Format("File {0} is locked", filename))
        {

        }
    }
    /// <summary>
    /// Signals an unauthorized request, with free text as the message.
    /// </summary>
    class UnauthorizedException : Exception
    {
        public UnauthorizedException()
        {
        }

        public UnauthorizedException(string text)
            : base(text)
        {

        }
    }
    /// <summary>
    /// Signals that an upload was cancelled.
    /// </summary>
    class UploadingCancelledException : Exception
    {
        public UploadingCancelledException()
        {
        }

        public UploadingCancelledException(string filename)
            : base(String.Format("File {0} is locked", filename))
        {

        }
    }
}
