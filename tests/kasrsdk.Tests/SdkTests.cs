/*
 * Drives KAsrClient against ScriptedServer and checks each call's return code and the callbacks
 * that follow. The client and its logging are set up through static init and release, so parallel
 * runs are switched off for the whole assembly. Every test starts from a fresh default init.
 * Across the tests, -1 marks a bad argument or address. -5 marks a call made in the wrong session
 * state, and -2, -3 and -4 mark the ways a start can fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace kasrsdk.Tests
{
    public class SdkTests
    {
        const string STOP_RES = """{"service_type":"ASR","msg_type":"STOP_SESSION_RES","msg_code":0}""";

        public SdkTests()
        {
            // xUnit builds a new instance for every test, so this default init runs before each
            // one.
            KAsrClient.init(new KAsrSdkLogParam(), new KAsrSdkInitParam());
        }

        /// <summary>
        /// With $$ only doubled braces interpolate; the space before the last brace keeps the
        /// JSON's closing braces from reading as an interpolation end.
        /// </summary>
        static string StartRes(int code) =>
            $$"""{"service_type":"ASR","msg_type":"START_SESSION_RES","msg_code":{{code}},"msg_desc":"code {{code}}","msg_data":{"session_id":"s1"} }""";

        static KAsrAuthParam Auth(string addr)
        {
            // Assigned field by field without new, so KAsrAuthParam is a struct and every field
            // must be set before it is returned.
            KAsrAuthParam auth;
            auth.serverAddr = addr;
            auth.token = "token-1";
            return auth;
        }

        static KAsrAudioFrameData Audio(uint rate = 16000, uint width = 16, uint channels = 1)
        {
            KAsrAudioFrameData audio;
            // Two 16-bit samples. Their values only matter as the bytes Feed expects the server to
            // receive.
            audio.data = new byte[] { 1, 2, 3, 4 };
            audio.sampleRate = rate;
            audio.bitWidth = width;
            audio.channelCount = channels;
            return audio;
        }

        static KAsrClient Client(Recorder rec)
        {
            KAsrClient client = KAsrClient.createAsrInstance();
            client.init(rec);
            return client;
        }

        /// <summary>A client in session with a server that accepts every start and stop.</summary>
        static KAsrClient InSession(ScriptedServer server, Recorder rec)
        {
            // Matches requests by substring; any other text gets no reply.
            server.Reply = text => text.Contains("START_SESSION_REQ") ? StartRes(0) : text.Contains("STOP_SESSION_REQ") ? STOP_RES : null;
            KAsrClient client = Client(rec);
            Assert.Equal(0, client.start(Auth(server.Address)));
            // Arrives asynchronously after start returns 0, carrying session_id s1 from StartRes.
            Assert.Equal("onStart 0 s1", rec.Next());
            return client;
        }

        [Fact]
        public void Logging()
        {
            var modules = new List<string>();
            KAsrSdkLogParam param = new KAsrSdkLogParam { enableLog = true, callback = (module, log) => modules.Add(module) };
            Assert.Equal(0, KAsrClient.init(param, new KAsrSdkInitParam()));
            Client(new Recorder());
            // Expects every log line from init, createAsrInstance and the instance's init to come
            // under the one module name KASRSDK.
            Assert.Equal(new[] { "KASRSDK" }, modules.Distinct());

            param = new KAsrSdkLogParam { enableLog = true, logPath = Path.Combine(Path.GetTempPath(), "no-such-dir", "sdk.log") };
            // A log path in a folder that doesn't exist makes init fail with -1.
            Assert.Equal(-1, KAsrClient.init(param, new KAsrSdkInitParam()));

            param.logPath = Path.GetTempFileName();
            Assert.Equal(0, KAsrClient.init(param, new KAsrSdkInitParam()));
            Client(new Recorder());
            KAsrClient.release();
            Assert.Contains("KASRSDK:init", File.ReadAllText(param.logPath));
        }

        [Fact]
        public void Start()
        {
            using var server = new ScriptedServer();
            var rec = new Recorder();
            KAsrClient client = InSession(server, rec);
            // The first thing the server receives is the start request's JSON text.
            var req = JsonDocument.Parse((string)server.Received.Take()).RootElement;
            Assert.Equal("START_SESSION_REQ", req.GetProperty("msg_type").GetString());
            Assert.Equal("token-1", req.GetProperty("msg_data").GetProperty("token").GetString());
            // A second start while a session is open is refused with -5.
            Assert.Equal(-5, client.start(Auth(server.Address)));

            // An address that isn't a URL fails at once with -1, with no callback.
            Assert.Equal(-1, Client(new Recorder()).start(Auth("not a url")));

            var refused = new Recorder();
            // Nothing listens on a fresh free port. start still returns 0, and the failure comes
            // later as onStart -2.
            Assert.Equal(0, Client(refused).start(Auth("ws://127.0.0.1:" + ScriptedServer.FreePort())));
            Assert.StartsWith("onStart -2 ", refused.Next());
            // Checks that no second callback follows within 500 ms.
            Assert.Null(refused.Next(500));
        }

        [Fact]
        public void RejectedStart()
        {
            using var server = new ScriptedServer();
            var codes = new Queue<int>(new[] { 1, 2, 1001, 7, 0 });
            server.Reply = text => StartRes(codes.Dequeue());
            var rec = new Recorder();
            KAsrClient client = Client(rec);
            foreach (string expected in new[] { "onStart -4 code 1", "onStart -4 code 2", "onStart -3 code 1001", "onStart -2 code 7", "onStart 0 s1" })
            {
                Assert.Equal(0, client.start(Auth(server.Address)));
                Assert.Equal(expected, rec.Next());
            }
        }

        [Fact]
        public void Feed()
        {
            KAsrClient idle = Client(new Recorder());
            // Format is checked before session state: 8 kHz, 8-bit or stereo audio gives -1 even
            // without a session, while valid audio without a session gives -5.
            Assert.Equal(-1, idle.feed(Audio(rate: 8000)));
            Assert.Equal(-1, idle.feed(Audio(width: 8)));
            Assert.Equal(-1, idle.feed(Audio(channels: 2)));
            Assert.Equal(-5, idle.feed(Audio()));

            using var server = new ScriptedServer();
            var rec = new Recorder();
            KAsrClient client = InSession(server, rec);
            // Discards the start request, so the next item taken is the audio.
            server.Received.Take();
            Assert.Equal(0, client.feed(Audio()));
            // Expects the fed bytes to reach the server unchanged, as one binary message.
            Assert.Equal(Audio().data, server.Received.Take());
            server.Last.Send("""{"service_type":"ASR","msg_type":"RECOGNITION_TEXT","msg_data":{"text":"hello","bg":40,"ed":1240,"fin":1}}""");
            Assert.Equal("onRecogResult 40 1240 1 hello", rec.Next());
        }

        [Fact]
        public void StopAndDestroy()
        {
            var idleRec = new Recorder();
            KAsrClient idle = Client(idleRec);
            Assert.Equal(-5, idle.stop());
            Assert.Equal(0, KAsrClient.destoryAsrInstance(idle));
            Assert.Equal("onRelease 0", idleRec.Next());

            using var server = new ScriptedServer();
            var rec = new Recorder();
            KAsrClient client = InSession(server, rec);
            // Destroying an instance with an open session is refused with -5; after stop it
            // succeeds and onRelease follows.
            Assert.Equal(-5, KAsrClient.destoryAsrInstance(client));
            Assert.Equal(0, client.stop());
            Assert.Equal("onStop 0", rec.Next());
            Assert.Equal(0, KAsrClient.destoryAsrInstance(client));
            Assert.Equal("onRelease 0", rec.Next());
        }

        [Fact]
        public void ServerEvents()
        {
            using var server = new ScriptedServer();
            var rec = new Recorder();
            KAsrClient client = InSession(server, rec);
            // A service_type other than ASR should yield a warning rather than a result.
            server.Last.Send("""{"service_type":"TTS","msg_type":"RECOGNITION_TEXT"}""");
            Assert.StartsWith("onWarning ", rec.Next());
            // EXCEPTION_NTF should reach onError with its msg_desc as the text.
            server.Last.Send("""{"service_type":"ASR","msg_type":"EXCEPTION_NTF","msg_code":3,"msg_desc":"engine down"}""");
            Assert.Equal("onError engine down", rec.Next());
            Assert.Equal(0, KAsrClient.destoryAsrInstance(client));
            Assert.Equal("onRelease 0", rec.Next());

            var dropped = new Recorder();
            // Reuses the server, so Last now names this second connection.
            InSession(server, dropped);
            // Drop aborts the socket without a closing handshake, which the client should report
            // through onError.
            server.Last.Drop();
            Assert.StartsWith("onError disconnect from server!", dropped.Next());
        }
    }
}
