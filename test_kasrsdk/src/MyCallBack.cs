using System;
using kasrsdk;

namespace test_kasrsdk
{
    /// <summary>
    /// Receives events from an ASR instance; onStart and onStop keep their result and signal the
    /// main thread, everything else is printed.
    /// </summary>
    class MyCallBack : KAsrCallBack
    {
        public static readonly object _locker = new object();
        public int? startResult;
        public int? stopResult;

        /// <summary>
        /// Blocks until a callback has set the value; one that came before the wait is not lost.
        /// </summary>
        public int waitFor(Func<int?> value)
        {
            lock (_locker)
            {
                while (value() == null)
                    System.Threading.Monitor.Wait(_locker);
                return value().Value;
            }
        }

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
            lock (_locker)
            {
                // Wakes the thread waiting in Program.Main, which feeds audio only after a
                // successful start.
                startResult = result;
                System.Threading.Monitor.Pulse(_locker);
            }
        }

        public void onRecogResult(KAsrRecogResult result)
        {
            Console.WriteLine(result.fin.ToString() + " " + result.text);
        }

        public void onStop(int result)
        {
            Console.WriteLine("onStop " + result.ToString());
            lock (_locker)
            {
                stopResult = result;
                System.Threading.Monitor.Pulse(_locker);
            }
        }
    }
}
