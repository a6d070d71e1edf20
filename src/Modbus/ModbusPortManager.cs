using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace VectorM5Homing.Modbus
{
    /// <summary>
    /// Manages one shared Modbus-RTU serial port with thread-safe access.
    /// Multiple poller threads (fast / slow) can request without colliding.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Singleton par portName.</b> Avant le
    /// v1.0.23, la création d'un manager par poller causait
    /// des <c>UnauthorizedAccessException</c> récurrents :
    /// fast tenait le port, slow tentait <c>Open()</c> → refus.
    /// Désormais :
    /// <list type="bullet">
    ///   <item><description><see cref="Get"/> retourne l'instance partagée pour un nom de port ;</description></item>
    ///   <item><description>le cycle Open/Close est maîtrisé par ce manager — un poller ne ferme jamais le port directement ;</description></item>
    /// </list>
    /// Côté UI, <see cref="DisposeAll"/> permet de fermer le port avant d'ouvrir
    /// le wizard de flashage, pour libérer la main.
    /// </para>
    /// <para>
    /// <b>Robustesse Open().</b> Le premier <c>Open()</c> sur le port USB peut
    /// bloquer indéfiniment.
    /// On le lance dans un thread tiers et on attend <c>OPEN_TIMEOUT_MS</c>
    /// avec <c>Thread.Join(timeoutMs)</c> ; si timeout, on accepte l'échec et on
    /// retente au prochain cycle du poller.
    /// </para>
    /// </remarks>
    public class ModbusPortManager : IDisposable
    {
        // ── Singleton par portName ──
        private static readonly ConcurrentDictionary<string, ModbusPortManager> _instances =
            new ConcurrentDictionary<string, ModbusPortManager>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The baud rate only counts when the first manager for a name is created; later calls get
        /// that instance unchanged. Names match case-insensitively. GetOrAdd may run the factory
        /// twice under contention, which is harmless because the constructor opens nothing.
        /// </summary>
        public static ModbusPortManager Get(string portName, int baud = 115200)
        {
            return _instances.GetOrAdd(portName, name => new ModbusPortManager(name, baud));
        }

        /// <summary>
        /// Libère tous les ports Modbus partagés. À appeler avant d'ouvrir un
        /// autre process qui doit accéder au port (ex. wizard de flashage Vector).
        /// </summary>
        public static void DisposeAll()
        {
            // One failing Dispose must not stop the others. A manager removed here still works,
            // because its next request reopens the port. Callers that keep a reference have to
            // stop using it to keep the port free.
            foreach (var kv in _instances)
            {
                try { kv.Value.Dispose(); } catch { }
            }
            _instances.Clear();
        }

        public string PortName { get; }
        public int BaudRate { get; }
        /// <summary>
        /// Deadline for each attempt's reply, not for the whole call.
        /// </summary>
        public int TimeoutMs { get; set; } = 100;
        public int MaxRetries { get; set; } = 2;

        private const int OPEN_TIMEOUT_MS = 2000;

        private SerialPort _port;
        private readonly object _sync = new object();

        // ── Diagnostic heartbeat — dernière opération interruptible tenue ──
        private volatile string _currentOp = "idle";
        private DateTime _currentOpStart = DateTime.UtcNow;
        public string CurrentOperation => _currentOp;
        public TimeSpan CurrentOperationDuration => DateTime.UtcNow - _currentOpStart;

        private ModbusPortManager(string portName, int baud)
        {
            PortName = portName;
            BaudRate = baud;
        }

        // ── Public API ───────────────────────────────────────────────────────

        /// <summary>Function code 0x03 — Read Holding Registers.</summary>
        public ushort[] ReadHoldingRegisters(byte slave, ushort startAddr, ushort count)
        {
            return ReadHoldingRegisters(slave, startAddr, count, null, null);
        }

        /// <summary>
        /// Read Holding Registers avec override du timeout et du nombre de retries,
        /// pour un budget serré par appel.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slave, ushort startAddr, ushort count,
                                              int? timeoutMsOverride, int? maxRetriesOverride)
        {
            // 125 registers is the FC03 limit. The reply byte count is one byte: 125 × 2 = 250.
            if (count == 0 || count > 125) throw new ArgumentOutOfRangeException(nameof(count), "Count must be 1..125");

            var req = AppendCrc(new byte[]
            {
                slave,
                0x03,
                (byte)(startAddr >> 8), (byte)(startAddr & 0xFF),
                (byte)(count     >> 8), (byte)(count     & 0xFF),
            });

            // The 5 covers slave, function code, byte count and two CRC bytes. For example, 24
            // registers expect 53 bytes.
            int expectedBytes = 5 + (count * 2);
            byte[] resp = Execute(req, expectedBytes, timeoutMsOverride, maxRetriesOverride);

            // response: [slave, fc, byteCount, (hi lo)*count, crc_lo, crc_hi]
            if ((resp[1] & 0x80) != 0)
                throw new ModbusException($"Slave {slave} FC03 exception 0x{resp[2]:X2} @ 0x{startAddr:X4}");

            int byteCount = resp[2];
            // This check and the exception-reply check run after Execute returns, so they reach
            // the caller without being retried.
            if (byteCount != count * 2)
                throw new ModbusException($"FC03 byte count {byteCount} != expected {count * 2}");

            var values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)((resp[3 + i * 2] << 8) | resp[4 + i * 2]);

            return values;
        }

        /// <summary>Function code 0x06 — Write Single Register.</summary>
        public void WriteSingleRegister(byte slave, ushort addr, ushort value)
        {
            var req = AppendCrc(new byte[]
            {
                slave,
                0x06,
                (byte)(addr  >> 8), (byte)(addr  & 0xFF),
                (byte)(value >> 8), (byte)(value & 0xFF),
            });

            // A normal FC06 reply echoes the whole 8-byte request. An exception reply is cut to 5
            // bytes by the reader.
            byte[] resp = Execute(req, 8);

            if ((resp[1] & 0x80) != 0)
                throw new ModbusException($"Slave {slave} FC06 exception 0x{resp[2]:X2} writing 0x{addr:X4}");
            // echo verifies request; we trust it otherwise
        }

        /// <summary>Function code 0x10 — Write Multiple Registers.</summary>
        public void WriteMultipleRegisters(byte slave, ushort startAddr, ushort[] values)
        {
            // 123 is the FC10 limit. 123 values make a 255-byte frame: 7 header bytes, 246 data
            // bytes and 2 CRC bytes.
            if (values == null || values.Length == 0 || values.Length > 123)
                throw new ArgumentOutOfRangeException(nameof(values));

            var body = new byte[7 + values.Length * 2];
            body[0] = slave;
            body[1] = 0x10;
            body[2] = (byte)(startAddr >> 8);
            body[3] = (byte)(startAddr & 0xFF);
            body[4] = (byte)(values.Length >> 8);
            body[5] = (byte)(values.Length & 0xFF);
            body[6] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
            {
                body[7 + i * 2] = (byte)(values[i] >> 8);
                body[8 + i * 2] = (byte)(values[i] & 0xFF);
            }

            var req = AppendCrc(body);
            // A normal FC10 reply is slave, function code, start address, quantity and CRC: 8
            // bytes.
            byte[] resp = Execute(req, 8);

            if ((resp[1] & 0x80) != 0)
                throw new ModbusException($"Slave {slave} FC10 exception 0x{resp[2]:X2} @ 0x{startAddr:X4}");
        }

        // ── I32 / U32 word-swap helpers ───────────────────────────────────────
        // 32-bit values are split across two consecutive
        // holding registers with the **low word first**:
        //   reg0 = bits[0..15]   (low)
        //   reg1 = bits[16..31]  (high)

        /// <summary>Combine 2 holding registers as a signed 32-bit integer (low, high).</summary>
        public static int DecodeI32WordSwap(ushort lowWord, ushort highWord)
        {
            // The low word is OR-ed in unsigned, so only the high word's top bit sets the sign.
            // For example, (0x0000, 0x0001) gives 65536 and (0xFFFE, 0xFFFF) gives -2.
            return (int)((uint)highWord << 16) | lowWord;
        }

        // ── Internals ────────────────────────────────────────────────────────

        private byte[] Execute(byte[] frame, int expectedResponseBytes,
                               int? timeoutMsOverride = null,
                               int? maxRetriesOverride = null)
        {
            Exception last = null;
            int effTimeout = timeoutMsOverride ?? TimeoutMs;
            int effRetries = maxRetriesOverride ?? MaxRetries;
            // Attempts are retries plus one and never fewer than one. MaxRetries 2 gives 3
            // attempts, and a negative override still makes a single attempt.
            int attempts = Math.Max(1, effRetries + 1);
            byte slaveByte = (frame != null && frame.Length > 0) ? frame[0] : (byte)0;

            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    // The lock spans discard, write and the whole read, so a frame from the fast
                    // thread can never interleave with one from the slow thread. The sleeps
                    // between attempts run outside it, which lets the other thread take its turn.
                    lock (_sync)
                    {
                        EnsureOpenLocked();
                        SetOp("DiscardIn@" + slaveByte);
                        // Stale bytes from an earlier timed-out reply are dropped here, otherwise
                        // they would be parsed as this reply. A hang past 200 ms becomes an
                        // IOException, which closes the port and counts as a retryable failure.
                        var diOk = RunWithTimeout(() => { _port.DiscardInBuffer(); }, 200);
                        if (!diOk)
                            throw new IOException("DiscardInBuffer hung > 200ms");
                        SetOp("Write@" + slaveByte);
                        _port.Write(frame, 0, frame.Length);
                        SetOp("Read@" + slaveByte);
                        var result = ReadResponseLocked(expectedResponseBytes, effTimeout);
                        SetOp("idle");
                        return result;
                    }
                }
                catch (TimeoutException tex)
                {
                    // A plain timeout leaves the port open; only the port-error branch below
                    // closes it.
                    last = new ModbusException("Modbus timeout", tex, retryable: true);
                }
                catch (ModbusException mex) when (mex.Retryable)
                {
                    last = mex;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException
                                            || ex is IOException
                                            || ex is InvalidOperationException
                                            || ex is ObjectDisposedException
                                            || ex is OperationCanceledException
                                            || ex is ArgumentException)
                {
                    // Erreurs d'accès au port (device USB en faute ou déconnecté) :
                    // on bascule en retryable → la couche d'au-dessus (poller)
                    // applique son backoff naturellement.
                    last = new ModbusException($"Port I/O error: {ex.GetType().Name} {ex.Message}", ex, retryable: true);
                    // Closing forces EnsureOpenLocked to build a new SerialPort on the next
                    // attempt. The lock is taken again because this catch runs after the first
                    // lock was released.
                    try { lock (_sync) ClosePortLocked(); } catch { }
                    SetOp("idle");
                    Thread.Sleep(50);
                }

                // 5 ms cooperative breather between retries
                if (attempt < attempts) Thread.Sleep(5);
            }

            // Echec total.
            SetOp("idle");
            throw last ?? new ModbusException("Modbus Execute: unknown failure");
        }

        /// <summary>
        /// The two fields are not updated together, so a reader on another thread may pair one
        /// operation's name with another's start time; they feed diagnostics only.
        /// </summary>
        private void SetOp(string op)
        {
            _currentOp = op;
            _currentOpStart = DateTime.UtcNow;
        }

        /// <summary>
        /// On timeout the worker thread keeps running in the background, and any exception it
        /// throws later is lost. An exception thrown in time is rethrown here, so its stack trace
        /// starts in this method.
        /// </summary>
        private static bool RunWithTimeout(Action action, int timeoutMs)
        {
            Exception caught = null;
            var thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception ex) { caught = ex; }
            })
            { IsBackground = true };
            thread.Start();
            bool joined = thread.Join(timeoutMs);
            if (!joined) return false;
            if (caught != null) throw caught;
            return true;
        }

        private void EnsureOpenLocked()
        {
            if (_port != null && _port.IsOpen) return;
            // A port object that exists but is no longer open, for example after the device
            // vanished, is disposed before a new one is built.
            ClosePortLocked();

            // 0) Pré-check : le device USB est-il encore enregistré dans la liste Windows ?
            if (!PortExists(PortName))
                throw new IOException($"Port {PortName} introuvable dans la liste Windows (device USB déconnecté ?)");

            _port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 50,
                WriteTimeout = 500
            };

            // Ouverture bornée dans un thread tiers — le port USB peut bloquer
            // au premier Open().
            bool ok = OpenWithTimeout(_port, OPEN_TIMEOUT_MS);
            // The open thread may still be blocked inside Open(). The object is dropped anyway so
            // the next attempt starts with a fresh SerialPort.
            if (!ok)
            {
                try { _port.Dispose(); } catch { }
                _port = null;
                throw new IOException($"Port {PortName} : Open() a timé après 2s (device en faute ?)");
            }

            // Small settle after open
            Thread.Sleep(20);
        }

        /// <summary>
        /// Vérifie si un port COM est encore enregistré dans la liste Windows.
        /// Returns true dès qu'on voit le port — pas de garantie qu'il est usable
        /// (le device peut être en faute même apparaissant dans la liste), c'est juste
        /// pour court-circuiter un Open() qui serait voué à l'échec.
        /// </summary>
        private static bool PortExists(string name)
        {
            try
            {
                // Compared case-insensitively, like the instance dictionary. If listing the ports
                // throws, the port counts as absent.
                foreach (var n in SerialPort.GetPortNames())
                    if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Ouvre le port dans un thread tiers et attend timeoutMs.
        /// Returns true dès que le port est ouvert, false si le join time-out,
        /// rethrow de l'exception si l'Open() a levé la sienne.
        /// </summary>
        private static bool OpenWithTimeout(SerialPort port, int timeoutMs)
        {
            Exception openEx = null;
            var thread = new Thread(() =>
            {
                try { port.Open(); }
                catch (Exception ex) { openEx = ex; }
            })
            { IsBackground = true };
            thread.Start();

            bool joined = thread.Join(timeoutMs);
            if (!joined) return false;       // l'Open est resté bloqué
            if (openEx != null) throw openEx;
            return true;
        }

        /// <param name="timeoutMsOverride">Override par appel du timeout de lecture ; sinon TimeoutMs.</param>
        private byte[] ReadResponseLocked(int expectedBytes, int? timeoutMsOverride = null)
        {
            // Bytes are taken as BytesToRead reports them, polled every 2 ms until the deadline,
            // so the port's ReadTimeout rarely matters here. Once byte 1 has its high bit set, the
            // reply is an exception frame and only 5 bytes are awaited.
            var accum = new List<byte>(expectedBytes);
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMsOverride ?? TimeoutMs);
            bool seenException = false;

            while (DateTime.UtcNow < deadline)
            {
                int avail = _port.BytesToRead;
                if (avail > 0)
                {
                    var chunk = new byte[avail];
                    int n = _port.Read(chunk, 0, avail);
                    for (int i = 0; i < n; i++) accum.Add(chunk[i]);

                    if (!seenException && accum.Count >= 2 && (accum[1] & 0x80) != 0)
                    {
                        seenException = true;
                        expectedBytes = 5; // slave+fc+ecode+crc lo+crc hi
                    }

                    if (accum.Count >= expectedBytes) break;
                    continue;
                }
                Thread.Sleep(2);
            }

            // Fewer than 5 bytes surfaces as TimeoutException, which Execute wraps as a retryable
            // timeout. Five or more but short of the target counts as a truncated frame.
            if (accum.Count < 5)
                throw new TimeoutException($"Modbus : pas de réponse (reçu {accum.Count} octet(s))");
            if (accum.Count < expectedBytes)
                throw new ModbusException($"Modbus : réponse tronquée ({accum.Count}/{expectedBytes})", retryable: true);

            // The CRC is checked against the last two bytes received, so a reply with extra
            // trailing bytes fails the check and the attempt is retried.
            var data = new byte[accum.Count - 2];
            for (int i = 0; i < data.Length; i++) data[i] = accum[i];
            var crcCalc = Crc16(data, data.Length);
            if (accum[accum.Count - 2] != crcCalc[0] || accum[accum.Count - 1] != crcCalc[1])
                throw new ModbusException("Modbus : CRC invalide", retryable: true);

            // The returned array still holds slave, function code and CRC, so callers index data
            // from resp[3].
            return accum.ToArray();
        }

        /// <summary>
        /// Dispose du SerialPort avec timeout. Dispose peut bloquer en interne
        /// (flush + close handle USB). On tire ce cleanup dans un thread tiers
        /// avec timeout 500 ms — si Dispose est trop lent, on laisse le thread background
        /// finir seul. L'important : le caller
        /// n'attend JAMAIS plus de 500 ms peu importe ce qui se passe dans le kernel.
        /// </summary>
        private void ClosePortLocked()
        {
            // _port is cleared before disposing, so even if Dispose hangs, the next
            // EnsureOpenLocked creates a new object. The caller waits at most 500 ms.
            if (_port == null) return;
            var p = _port;
            _port = null;
            SetOp("Dispose");
            RunWithTimeout(() => { try { p.Dispose(); } catch { } }, 500);
            SetOp("idle");
        }

        /// <summary>
        /// Close keeps the instance registered, and the next request reopens the port.
        /// </summary>
        public void Close()
        {
            lock (_sync) { ClosePortLocked(); }
        }

        public void Dispose()
        {
            Close();
        }

        // ── CRC-16 Modbus (poly 0xA001, init 0xFFFF) ──────────────────────────

        public static byte[] Crc16(byte[] data, int length)
        {
            // CRC-16/MODBUS check value: the ASCII digits "123456789" give 0x4B37, returned as {
            // 0x37, 0x4B }.
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc >>= 1;
                }
            }
            // The CRC goes on the wire low byte first, unlike register data, which is high byte
            // first.
            return new byte[] { (byte)(crc & 0xFF), (byte)((crc >> 8) & 0xFF) };
        }

        private static byte[] AppendCrc(byte[] body)
        {
            var crc = Crc16(body, body.Length);
            var outFrame = new byte[body.Length + 2];
            Buffer.BlockCopy(body, 0, outFrame, 0, body.Length);
            outFrame[body.Length + 0] = crc[0];
            outFrame[body.Length + 1] = crc[1];
            return outFrame;
        }
    }

    /// <summary>
    /// Execute retries only exceptions with Retryable set; the default is false.
    /// </summary>
    public class ModbusException : Exception
    {
        public bool Retryable { get; }
        public ModbusException(string msg, bool retryable = false) : base(msg) { Retryable = retryable; }
        public ModbusException(string msg, Exception inner, bool retryable = false) : base(msg, inner) { Retryable = retryable; }
    }
}
