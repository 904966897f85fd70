using System;
using kasrsdk;

namespace test_kasrsdk
{
    /// <summary>
    /// Receives events from an ASR instance; only onStart signals the main thread, everything else
    /// is printed.
    /// </summary>
    class MyCallBack : KAsrCallBack
    {
        public static readonly object _locker = new object();

        public void onWarning(ASR_SDK_WARNING warningType, string content)
        {
            Console.WriteLine("onWarning");
        }

        public void onError(ASR_SDK_ERROR errorType, string content)
        {
            Console.WriteLine("onError");
        }

        public void onRelease(int result)
        {
            Console.WriteLine("onRelease");
        }

        public void onStart(int result, string sessionId)
        {
            Console.WriteLine("onStart " + result.ToString());
            // A failed start never pulses, so the waiting main thread stays blocked.
            if (result == 0)
            {
                lock (_locker)
                {
                    // Wakes the thread waiting in Program.Main so audio feeding begins only after
                    // a successful start.
                    System.Threading.Monitor.Pulse(_locker);
                }
            }
        }

        public void onRecogResult(KAsrRecogResult result)
        {
            Console.WriteLine(result.fin.ToString() + " " + result.text);
        }

        public void onStop(int result)
        {
            Console.WriteLine("onStop " + result.ToString());
        }
    }
}
