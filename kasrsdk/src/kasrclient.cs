/*
 * Public entry point of the SDK. It is an abstract client with static setup that is shared by
 * every instance. init sets up logging, createAsrInstance builds the WebSocket client, and release
 * closes the log file. log sends each line to the callback if one is set, otherwise to the file,
 * otherwise to the console.
 */
using System;
using System.IO;
using System.Text;

namespace kasrsdk
{
    abstract public class KAsrClient
    {
        protected KAsrClient()
        {

        }

        /// <summary>
        /// These are static, so one configuration serves all clients.
        /// </summary>
        private static KAsrSdkLogParam m_logparam;
        private static StreamWriter m_sw;
        private static KAsrSdkInitParam m_initparam;
        
        static public int init(KAsrSdkLogParam logparam, KAsrSdkInitParam initparam)
        {
            m_logparam = logparam;
            m_initparam = initparam;
            
            // A null path means no log file. A path that does not exist returns -1 and is not
            // created, but the log parameters are already stored, so logging still goes to the
            // callback or the console.
            if(null != logparam.logPath)
            {
                if (!File.Exists(logparam.logPath))
                    return -1;

                // Opens the file in append mode with UTF-8 encoding.
                m_sw = new StreamWriter(logparam.logPath, true, UTF8Encoding.UTF8);

            }
            return 0;
        }
        static public int release()
        {
            if (null != m_sw)
            {
                m_sw.Close();
                m_sw = null;
            }
            return 0;
        }

        static public KAsrClient createAsrInstance()
        {
            return new KAsrClientImpl();
        }
        /// <summary>
        /// The cast requires that the client came from createAsrInstance.
        /// </summary>
        static public int destoryAsrInstance(KAsrClient client)
        {
            KAsrClientImpl impl = (KAsrClientImpl)client;
            return impl.destory();
        }

        abstract public int init(KAsrCallBack callback);

        abstract public int start(KAsrAuthParam param);

        abstract public int feed(KAsrAudioFrameData data);

        abstract public int stop();

        /// <summary>
        /// If init never ran, m_logparam keeps its default value, where enableLog is false, so
        /// nothing is logged.
        /// </summary>
        static internal void log(string str)
        {
            if (!m_logparam.enableLog)
                return;
            if (null != m_logparam.callback)
                m_logparam.callback("KASRSDK", str);
            else if (null != m_sw)
                m_sw.WriteLine("KASRSDK" + ":" + str);
            else
                Console.WriteLine("KASRSDK:" + str);
        }
        
    }
}
