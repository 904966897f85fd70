/*
 * Runs one speech-recognition session over a WebSocket, with m_emAsrState as the state machine
 * that every method and socket event checks and updates. start opens the socket and sends a
 * START_SESSION_REQ carrying the token. OnMessage then routes each server JSON message by
 * msg_type, moving the state to ESTABLISHED, STOPED or EXCEPTION and reporting through the
 * callback. feed sends raw PCM only while ESTABLISHED, stop asks the server to end the session,
 * and destory tears the client down, with OnClose finishing the release. init must run first,
 * because start's failure paths and destory call m_callback.
 */
using System;
using System.IO;

using WebSocketSharp;
using Utf8Json;

namespace kasrsdk
{
    /// <summary>
    /// start is accepted only in INIT or CLOSED, so CLOSED is the state that allows a new session
    /// on the same client.
    /// </summary>
    enum ASR_CLIENT_STATE
    {
        ASR_CLIENT_INIT,
        ASR_CLIENT_CONNECTING,
        ASR_CLIENT_CONNECTED,
        ASR_CLIENT_SESSION_STARTING,
        ASR_CLIENT_SESSION_ESTABLISHED,
        ASR_CLIENT_SESSION_STOPING,
        ASR_CLIENT_SESSION_STOPED,
        ASR_CLIENT_DESTORYING,
        ASR_CLIENT_DESTORYED,
        ASR_CLIENT_EXCEPTION,
        ASR_CLIENT_CLOSED
    };

    class KAsrClientImpl : KAsrClient
    {

        /// <summary>
        /// Set from a successful START_SESSION_RES and handed to onStart.
        /// </summary>
        private string m_sessionId;
        /// <summary>
        /// Kept from start until OnOpen puts it into the start request.
        /// </summary>
        private string m_token;
        private KAsrCallBack m_callback;
        private WebSocket m_ws;

        /// <summary>
        /// These are the return values of the public methods and the result passed to onStart, and
        /// they match the numbers in KAsrCallBack's docs.
        /// </summary>
        const int ASR_ERROR_NONE = 0;
        const int ASR_ERROR_ARGS = -1;
        const int ASR_ERROR_NET = -2;
        const int ASR_ERROR_SESSION_DUP = -3;
        const int ASR_ERROR_TOKEN = -4;
        const int ASR_ERROR_STATE = -5;
        ASR_CLIENT_STATE m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_INIT;
        /// <summary>
        /// feed accepts only frames that are 16 kHz, 16-bit and mono.
        /// </summary>
        const int ASR_PCM_DEF_SAMPLE = 16000;
        const int ASR_PCM_DEF_BIT = 16;
        const int ASR_PCM_DEF_CHAN = 1;
        public KAsrClientImpl() : base()
        {
            m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_INIT;
        }

