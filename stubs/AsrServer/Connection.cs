// Part of the stand-in recognition service: serves WebSocket connections on 127.0.0.1 with the
// framework's HttpListener. WebSocketSharp-netstandard's own server is not used because on .NET
// it drops a connection whose first message comes while it is still opening the socket.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AsrServer
{
    /// <summary>One WebSocket connection; a subclass answers its messages.</summary>
    public abstract class Connection
    {
        private HttpListenerContext m_context;
        private WebSocket m_ws;

        protected abstract void OnText(string text);
        protected abstract void OnBinary(byte[] data);
        protected virtual void OnClosed() { }

        public void Send(string text)
        {
            lock (this)
                m_ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>Ends the connection without a closing handshake.</summary>
        public void Drop()
        {
            m_context.Response.Abort();
        }

        /// <summary>Listens on ws://127.0.0.1:port/ until the listener is stopped.</summary>
        public static HttpListener Serve(int port, Func<Connection> create)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    Connection connection = create();
                    _ = Task.Run(() => connection.Run(context));
                }
            });
            return listener;
        }

        private async Task Run(HttpListenerContext context)
        {
            m_context = context;
            try
            {
                m_ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
                byte[] buffer = new byte[16384];
                MemoryStream message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await m_ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await m_ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    if (result.MessageType == WebSocketMessageType.Text)
                        OnText(Encoding.UTF8.GetString(message.ToArray()));
                    else
                        OnBinary(message.ToArray());
                    message.SetLength(0);
                }
            }
            catch (Exception)
            {
                // A dropped connection or a request that is no WebSocket handshake ends here.
            }
            OnClosed();
        }
    }
}
