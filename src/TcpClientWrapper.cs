using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MobileHotspot
{
    /// <summary>
    /// The link to the controller. Messages are UTF-8 text lines ending in "\n" both ways; a
    /// trailing "\r" is dropped. Received text is never reported, because "@@" commands carry the
    /// password.
    /// </summary>
    public sealed class TcpClientWrapper : IDisposable
    {
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private TcpClient client;
        private NetworkStream stream;
        private volatile bool disconnecting;

        public event Action<string> StatusChanged;
        public event Func<string, Task> MessageReceived;
        public event Action<Exception> ErrorOccurred;
        public event Action Disconnected;

        /// <summary>
        /// Throws when the connection is refused or not made within the timeout. Once connected,
        /// messages are read in the background until the connection ends.
        /// </summary>
        public async Task ConnectAsync(string host, int port, int timeoutMilliseconds)
        {
            client = new TcpClient();
            Task connect = client.ConnectAsync(host, port);
            if (await Task.WhenAny(connect, Task.Delay(timeoutMilliseconds)) != connect)
            {
                client.Close();
                throw new TimeoutException("no connection to " + host + ":" + port + " within " + timeoutMilliseconds + " ms.");
            }

            await connect;
            stream = client.GetStream();
            RaiseStatusChanged("connected to " + host + ":" + port + ".");
            _ = ReadMessagesAsync(new StreamReader(stream, new UTF8Encoding(false)));
        }

        /// <summary>
        /// Sends from the main loop and from a message handler are serialised. A failure raises
        /// ErrorOccurred and is thrown to the caller.
        /// </summary>
        public async Task SendAsync(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message + "\n");
            await sendLock.WaitAsync();
            try
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("not connected.");
                }

                await stream.WriteAsync(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                RaiseErrorOccurred(ex);
                throw;
            }
            finally
            {
                sendLock.Release();
            }

            RaiseStatusChanged("sent " + message + ".");
        }

        /// <summary>
        /// After this call neither Disconnected nor ErrorOccurred is raised. Safe after a failed
        /// connect and when called more than once.
        /// </summary>
        public void Disconnect()
        {
            disconnecting = true;
            if (client != null)
            {
                client.Close();
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Each message is handled to the end before the next one is read. End of stream means
        /// the controller closed the connection.
        /// </summary>
        private async Task ReadMessagesAsync(StreamReader reader)
        {
            try
            {
                string message;
                while ((message = await reader.ReadLineAsync()) != null)
                {
                    Func<string, Task> handler = MessageReceived;
                    if (handler != null)
                    {
                        await handler(message);
                    }
                }

                Action disconnected = Disconnected;
                if (!disconnecting && disconnected != null)
                {
                    disconnected();
                }
            }
            catch (Exception ex)
            {
                RaiseErrorOccurred(ex);
            }
        }

        private void RaiseStatusChanged(string message)
        {
            Action<string> handler = StatusChanged;
            if (handler != null)
            {
                handler(message);
            }
        }

        private void RaiseErrorOccurred(Exception ex)
        {
            Action<Exception> handler = ErrorOccurred;
            if (!disconnecting && handler != null)
            {
                handler(ex);
            }
        }
    }
}