        private void OnClose(object sender, CloseEventArgs e)
        {
            log("OnClose");
            // A close in STOPED, EXCEPTION or DESTORYING is expected and one in CONNECTING ends
            // the start below; any other close is reported as an inner error and the state
            // becomes CLOSED.
            if (ASR_CLIENT_STATE.ASR_CLIENT_SESSION_STOPED != m_emAsrState && ASR_CLIENT_STATE.ASR_CLIENT_EXCEPTION != m_emAsrState && ASR_CLIENT_STATE.ASR_CLIENT_DESTORYING != m_emAsrState
                && ASR_CLIENT_STATE.ASR_CLIENT_CONNECTING != m_emAsrState)
            {
                String strDesc = "disconnect from server! state:" + m_emAsrState.ToString()
                   + " " + e.Reason;
                m_callback.onError(ASR_SDK_ERROR.ASR_ERROR_INTER_ERROR, strDesc);
                m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_CLOSED;
            }
            if (m_emAsrState == ASR_CLIENT_STATE.ASR_CLIENT_DESTORYING)
                m_callback.onRelease(ASR_ERROR_NONE);
            else
            {
                if (m_emAsrState == ASR_CLIENT_STATE.ASR_CLIENT_CONNECTING)
                {
                    m_callback.onStart(ASR_ERROR_NET, e.Reason);
                }
                m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_CLOSED;
            }
        }
        /// <summary>
        /// An error raised during connecting fails the start with -2. Errors in any other state
        /// produce no callback here.
        /// </summary>
        private void OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            log("OnError");
            if (m_emAsrState == ASR_CLIENT_STATE.ASR_CLIENT_CONNECTING)
            {
                m_callback.onStart(ASR_ERROR_NET, e.Message);
            }
        }
        /// <summary>
        /// Each text frame is parsed twice: first as TCommonASRParam for the routing fields, then
        /// as the matching message type. A message whose msg_type matches none of the branches is
        /// dropped without any callback.
        /// </summary>
        private void OnMessage(object sender, MessageEventArgs e)
        {
            TCommonASRParam com_param = JsonSerializer.Deserialize<TCommonASRParam>(e.Data);
            if (com_param.service_type != "ASR")
            {
                m_callback.onWarning(ASR_SDK_WARNING.ASR_SERVER_MSG_NO_VALID, "the msg is not for asr!");
                return;
            }
            if (com_param.msg_type == "START_SESSION_RES")
            {
                TProtoASRStartSessionRes res = JsonSerializer.Deserialize<TProtoASRStartSessionRes>(e.Data);
                // A msg_code of 0 means the server accepted the token and the feed method may now
                // send audio.
                if (0 == res.msg_code)
                {
                    m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_SESSION_ESTABLISHED;
                    m_sessionId = res.msg_data.session_id;
                    m_callback.onStart(ASR_ERROR_NONE, m_sessionId);
                }
                else
                {
                    // EXCEPTION is set before Close so that OnClose treats this close as expected
                    // and raises no extra onError.
                    m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_EXCEPTION;
                    m_ws.Close();
                    // Codes 1 and 2 map to a token error (-4), 1001 maps to a duplicate session
                    // (-3), and any other code maps to a network error (-2). For example, msg_code
                    // 1001 gives onStart(-3, msg_desc).
                    if (1 == res.msg_code || 2 == res.msg_code)
                        m_callback.onStart(ASR_ERROR_TOKEN, res.msg_desc);
                    else if (1001 == res.msg_code)
                        m_callback.onStart(ASR_ERROR_SESSION_DUP, res.msg_desc);
                    else
                        m_callback.onStart(ASR_ERROR_NET, res.msg_desc);
                }
            }
            else if (com_param.msg_type == "RECOGNITION_TEXT")
            {
                TProtoASRRecogTextNtf ntf = JsonSerializer.Deserialize<TProtoASRRecogTextNtf>(e.Data);
                KAsrRecogResult result;
                // Copies the server's int fields into the public uint result one by one.
                result.bgTime = (uint)ntf.msg_data.bg;
                result.edTime = (uint)ntf.msg_data.ed;
                result.fin = (uint)ntf.msg_data.fin;
                result.text = ntf.msg_data.text;
                m_callback.onRecogResult(result);
            }
            else if (com_param.msg_type == "STOP_SESSION_RES")
            {
                TProtoASRStopSessionRes res = JsonSerializer.Deserialize<TProtoASRStopSessionRes>(e.Data);
                // The reply's msg_code is not read, so onStop always receives 0. STOPED is set
                // before Close, so OnClose then sees an expected close.
                m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_SESSION_STOPED;
                m_callback.onStop(ASR_ERROR_NONE);
                m_ws.Close();
            }
            else if (com_param.msg_type == "EXCEPTION_NTF")
            {
                TProtoASRExceptionNtf ntf = JsonSerializer.Deserialize<TProtoASRExceptionNtf>(e.Data);
                // The socket stays open here. Calling destory from EXCEPTION is what closes it and
                // leads to onRelease.
                m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_EXCEPTION;
                m_callback.onError(ASR_SDK_ERROR.ASR_ERROR_INTER_ERROR, ntf.msg_desc);
            }
        }
        /// <summary>
        /// Sends the start request with the stored token once Connect has opened the socket; the
        /// session id arrives later in START_SESSION_RES.
        /// </summary>
        private void OnOpen(object sender, EventArgs e)
        {
            log("OnOpen");
            TProtoASRStartSessionReq req = new TProtoASRStartSessionReq();
            req.msg_data.token = m_token;
            String json = JsonSerializer.ToJsonString(req);
            // CONNECTED is set before Send so that a fast START_SESSION_RES moves the state on to
            // ESTABLISHED and is not overwritten.
            m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_CONNECTED;
            m_ws.Send(json);
        }
        /// <summary>
        /// Only stores the callback, and it always returns 0.
        /// </summary>
        override public int init(KAsrCallBack callback)
        {
            log("init");
            m_callback = callback;
            return ASR_ERROR_NONE;
        }
        /// <summary>
        /// Only INIT and CLOSED release at once. STOPED and EXCEPTION move to DESTORYING and close
        /// the socket, and onRelease then fires from OnClose. Every other state returns -5.
        /// </summary>
        public int destory()
        {
            log("destory");
            if (ASR_CLIENT_STATE.ASR_CLIENT_INIT == m_emAsrState || ASR_CLIENT_STATE.ASR_CLIENT_CLOSED == m_emAsrState)
            {
                m_callback.onRelease(ASR_ERROR_NONE);
                return ASR_ERROR_NONE;
            }
            if (ASR_CLIENT_STATE.ASR_CLIENT_SESSION_STOPED == m_emAsrState || ASR_CLIENT_STATE.ASR_CLIENT_EXCEPTION == m_emAsrState)
            {
                m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_DESTORYING;
                m_ws.Close();
            }
            else
                return ASR_ERROR_STATE;
            return ASR_ERROR_NONE;
        }
        /// <summary>
        /// A new socket is made for each start. A return of 0 only means the attempt began; success
        /// or failure arrives later through onStart.
        /// </summary>
        override public int start(KAsrAuthParam param)
        {
            log("start");
            if (ASR_CLIENT_STATE.ASR_CLIENT_INIT == m_emAsrState || ASR_CLIENT_STATE.ASR_CLIENT_CLOSED == m_emAsrState)
            {
                try
                {
                    m_ws = new WebSocket(param.serverAddr);
                    m_ws.OnClose += OnClose;
                    m_ws.OnMessage += OnMessage;
                    m_ws.OnError += OnError;
                    // Set before Connect so that close and error events raised during connecting,
                    // and OnOpen after it, see CONNECTING.
                    m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_CONNECTING;
                    m_token = param.token;
                    m_ws.Connect();
                    // The request goes out only after Connect has returned: a reply that came
                    // while WebSocketSharp still ran its OnOpen event would make Connect throw.
                    if (m_ws.ReadyState == WebSocketState.Open)
                        OnOpen(m_ws, EventArgs.Empty);
                }
                catch (System.Exception)
                {
                    // Any exception thrown by the socket constructor or by Connect, for instance
                    // an address that cannot be parsed, is reported as -1.
                    return ASR_ERROR_ARGS;
                }
                return ASR_ERROR_NONE;
            }
            return ASR_ERROR_STATE;
        }
        /// <summary>
        /// The format is checked before the state, so a 44.1 kHz frame returns -1 even when no
        /// session exists. Frames that pass are sent as one binary message.
        /// </summary>
        override public int feed(KAsrAudioFrameData data)
        {
            if (data.bitWidth != ASR_PCM_DEF_BIT || data.channelCount != ASR_PCM_DEF_CHAN ||
                data.sampleRate != ASR_PCM_DEF_SAMPLE)
                return ASR_ERROR_ARGS;

            if (ASR_CLIENT_STATE.ASR_CLIENT_SESSION_ESTABLISHED != m_emAsrState)
                return ASR_ERROR_STATE;
            m_ws.Send(data.data);
            return ASR_ERROR_NONE;
        }
        override public int stop()
        {
            // Outside ESTABLISHED, stop sends nothing and returns -5.
            log("stop");
            if (ASR_CLIENT_STATE.ASR_CLIENT_SESSION_ESTABLISHED != m_emAsrState)
                return ASR_ERROR_STATE;

            TProtoASRStopSessionReq req = new TProtoASRStopSessionReq();
            String json = JsonSerializer.ToJsonString(req);
            // The session ends when STOP_SESSION_RES arrives, which calls onStop and closes the
            // socket; the state is set first, since that reply can come before Send returns.
            m_emAsrState = ASR_CLIENT_STATE.ASR_CLIENT_SESSION_STOPING;
            m_ws.Send(json);
            return ASR_ERROR_NONE;
        }
    }
}
