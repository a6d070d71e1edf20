// STAND-IN : câble série simulé. Une paire de pseudo-terminaux socat : le plugin ouvre
// PortName (/dev/ttyUSB…, /dev/ttyACM…), le stand-in ouvre l'autre bout.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Rig
{
    public sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly string _peer;
        private readonly FileStream _stream;
        private readonly BlockingCollection<byte> _in = new BlockingCollection<byte>();

        public string PortName { get; }

        public PtyPair(string portName)
        {
            PortName = portName;
            string peer = _peer = "/tmp/rig-" + Path.GetFileName(portName);
            File.Delete(portName);   // liens laissés par un socat tué
            File.Delete(peer);
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,link={portName},raw,echo=0 pty,link={peer},raw,echo=0") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(portName) && File.Exists(peer)); i++) Thread.Sleep(20);
            _stream = new FileStream(peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        private void ReadLoop()
        {
            var buf = new byte[256];
            try
            {
                int n;
                while ((n = _stream.Read(buf, 0, buf.Length)) > 0)
                    for (int i = 0; i < n; i++) _in.Add(buf[i]);
            }
            catch { }
        }

        /// <summary>Octet suivant reçu du plugin, ou -1 après timeoutMs.</summary>
        public int ReadByte(int timeoutMs) => _in.TryTake(out byte b, timeoutMs) ? b : -1;

        public void Write(byte[] data)
        {
            lock (_stream) { _stream.Write(data, 0, data.Length); _stream.Flush(); }
        }

        public void Dispose()
        {
            try { _socat.Kill(); _socat.WaitForExit(1000); } catch { }
            try { _stream.Dispose(); } catch { }
            File.Delete(PortName);
            File.Delete(_peer);
        }
    }
}
