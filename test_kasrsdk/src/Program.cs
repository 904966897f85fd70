/*
 * Streams a raw PCM file through one recognition session: it checks the arguments, initializes the
 * SDK, binds a MyCallBack to a new instance, starts it with a signed token and blocks until
 * onStart reports success. The file is then fed in fixed-size frames at roughly real-time pace.
 * Afterwards the session is stopped, onStop is awaited, and the instance and SDK are released. The
 * MyCallBack fields and its lock carry results from the callback threads back to Main.
 */
using System;
using kasrsdk;
using System.IO;

namespace test_kasrsdk
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("test_kasrsdk pcmpath appid appsecret [serveraddr]");
                return;
            }

            if (!File.Exists(args[0]))
            {
                Console.WriteLine("not exist " + args[0]);
                return;
            }

            Token token = new Token(args[1], args[2]);

            // Declared without new, so every field must be assigned before the struct is passed to
            // init.
            KAsrSdkLogParam logparam;
            logparam.callback = null;
            logparam.enableLog = true;
            logparam.logPath = null;
            KAsrSdkInitParam initparam = new KAsrSdkInitParam();
            int ret = KAsrClient.init(logparam, initparam);
            Console.WriteLine("init " + ret.ToString());

            var asr = KAsrClient.createAsrInstance();
            var cb = new MyCallBack();
            ret = asr.init(cb);

            KAsrAuthParam authParam;
            authParam.serverAddr = args.Length > 3 ? args[3] : "ws://203.0.113.10:7961";
            authParam.token = token.getToken();

            ret = asr.start(authParam);
            Console.WriteLine("start " + ret.ToString());

            // A start that returned an error calls no onStart; a failed one ends the run.
            if (ret != 0 || cb.waitFor(() => cb.startResult) != 0)
            {
                KAsrClient.release();
                return;
            }

            BinaryReader stream = new BinaryReader(File.OpenRead(args[0]));

            // Mono 16-bit audio at 16 kHz is 32000 bytes per second, so 1280 bytes is 40 ms, which
            // matches the sleep below.
            int block = 1280;
            byte[] data;
            do
            {
                // A short or empty read marks the end of the file; that last chunk is still fed
                // before the loop exits.
                data = stream.ReadBytes(block);

                KAsrAudioFrameData kad;
                kad.data = data;
                kad.channelCount = 1;
                kad.bitWidth = 16;
                kad.sampleRate = 16000;

                asr.feed(kad);
                System.Threading.Thread.Sleep(40);
            }
            while (data.Length == block);
            stream.Close();

            // Destroying is only allowed once the session has stopped.
            if (asr.stop() == 0)
                cb.waitFor(() => cb.stopResult);
            KAsrClient.destoryAsrInstance(asr);

            KAsrClient.release();

            Console.ReadLine();
        }
    }
}
