using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CardReader.Tests
{
    /// <summary>
    /// 启动 stubs/cardreader_stub.py（读卡器替身），链接在自己的临时路径上，并收集它的日志
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly ManualResetEvent ready = new ManualResetEvent(false);
        public readonly List<string> Log = new List<string>();
        public readonly string Link = Path.Combine(Path.GetTempPath(), "cardreader-" + Guid.NewGuid().ToString("N"));

        public StandIn(string switches = "")
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it finds a directory containing
            // stubs/cardreader_stub.py. TrimEnd drops a trailing slash so that GetDirectoryName
            // moves one level up.
            while (!File.Exists(Path.Combine(dir, "stubs", "cardreader_stub.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            // switches is appended unquoted so it can carry several stub options.
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "cardreader_stub.py") + "\" \"" + Link + "\" " + switches);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                // Output arrives on another thread, so Log is locked here and in Logged.
                lock (Log) Log.Add(e.Data);
                if (e.Data.StartsWith("ready")) ready.Set();
            };
            process.BeginOutputReadLine();
            // The constructor throws if no ready line arrives within 10 s.
            if (!ready.WaitOne(10000)) throw new InvalidOperationException("读卡器替身未就绪");
        }

        public string Params(string str_MasterKey = "FFFFFFFFFFFF")
        {
            return Link + "$9600$" + str_MasterKey + "$0000000000000000";
        }

        public CardReader NewReader(string str_MasterKey = "FFFFFFFFFFFF")
        {
            return CardReaderTests.NewReader(Params(str_MasterKey));
        }

        /// <summary>
        /// 等待替身日志中出现该文字（日志异步到达）
        /// </summary>
        public bool Logged(string text)
        {
            // Polls up to 50 times at 100 ms (about 5 s) before returning false.
            for (int i = 0; i < 50; i++)
            {
                lock (Log) if (Log.Exists(line => line.Contains(text))) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(Link);
        }
    }
}
