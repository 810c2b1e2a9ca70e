using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Privolio.Services
{
    /// <summary>
    /// One message from the user's socket.
    /// </summary>
    public class SocketManagerMessageEventArgs : EventArgs
    {
        public SocketManagerMessageEventArgs(dynamic obj)
        {
            Obj = obj;
        }

        /// <summary>
        /// Gets the message's parsed JSON.
        /// </summary>
        public dynamic Obj { get; private set; }
    }

    /// <summary>
    /// Keeps a WebSocket open to the user's socket, connecting again after a failure until Stop,
    /// and raises OnMessage for each text message on the thread of the program's windows.
    /// </summary>
    public class SocketConnectionController
    {
        private const string DEFAULT_SOCKET_URL = "wss://www.docservice.example/socket";
        private const int RETRY_DELAY_MS = 5000;

        private readonly string m_userId;
        private readonly SynchronizationContext m_context = UiContext;
        private CancellationTokenSource m_stop;
        private ClientWebSocket m_socket;

        /// <summary>
        /// Gets and sets the context of the program's windows, which messages are raised on; a
        /// balloon tip shows only from that thread. Without one, messages are raised on the
        /// socket's thread.
        /// </summary>
        public static SynchronizationContext UiContext { get; set; }

        public event EventHandler<SocketManagerMessageEventArgs> OnMessage;

        public SocketConnectionController(string UserId)
        {
            m_userId = UserId;
        }

        public void Start()
        {
            m_stop = new CancellationTokenSource();
            CancellationToken stop = m_stop.Token;
            Task.Run(() => Listen(stop));
        }

        public void Stop()
        {
            m_stop?.Cancel();
            // The close handshake ends the connection at both ends, and with it the receive.
            ClientWebSocket socket = m_socket;
            if (socket != null && socket.State == WebSocketState.Open)
            {
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Stopped", CancellationToken.None);
            }
        }

        private async Task Listen(CancellationToken stop)
        {
            var address = new Uri((Environment.GetEnvironmentVariable("PRIVOLIO_SOCKET_URL") ?? DEFAULT_SOCKET_URL) + "?userId=" + Uri.EscapeDataString(m_userId));
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using (var socket = new ClientWebSocket())
                    {
                        m_socket = socket;
                        // Not cancelled by Stop: under Mono that aborts the socket later without
                        // closing its connection. Stop ends a connected socket with the close
                        // handshake instead.
                        await socket.ConnectAsync(address, CancellationToken.None);
                        stop.ThrowIfCancellationRequested();
                        await Receive(socket);
                    }
                    if (stop.IsCancellationRequested)
                    {
                        return;
                    }
                    Logger.Logger.Log(DateTime.Now + " Socket connection to " + address + " closed by the server.");
                }
                catch (Exception e)
                {
                    if (stop.IsCancellationRequested)
                    {
                        return;
                    }
                    Logger.Logger.Log(DateTime.Now + " Socket connection to " + address + " failed: " + e.Message);
                }
                try
                {
                    await Task.Delay(RETRY_DELAY_MS, stop);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private async Task Receive(ClientWebSocket socket)
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    Raise(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
        }

        /// <summary>
        /// Parses a message and hands it to OnMessage; one that can't be read or handled is logged.
        /// </summary>
        private void Raise(string text)
        {
            SendOrPostCallback raise = _ =>
            {
                try
                {
                    OnMessage?.Invoke(this, new SocketManagerMessageEventArgs(JsonConvert.DeserializeObject(text)));
                }
                catch (Exception e)
                {
                    Logger.Logger.Log(DateTime.Now + " Socket message not handled: " + e.Message);
                }
            };
            if (m_context != null)
            {
                m_context.Post(raise, null);
            }
            else
            {
                raise(null);
            }
        }
    }
}
