namespace kasrsdk
{
    public enum ASR_SDK_ERROR //error event.
    {
        /// <summary>
        /// Values start at 1.
        /// </summary>
        ASR_ERROR_INTER_ERROR = 1 // inner error. the first error must be application's code.
    }
    public enum ASR_SDK_WARNING //warning event. may be recoverd or uselsess for sdk.
    {
        ASR_SERVER_MSG_NO_VALID = 1  // server message is error, the client will ignore it.
    }

    public struct KAsrRecogResult
    {
        public uint bgTime;
        public uint edTime;
        public uint fin;
        public string text;
    }
    public interface KAsrCallBack
    {
        void onWarning(ASR_SDK_WARNING warningType, string content);
        void onError(ASR_SDK_ERROR errorType, string content);

        /// <summary>
        /// Called with 0 once the client is released, either directly from destroy or after the
        /// socket closes.
        /// </summary>
        void onRelease(int result);
        /// <summary>start asr succeed</summary>
        /// <param name="result">0:succeed success. -1:error. -2:network exc. -3:session dup. -4:token err, -5:state err.</param>
        /// <param name="sessionId">session connected</param>
        void onStart(int result, string sessionId);
        void onRecogResult(KAsrRecogResult result);
        /// <summary>stop asr succeed</summary>
        /// <param name="result">0:succeed success.</param>

        void onStop(int result);
    }

    public struct KAsrAudioFrameData
    {
        /// <summary>audio buffer</summary>
        public byte[] data;
        /// <summary>audio channel count</summary>
        public uint channelCount;
        /// <summary>Sample rate</summary>
        public uint sampleRate;
        /// <summary>width of one sample</summary>
        public uint bitWidth;
    }

    /// <summary>
    /// When set in KAsrSdkLogParam, replaces file and console output. The module argument is always
    /// "KASRSDK".
    /// </summary>
    public delegate void onLog(string module, string log);

    public struct KAsrSdkLogParam
    {
        public bool enableLog;
        /// <summary>
        /// When null, no file is used. When set, the file must already exist or init returns -1.
        /// </summary>
        public string logPath;
        public onLog callback;
    }

    public struct KAsrSdkInitParam
    {
    }

    public struct KAsrAuthParam
    {
        /// <summary>service address </summary>
        public string serverAddr;
        /// <summary>token</summary>
        public string token;
    }
}
