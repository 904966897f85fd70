// Stands in for the recognition service, which can't be had here; it recognises no words. It
// checks each start's token, cuts the 16 kHz 16-bit mono PCM it receives into voiced segments
// by loudness and reports each segment's times, with a text that names it by number and length.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using kasrsdk;
using Utf8Json;

namespace AsrServer
{
    /// <summary>
    /// Main and Start give every accepted connection its own AsrSession, while s_openTokens is
    /// shared by all of them, so a token can hold only one open session at a time across
    /// connections; stop or close frees it. Audio collects in m_pending and is judged in 1280-byte
    /// frames of 40 ms by RMS against 500. A segment starts at its first loud frame and ends after
    /// 300 ms of quiet frames or on stop. It gets a fin 0 report each time it passes another whole
    /// second and a fin 1 report when it ends.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("AsrServer port appid appsecret");
                return;
            }
            Start(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("listening on ws://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string appId, string appSecret)
        {
            return Connection.Serve(port, () => new AsrSession(appId, appSecret));
        }
    }

    /// <summary>One client connection: at most one session at a time.</summary>
    class AsrSession : Connection
    {
        const int FRAME_BYTES = 1280;   // 40 ms of 16 kHz 16-bit mono
        const int FRAME_MS = 40;
        const double VOICED_RMS = 500;
        const int SEGMENT_END_MS = 300;
        static readonly HashSet<string> s_openTokens = new HashSet<string>();

        private readonly string m_appId;
        private readonly string m_appSecret;
        private string m_token;             // set while a session is open
        private readonly List<byte> m_pending = new List<byte>();
        private int m_streamMs;
        private int m_segments;
        private int m_segmentBg = -1;       // -1 outside a segment
        private int m_segmentEd;
        private int m_silentMs;
        private int m_reportedSeconds;

        public AsrSession(string appId, string appSecret)
        {
            m_appId = appId;
            m_appSecret = appSecret;
        }

        protected override void OnText(string text)
        {
            string type = JsonSerializer.Deserialize<TCommonASRParam>(text).msg_type;
            if (type == "START_SESSION_REQ" && m_token == null)
                Start(JsonSerializer.Deserialize<TProtoASRStartSessionReq>(text).msg_data.token);
            else if (type == "STOP_SESSION_REQ" && m_token != null)
            {
                EndSegment();
                EndSession();
                Send(JsonSerializer.ToJsonString(new TProtoASRStopSessionRes()));
            }
        }

        protected override void OnClosed()
        {
            EndSession();
        }

        private void EndSession()
        {
            lock (s_openTokens)
                s_openTokens.Remove(m_token ?? "");
            m_token = null;
        }

        private void Start(string token)
        {
            TProtoASRStartSessionRes res = new TProtoASRStartSessionRes();
            res.msg_code = Check(token ?? "", out res.msg_desc);
            if (0 == res.msg_code)
            {
                m_token = token;
                res.msg_data.session_id = Guid.NewGuid().ToString("N");
            }
            Send(JsonSerializer.ToJsonString(res));
        }

        /// <summary>Checks "version:appId:nonce:timestamp:sign", where timestamp is the expiry.</summary>
        private int Check(string token, out string desc)
        {
            string[] fields = token.Split(':');
            long expiry = 0;
            if (fields.Length != 5 || !long.TryParse(fields[3], out expiry))
                desc = "the token is not version:appId:nonce:timestamp:sign";
            else if (fields[1] != m_appId)
                desc = "unknown app id " + fields[1];
            else if (fields[4] != Sign(fields[1] + fields[2] + fields[3]))
                desc = "the token's signature does not match";
            else if (expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                desc = "the token has expired";
                return 2;
            }
            else
            {
                lock (s_openTokens)
                    desc = s_openTokens.Add(token) ? null : "the token is in use by an open session";
                return null == desc ? 0 : 1001;
            }
            return 1;
        }

        private string Sign(string content)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.ASCII.GetBytes(m_appSecret)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(content)));
        }

        protected override void OnBinary(byte[] data)
        {
            if (m_token == null)
                return;
            m_pending.AddRange(data);
            for (; m_pending.Count >= FRAME_BYTES; m_pending.RemoveRange(0, FRAME_BYTES))
            {
                double sum = 0;
                for (int i = 0; i < FRAME_BYTES; i += 2)
                {
                    short sample = (short)(m_pending[i] | m_pending[i + 1] << 8);
                    sum += (double)sample * sample;
                }
                m_streamMs += FRAME_MS;
                if (Math.Sqrt(sum / (FRAME_BYTES / 2)) > VOICED_RMS)
                {
                    if (m_segmentBg < 0)
                    {
                        m_segmentBg = m_streamMs - FRAME_MS;
                        m_segments++;
                        m_reportedSeconds = 0;
                    }
                    m_segmentEd = m_streamMs;
                    m_silentMs = 0;
                    if ((m_segmentEd - m_segmentBg) / 1000 > m_reportedSeconds)
                    {
                        m_reportedSeconds++;
                        Report(0);
                    }
                }
                else if (m_segmentBg >= 0 && (m_silentMs += FRAME_MS) >= SEGMENT_END_MS)
                    EndSegment();
            }
        }

        private void EndSegment()
        {
            if (m_segmentBg < 0)
                return;
            Report(1);
            m_segmentBg = -1;
            m_silentMs = 0;
        }

        private void Report(int fin)
        {
            TProtoASRRecogTextNtf ntf = new TProtoASRRecogTextNtf();
            ntf.msg_data.bg = m_segmentBg;
            ntf.msg_data.ed = m_segmentEd;
            ntf.msg_data.fin = fin;
            ntf.msg_data.text = string.Format(CultureInfo.InvariantCulture, "segment {0}: {1:0.00} s",
                m_segments, (m_segmentEd - m_segmentBg) / 1000.0);
            Send(JsonSerializer.ToJsonString(ntf));
        }
    }
}
