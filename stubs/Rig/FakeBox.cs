// STAND-IN : box Teensy du rig. Commandes reçues telles que le plugin les envoie :
// Q, T+10, A, C (servo OFF) / C+2 (flags), H+3, M+2, L+5, XZB, G, Y+32, I.
// L'authentification échoue toujours (jamais AUTH_OK) : aucune clé n'existe ici.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Rig
{
    public sealed class FakeBox : IDisposable
    {
        private readonly PtyPair _pty;
        private volatile bool _stop;
        private readonly object _sync = new object();

        /// <summary>Positions M1..M6 (0..65535) ; elles suivent les cibles 'T'.</summary>
        public readonly int[] Positions = new int[6];
        public readonly int[] Targets = new int[6];
        public volatile bool ServoOn;
        /// <summary>Muette sur 'Q' (firmware sans interrogation).</summary>
        public volatile bool MuteOnQuery;
        /// <summary>Si non nul, réponse envoyée telle quelle à 'Q' (ligne malformée).</summary>
        public volatile string QueryReply;
        public int TFrames;
        public ushort? LastFlags;
        public (byte axis, byte dir)? LastJog;
        public int JogCount;
        public (byte axis, ushort lower, ushort upper)? LastLimits;
        /// <summary>Journal des commandes reçues (une lettre par commande).</summary>
        public readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();

        public string PortName => _pty.PortName;

        public FakeBox(string portName)
        {
            _pty = new PtyPair(portName);
            new Thread(Serve) { IsBackground = true, Name = "FakeBox" }.Start();
        }

        public int[] Snapshot() { lock (_sync) return (int[])Positions.Clone(); }

        private byte[] Next(int count, int timeoutMs = 100)
        {
            var buf = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int b = _pty.ReadByte(timeoutMs);
                if (b < 0) return null;
                buf[i] = (byte)b;
            }
            return buf;
        }

        private void Reply(string line) => _pty.Write(Encoding.ASCII.GetBytes(line + "\n"));

        private void Serve()
        {
            while (!_stop)
            {
                int c = _pty.ReadByte(200);
                if (c < 0) continue;
                byte[] a;
                switch ((char)c)
                {
                    case 'Q':
                        Commands.Enqueue("Q");
                        if (MuteOnQuery) break;
                        if (QueryReply != null) { Reply(QueryReply); break; }
                        var sb = new StringBuilder("Q");
                        lock (_sync) for (int i = 0; i < 6; i++) sb.Append($" M{i + 1}={Positions[i]}/{Targets[i]}");
                        Reply(sb.ToString());
                        break;
                    case 'T':
                        if ((a = Next(10)) == null) break;
                        lock (_sync)
                            for (int i = 0; i < 5; i++) Positions[i] = Targets[i] = (a[i * 2] << 8) | a[i * 2 + 1];
                        Interlocked.Increment(ref TFrames);
                        break;
                    case 'A':
                        Commands.Enqueue("A");
                        ServoOn = true;
                        break;
                    case 'C':
                        // 'C' seul = Servo OFF ; 'C' + 2 octets = flags.
                        if ((a = Next(2, 30)) == null) { Commands.Enqueue("C"); ServoOn = false; break; }
                        Commands.Enqueue("C+");
                        LastFlags = (ushort)((a[0] << 8) | a[1]);
                        Reply($"FLAGS_SET 0x{LastFlags:X4}");
                        break;
                    case 'H':
                        if ((a = Next(3)) == null) break;
                        Commands.Enqueue("H");
                        short delta = (short)((a[1] << 8) | a[2]);
                        Reply($"HOMING_START M{a[0]} delta={delta}");
                        lock (_sync) if (a[0] >= 1 && a[0] <= 6) Positions[a[0] - 1] += delta;
                        Reply($"HOMING_DONE M{a[0]}");
                        break;
                    case 'M':
                        if ((a = Next(2)) == null) break;
                        Commands.Enqueue("M");
                        LastJog = (a[0], a[1]);
                        Interlocked.Increment(ref JogCount);
                        break;
                    case 'L':
                        if ((a = Next(5)) == null) break;
                        Commands.Enqueue("L");
                        LastLimits = (a[0], (ushort)((a[1] << 8) | a[2]), (ushort)((a[3] << 8) | a[4]));
                        break;
                    case 'X':
                        if ((a = Next(2)) == null || a[0] != 'Z' || a[1] != 'B') break;
                        Commands.Enqueue("XZB");
                        Reply("BOX LOCK");
                        break;
                    case 'G':
                        Commands.Enqueue("G");
                        var nonce = new byte[17];
                        RandomNumberGenerator.Fill(nonce.AsSpan(1));
                        nonce[0] = (byte)'N';
                        _pty.Write(nonce);
                        break;
                    case 'Y':
                        if (Next(32) == null) break;
                        Commands.Enqueue("Y");
                        Reply("AUTH_FAIL");
                        break;
                    case 'I':
                        Commands.Enqueue("I");
                        Reply("ERR NOAUTH");
                        break;
                }
            }
        }

        public void Dispose()
        {
            _stop = true;
            _pty.Dispose();
        }
    }
}
