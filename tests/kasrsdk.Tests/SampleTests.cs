using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using test_kasrsdk;
using Xunit;

namespace kasrsdk.Tests
{
    public class SampleTests
    {
        /// <summary>Runs test_kasrsdk's Main with no input; returns its output once it holds last.</summary>
        static string RunMain(string last, params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // An empty reader makes any line the sample reads return at once with no input.
            Console.SetIn(new StringReader(""));
            try
            {
                // Reaches the sample's Main through the assembly that holds Token, passing args as
                // its one string[] parameter.
                typeof(Token).Assembly.EntryPoint.Invoke(null, new object[] { args });
                // SpinUntil's false on timeout is ignored, so a missing marker shows up as a
                // failed assertion on the returned text rather than an exception here.
                SpinWait.SpinUntil(() => { lock (Console.Out) return output.ToString().Contains(last); }, 10000);
            }
            finally
            {
                // Restored in finally so a throwing sample doesn't leave later tests writing into
                // this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static byte[] TwoBursts()
        {
            var samples = new short[16000 * 21 / 10];
            for (int i = 0; i < samples.Length; i++)
                if (i >= 3200 && i < 12800 || i >= 20800 && i < 30400)   // 0.2-0.8 s and 1.3-1.9 s
                    samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000));
            return samples.SelectMany(BitConverter.GetBytes).ToArray();
        }

        [Fact]
        public void StreamsFileThroughStandIn()
        {
            int port = ScriptedServer.FreePort();
            var server = AsrServer.Program.Start(port, "app1", "secret1");
            try
            {
                string pcm = Path.GetTempFileName();
                File.WriteAllBytes(pcm, TwoBursts());
                using FileStream reading = File.OpenRead(pcm);   // a file another program reads too
                string output = RunMain("onRelease", pcm, "app1", "secret1", "ws://127.0.0.1:" + port);
                Assert.Contains("onStart 0", output);
                Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("1 segment ")));
                Assert.Contains("onStop 0", output);
                Assert.Contains("onRelease", output);

                Assert.Contains("onStart -4", RunMain("onStart", pcm, "app1", "wrong", "ws://127.0.0.1:" + port));
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void UsageAndMissingFile()
        {
            Assert.Contains("test_kasrsdk pcmpath appid appsecret [serveraddr]", RunMain("test_kasrsdk"));
            Assert.Contains("not exist /no/such.pcm", RunMain("not exist", "/no/such.pcm", "app1", "secret1"));
        }

        [Fact]
        public void TokenIsSignedWithTheSecret()
        {
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string[] fields = new Token("app1", "secret1").getToken(600).Split(':');
            Assert.Equal(5, fields.Length);
            Assert.Equal("1", fields[0]);
            Assert.Equal("app1", fields[1]);
            // Brackets now+600 between the times read before and after building the token.
            Assert.InRange(long.Parse(fields[3]), before + 600, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600);
            using var hmac = new HMACSHA256(Encoding.ASCII.GetBytes("secret1"));
            string sign = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes("app1" + fields[2] + fields[3])));
            Assert.Equal(sign, fields[4]);
        }
    }
}
