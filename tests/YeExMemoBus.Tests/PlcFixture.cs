/*
 * Starts the stub controller once for the "Plc" collection, which ICollectionFixture shares across
 * every class marked with it. It finds stubs/plc-host.sh by walking up from the test output folder
 * and runs it under bash with the port and the starting input registers. It then blocks until the
 * process prints a line containing "listening", and kills it and throws if that takes more than 30
 * seconds. Dispose stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace HMI.Device.Yaskawa.ExMemo.Tests
{
    /// <summary>
    /// stubs/plc-host.sh 로 대역 컨트롤러를 띄우고, 응답할 때까지 기다렸다가 끝나면 종료한다.
    /// </summary>
    public class PlcFixture : IDisposable
    {
        internal const string PLC_IP = "10.77.0.2";
        internal const int PORT_NO = 10051;

        // IW00010: 1234,5  IL00020: 100000  IF00030: 1.5,-2.25  IB000400~IB00041F: 0xA005,0x0003
        const string INPUTS = "IW00010=1234,5 IW00020=34464,1 IW00030=0,16320,0,49168 IW00040=40965,3";

        private Process m_Plc;

        public PlcFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If the script is never found, the walk reaches the root, where GetDirectoryName
            // gives null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "plc-host.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }

            ManualResetEvent ready = new ManualResetEvent(false);
            m_Plc = new Process();
            m_Plc.StartInfo = new ProcessStartInfo("bash", string.Format("\"{0}\" {1} {2}", Path.Combine(dir, "stubs", "plc-host.sh"), PORT_NO, INPUTS));
            m_Plc.StartInfo.UseShellExecute = false;
            m_Plc.StartInfo.RedirectStandardOutput = true;
            m_Plc.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
            m_Plc.Start();
            m_Plc.BeginOutputReadLine();

            if (!ready.WaitOne(30000))
            {
                Dispose();
                throw new TimeoutException("stubs/plc-host.sh did not answer");
            }
        }

        public void Dispose()
        {
            if (!m_Plc.HasExited)
            {
                m_Plc.Kill();
            }
            m_Plc.WaitForExit();
        }
    }

    [CollectionDefinition("Plc")]
    public class PlcCollection : ICollectionFixture<PlcFixture>
    {
    }
}
