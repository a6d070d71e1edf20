// STAND-IN : drivers servo Vector sur un bus Modbus RTU (plusieurs esclaves sur un port).
// FC03 / FC06 / FC10 avec CRC, réponse d'exception 0x02 pour un registre inconnu,
// silence pour un esclave inconnu ou rendu muet. Registres modifiables par les tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Rig
{
    public class FakeDrive
    {
        public byte Address;
        /// <summary>Muet : ne répond plus (câble débranché, driver hors tension).</summary>
        public volatile bool Silent;
        /// <summary>Nombre de prochaines réponses envoyées avec un CRC faux.</summary>
        public int CorruptReplies;
        public readonly ConcurrentDictionary<ushort, ushort> Registers = new ConcurrentDictionary<ushort, ushort>();

        public FakeDrive(byte address)
        {
            Address = address;
            for (ushort a = 0x4000; a <= 0x4017; a++) Registers[a] = 0;      // U40.00..U40.17
            Registers[0x4030] = 0; Registers[0x4031] = 0;                     // températures
            for (ushort a = 0x4105; a <= 0x410A; a++) Registers[a] = 0;      // U41.05..U41.0A
            Registers[0x1E00] = 0;                                            // code défaut
            for (ushort a = 0x0000; a <= 0x000F; a++) Registers[a] = 0;      // C00.xx
            for (ushort a = 0x0100; a <= 0x014F; a++) Registers[a] = 0;      // C01.xx
            for (ushort a = 0x2200; a <= 0x2230; a++) Registers[a] = 0;      // R22.xx
            Registers[0x0A00] = address;                                      // C0A.00 adresse Modbus
            Registers[0x0004] = 1;                                            // auto-tuning
            Registers[0x0005] = 12;                                           // rigidité
            Registers[0x4006] = 3100;                                         // bus 310.0 V
            Registers[0x410A] = 2;                                            // servo prêt
        }

        public void Set(ushort addr, int value) => Registers[addr] = unchecked((ushort)value);

        /// <summary>Valeur 32 bits sur deux registres, mot bas en premier.</summary>
        public void SetI32(ushort addr, int value)
        {
            Registers[addr] = (ushort)(value & 0xFFFF);
            Registers[(ushort)(addr + 1)] = (ushort)((value >> 16) & 0xFFFF);
        }
    }

    public sealed class DriveBus : IDisposable
    {
        private readonly PtyPair _pty;
        private readonly ConcurrentDictionary<byte, FakeDrive> _drives = new ConcurrentDictionary<byte, FakeDrive>();
        private volatile bool _stop;

        /// <summary>Trames reçues (fonction, esclave, adresse, valeur pour FC06).</summary>
        public readonly ConcurrentQueue<(byte fc, byte slave, ushort addr, ushort value)> Writes =
            new ConcurrentQueue<(byte, byte, ushort, ushort)>();

        public string PortName => _pty.PortName;

        public DriveBus(string portName, params byte[] addresses)
        {
            foreach (var a in addresses) _drives[a] = new FakeDrive(a);
            _pty = new PtyPair(portName);
            new Thread(Serve) { IsBackground = true, Name = "DriveBus" }.Start();
        }

        public FakeDrive Drive(byte address) => _drives.TryGetValue(address, out var d) ? d : null;
        public IEnumerable<FakeDrive> Drives => _drives.Values;

        private void Serve()
        {
            var frame = new List<byte>();
            while (!_stop)
            {
                int b = _pty.ReadByte(frame.Count == 0 ? 200 : 20);
                if (b < 0) { frame.Clear(); continue; }   // silence inter-trame : on repart à zéro
                frame.Add((byte)b);
                // The stub cuts frames by an expected length taken from the function code: 9 plus
                // the byte count at offset 6 for FC10, and 8 for everything else. Modbus RTU
                // delimits frames by a 3.5-character silence, which here only discards a partial
                // frame after 20 ms.
                int need = frame.Count < 2 ? 8 : frame[1] == 0x10 ? (frame.Count >= 7 ? 9 + frame[6] : 9) : 8;
                if (frame.Count < need) continue;
                byte[] f = frame.ToArray();
                frame.Clear();
                var crc = Crc16(f, f.Length - 2);
                if (crc[0] != f[f.Length - 2] || crc[1] != f[f.Length - 1]) continue;
                var d = Drive(f[0]);
                byte[] resp = Handle(f);
                if (resp == null) continue;
                resp = AppendCrc(resp);
                if (d != null && Interlocked.Decrement(ref d.CorruptReplies) >= 0) resp[resp.Length - 1] ^= 0xFF;
                else if (d != null) Interlocked.Exchange(ref d.CorruptReplies, 0);
                _pty.Write(resp);
            }
        }

        private byte[] Handle(byte[] f)
        {
            if (!_drives.TryGetValue(f[0], out var d) || d.Silent) return null;
            byte fc = f[1];
            ushort addr = (ushort)((f[2] << 8) | f[3]);
            ushort n = (ushort)((f[4] << 8) | f[5]);
            switch (fc)
            {
                case 0x03:
                {
                    // The stub accepts any register count. The Modbus standard limits FC03 to
                    // 1..125 registers and answers exception 0x03 outside that range.
                    var resp = new byte[3 + n * 2];
                    resp[0] = d.Address; resp[1] = 0x03; resp[2] = (byte)(n * 2);
                    for (int i = 0; i < n; i++)
                    {
                        if (!d.Registers.TryGetValue((ushort)(addr + i), out ushort v)) return Exception(d, fc, 0x02);
                        resp[3 + i * 2] = (byte)(v >> 8); resp[4 + i * 2] = (byte)v;
                    }
                    return resp;
                }
                case 0x06:
                {
                    if (!d.Registers.ContainsKey(addr)) return Exception(d, fc, 0x02);
                    d.Registers[addr] = n;
                    Writes.Enqueue((fc, d.Address, addr, n));
                    var echo = new byte[6];
                    Array.Copy(f, echo, 6);
                    if (addr == 0x0A00 && n != d.Address)
                    {
                        // Nouvelle adresse Modbus : effective après la réponse.
                        _drives.TryRemove(d.Address, out _);
                        d.Address = (byte)n;
                        _drives[d.Address] = d;
                    }
                    return echo;
                }
                case 0x10:
                {
                    for (int i = 0; i < n; i++)
                        if (!d.Registers.ContainsKey((ushort)(addr + i))) return Exception(d, fc, 0x02);
                    for (int i = 0; i < n; i++)
                    {
                        ushort v = (ushort)((f[7 + i * 2] << 8) | f[8 + i * 2]);
                        d.Registers[(ushort)(addr + i)] = v;
                        Writes.Enqueue((fc, d.Address, (ushort)(addr + i), v));
                    }
                    var ack = new byte[6];
                    Array.Copy(f, ack, 6);
                    return ack;
                }
                default:
                    return Exception(d, fc, 0x01);
            }
        }

        private static byte[] Exception(FakeDrive d, byte fc, byte code) => new byte[] { d.Address, (byte)(fc | 0x80), code };

        public static byte[] Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        private static byte[] AppendCrc(byte[] body)
        {
            var crc = Crc16(body, body.Length);
            var outFrame = new byte[body.Length + 2];
            Array.Copy(body, outFrame, body.Length);
            outFrame[body.Length] = crc[0];
            outFrame[body.Length + 1] = crc[1];
            return outFrame;
        }

        public void Dispose()
        {
            _stop = true;
            _pty.Dispose();
        }
    }
}
