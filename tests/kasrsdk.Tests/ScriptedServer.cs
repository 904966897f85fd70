/*
 * Test doubles around Connection and the SDK's callback interface. ScriptedServer serves a free
 * loopback port. Each accepted connection becomes a Script, which replaces Last, puts every
 * message into Received, and answers text with whatever Reply returns. Recorder turns each
 * KAsrCallBack call into a line in a blocking queue, so a test can take callbacks in order with a
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using AsrServer;
using kasrsdk;

namespace kasrsdk.Tests
{
    /// <summary>
    /// A WebSocket server on 127.0.0.1 whose text replies each test chooses; it keeps what it
    /// receives (strings and byte arrays) and the last connection, to push messages or drop it.
    /// </summary>
    class ScriptedServer : IDisposable
    {
        public readonly BlockingCollection<object> Received = new BlockingCollection<object>();
        /// <summary>
        /// Returning null sends nothing; the default answers no message.
        /// </summary>
        public Func<string, string> Reply = text => null;
        /// <summary>
        /// Written on the listener's thread when a connection arrives and read by the test, so it
        /// only ever names the newest connection.
        /// </summary>
        public Script Last;
        public readonly string Address;
        readonly HttpListener m_listener;

        public ScriptedServer()
        {
            int port = FreePort();
            Address = "ws://127.0.0.1:" + port;
            // The factory runs once per accepted request, before that connection's Run starts.
            m_listener = Connection.Serve(port, () => Last = new Script(this));
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped again, so
            // HttpListener or the client can use the number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => m_listener.Close();

        public class Script : Connection
        {
            readonly ScriptedServer m_server;

            public Script(ScriptedServer server) => m_server = server;

            protected override void OnText(string text)
            {
                m_server.Received.Add(text);
                string reply = m_server.Reply(text);
                if (reply != null)
                    Send(reply);
            }

            protected override void OnBinary(byte[] data) => m_server.Received.Add(data);
        }
    }

    /// <summary>Records each callback as one line, in the order they come.</summary>
    class Recorder : KAsrCallBack
    {
        readonly BlockingCollection<string> m_events = new BlockingCollection<string>();

        /// <summary>
        /// Gives null on timeout instead of throwing, so a test can assert that no further callback
        /// came.
        /// </summary>
        public string Next(int ms = 10000) => m_events.TryTake(out string e, ms) ? e : null;

        public void onWarning(ASR_SDK_WARNING warningType, string content) => m_events.Add("onWarning " + content);
        public void onError(ASR_SDK_ERROR errorType, string content) => m_events.Add("onError " + content);
        public void onRelease(int result) => m_events.Add("onRelease " + result);
        public void onStart(int result, string sessionId) => m_events.Add("onStart " + result + " " + sessionId);
        public void onRecogResult(KAsrRecogResult r) => m_events.Add($"onRecogResult {r.bgTime} {r.edTime} {r.fin} {r.text}");
        public void onStop(int result) => m_events.Add("onStop " + result);
    }
}
