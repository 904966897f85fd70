/*
 * Defines the JSON messages exchanged with the server, which Utf8Json reads and writes through
 * their public fields. Request classes set service_type and msg_type by default, so a serialized
 * request names itself. In response classes, those defaults are replaced by the values the server
 * sends. Nothing in the client sets msg_id.
 */
using Utf8Json;


namespace kasrsdk
{
    /// <summary>
    /// OnMessage reads only this header first, to choose which full type to parse.
    /// </summary>
    public class TCommonASRParam
    {
        public string service_type;
        public string msg_type;
    }
    public struct TStartSessionReqParam
    {
        public string token;
    }
    public class TProtoASRStartSessionReq
    {
        public string service_type = "ASR";
        public string msg_type = "START_SESSION_REQ";
        public string msg_id;
        public TStartSessionReqParam msg_data;
    }
    public struct TStartSessionResParam
    {
        public string session_id;
    }
    public class TProtoASRStartSessionRes
    {
        public string service_type = "ASR";
        public string msg_type = "START_SESSION_RES";
        public string msg_id;
        /// <summary>
        /// A value of 0 means success. OnMessage maps 1, 2 and 1001 to specific onStart codes.
        /// </summary>
        public int msg_code;
        public string msg_desc;
        public TStartSessionResParam msg_data;
    }
    public struct TASRRecogTextParam
    {
        public string text;
        /// <summary>
        /// The bg and ed values become bgTime and edTime in KAsrRecogResult.
        /// </summary>
        public int bg;
        public int ed;
        public int fin;
    }
    public class TProtoASRRecogTextNtf
    {
        public string service_type = "ASR";
        public string msg_type = "RECOGNITION_TEXT";
        public string msg_id;
        public int msg_code;
        public TASRRecogTextParam msg_data;
    }
    /// <summary>
    /// This class has no defaults, so every field comes from the server's message.
    /// </summary>
    public class TProtoASRExceptionNtf
    {
        public string service_type;
        public string msg_type;
        public string msg_id;
        public int msg_code;
        public string msg_desc;
    }
    /// <summary>
    /// Carries only the header fields, because the session is identified by the connection it is
    /// sent on.
    /// </summary>
    public class TProtoASRStopSessionReq
    {
        public string service_type = "ASR";
        public string msg_type = "STOP_SESSION_REQ";
        public string msg_id;
    }
    public class TProtoASRStopSessionRes
    {
        public string service_type = "ASR";
        public string msg_type = "STOP_SESSION_RES";
        public string msg_id;
        public int msg_code;
        public string msg_desc;
    }
}
