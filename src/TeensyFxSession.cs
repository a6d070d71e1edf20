using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace VectorM5Homing
{
    /// <summary>
    /// Session FX sur le port Teensy : keep-alive 'T' (cibles M1-M5) à 30 Hz et rampes
    /// de 3 s des heaves (M1-M4) entre la position courante et le centre 32767 (montée)
    /// ou 0 (descente). M5 reste figé à sa valeur lue à l'activation.
    /// </summary>
    public class TeensyFxSession : IDisposable
    {
        /// <summary>
        /// With RampRateHz at 30 and RampDurationS at 3.0, a ramp is 90 steps of 33 ms, and
        /// keep-alive packets go out at the same 33 ms pace.
        /// </summary>
        public const int DefaultBaud = 921600;
        public const int KeepaliveRateHz = 30;
        public const int RampRateHz = 30;
        public const double RampDurationS = 3.0;
        public const int CenterPos = 32767;
        public const int FloorPos = 0;

        /// <summary>
        /// _writeLock stops keep-alive packets and caller commands from interleaving mid-packet on
        /// the wire. _targetLock guards _target between the ramp writer and the keep-alive
        /// snapshot.
        /// </summary>
        private readonly object _writeLock = new object();
        private readonly object _targetLock = new object();
        private SerialPort _port;
        /// <summary>
        /// Volatile so the keep-alive loop sees the stop flag without taking a lock.
        /// </summary>
        private volatile bool _keepaliveEnabled;
        private volatile bool _disposed;
        private Thread _keepaliveThread;

        // Cible courante [M1..M5] sur 0..65535. Mise a jour par Activate (position lue puis rampe)
        // et Deactivate (rampe descente). Lue par KeepaliveLoop pour envoyer un pas 'T'
        // a chaque intervalle.
        private readonly int[] _target = new int[] { 0, 0, 0, 0, CenterPos };

        public string PortName { get; }
        public int BaudRate { get; }
        /// <summary>
        /// Active only while the keep-alive flag is set and the port is open. Activate and
        /// Deactivate both return early based on this.
        /// </summary>
        public bool IsActive => _keepaliveEnabled && _port != null && _port.IsOpen;

        public TeensyFxSession(string portName, int baudRate = DefaultBaud)
        {
            if (string.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("portName requis", nameof(portName));
            PortName = portName;
            BaudRate = baudRate;
        }

        /// <summary>
        /// Séquence d'activation :
        ///  1. Ouvre le port.
        ///  2. Envoie 'A' (Servo ON) puis attend 700 ms.
        ///  3. Lit M1-M6 via 'Q' ; en cas d'échec, envoie 'C', ferme le port et lève une exception.
        ///  4. Cible initiale = {M1, M2, M3, M4, M5} courants.
        ///  5. Démarre le thread keep-alive à 30 Hz ('T' + 10 octets).
        ///  6. Rampe linéaire M1-M4 → 32767 sur 3 s, M5 figé.
        /// </summary>
        public void Activate(Action<string> progress, int heaveTarget = CenterPos)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(TeensyFxSession));
            if (IsActive)
            {
                progress?.Invoke("Session déjà active.");
                return;
            }

            progress?.Invoke("Ouverture du port Teensy…");
            OpenPort();

            progress?.Invoke("Servo ON ('A')…");
            // If 'A' cannot be written, the port is closed before rethrowing, so a later call
            // starts from a closed port.
            try { WriteRaw(new byte[] { (byte)'A' }); } catch { ClosePort(); throw; }
            Thread.Sleep(700);

            progress?.Invoke("Lecture position courante…");
            // Allows 1500 ms for the reply. Null covers a write failure, a timeout, and a reply
            // with fewer than five parsable motors.
            int[] current = QueryPositions(1500);
            if (current == null)
            {
                progress?.Invoke("⚠ Impossible de lire 'Q' (firmware muet). Activation annulée.");
                // Annule le 'A' envoyé pour ne pas laisser le servo allumé
                try { WriteRaw(new byte[] { (byte)'C' }); Thread.Sleep(100); } catch { }
                ClosePort();
                throw new InvalidOperationException(
                    "Teensy ne répond pas à 'Q' — firmware V6+ requis, port libre, alimentation ?");
            }
            progress?.Invoke($"Position courante M1-M5 : [{current[0]},{current[1]},{current[2]},{current[3]},{current[4]}]");

            // The target must hold the read positions before the keep-alive starts. Otherwise the
            // first 'T' packets would send the initial {0,0,0,0,32767}.
            lock (_targetLock)
            {
                for (int i = 0; i < 5; i++) _target[i] = current[i];
            }

            _keepaliveEnabled = true;
            _keepaliveThread = new Thread(KeepaliveLoop)
            {
                IsBackground = true,
                Name = "TeensyFxKeepalive",
                Priority = ThreadPriority.AboveNormal,
            };
            _keepaliveThread.Start();

            progress?.Invoke(
                $"Montée du simu : rampe M1-M4 vers {heaveTarget} sur {RampDurationS:F1} s " +
                $"(M5 figé à {current[4]})…");
            int[] heavesStart = new int[] { current[0], current[1], current[2], current[3] };
            // Blocks the caller for about 3 s. M5 stays at current[4] because the ramp only writes
            // indices 0-3.
            RampHeavesTo(heavesStart, heaveTarget);

            progress?.Invoke($"✓ Heaves centrés à {heaveTarget}. Système en charge, keep-alive à {KeepaliveRateHz} Hz.");
        }

        /// <summary>
        /// Séquence de désactivation : rampe M1-M4 → 0 sur 3 s (M5 inchangé), puis
        /// arrêt du keep-alive, envoi 'C' (Servo OFF) et fermeture du port.
        /// Si la session est déjà inactive, rien n'est fait.
        /// </summary>
        public void Deactivate(Action<string> progress)
        {
            if (!IsActive)
            {
                progress?.Invoke("Session déjà inactive.");
                return;
            }

            // Ramp errors are reported but not rethrown, so the keep-alive stop, 'C' and port
            // close always run.
            try
            {
                int[] heavesStart;
                int m5Hold;
                lock (_targetLock)
                {
                    heavesStart = new int[] { _target[0], _target[1], _target[2], _target[3] };
                    m5Hold = _target[4];
                }

                progress?.Invoke(
                    $"Descente du simu : rampe M1-M4 vers {FloorPos} sur {RampDurationS:F1} s " +
                    $"(M5 reste à {m5Hold})…");
                RampHeavesTo(heavesStart, FloorPos);
                progress?.Invoke("✓ Heaves au sol.");
            }
            catch (Exception ex)
            {
                progress?.Invoke($"⚠ Erreur pendant la rampe descente : {ex.Message} — poursuite du cleanup.");
            }

            // Coupe le keep-alive APRES la rampe : M5 reste figé pendant la descente
            Thread.Sleep(2000 / KeepaliveRateHz); // laisse partir le dernier pas 'T' (cible au sol)
            progress?.Invoke("Arrêt keep-alive…");
            // 'C' is written only after the loop has been told to stop and joined for up to 500
            // ms.
            _keepaliveEnabled = false;
            try { _keepaliveThread?.Join(500); } catch { }
            _keepaliveThread = null;

            try
            {
                progress?.Invoke("Servo OFF ('C')…");
                WriteRaw(new byte[] { (byte)'C' });
                Thread.Sleep(150);
            }
            catch (Exception ex)
            {
                progress?.Invoke($"⚠ Échec envoi 'C' : {ex.Message}");
            }
            ClosePort();
            progress?.Invoke("✓ Système désactivé.");
        }

        /// <summary>Rampe M1-M4 de leur cible courante vers targetPos (session active seulement).</summary>
        public void MoveHeavesTo(int targetPos)
        {
            // Does nothing when inactive. Otherwise it blocks the caller for the whole 3 s ramp.
            if (!IsActive) return;
            int[] heavesStart;
            lock (_targetLock) { heavesStart = new int[] { _target[0], _target[1], _target[2], _target[3] }; }
            RampHeavesTo(heavesStart, targetPos);
        }

        // ---------- Keep-alive thread loop ----------

        private void KeepaliveLoop()
        {
            int intervalMs = Math.Max(1, (int)Math.Round(1000.0 / KeepaliveRateHz)); // 33.33 ms -> 33
            // 11 bytes: 'T' followed by five big-endian 16-bit targets. For example, 32767 becomes
            // 0x7F 0xFF.
            var payload = new byte[1 + 5 * 2];
            payload[0] = (byte)'T';

            while (_keepaliveEnabled)
            {
                try
                {
                    int[] snap;
                    lock (_targetLock) { snap = (int[])_target.Clone(); }

                    for (int i = 0; i < 5; i++)
                    {
                        int v = snap[i];
                        // Clamped so each int fits the unsigned 16-bit field.
                        if (v < 0) v = 0;
                        if (v > 65535) v = 65535;
                        payload[1 + i * 2] = (byte)((v >> 8) & 0xFF);
                        payload[2 + i * 2] = (byte)(v & 0xFF);
                    }
                    WriteRaw(payload);
                }
                catch { /* ignore tick */ }
                Thread.Sleep(intervalMs);
            }
        }

        // ---------- Ramp ----------

        /// <summary>
        /// Rampe linéaire des 4 heaves de startHeaves[i] vers targetPos sur RampDurationS.
        /// Fixe la cible à chaque tick ; le keep-alive lit la cible et envoie un pas 'T'.
        /// 90 steps × 33 ms.
        /// </summary>
        private void RampHeavesTo(int[] startHeaves, int targetPos)
        {
            // total = 90 and tickMs = 33. Steps 0..90 make 91 target writes and 90 sleeps, about
            // 2.97 s, and the last step (t = 1) lands exactly on targetPos.
            int total = Math.Max(1, (int)(RampDurationS * RampRateHz));
            int tickMs = Math.Max(1, (int)Math.Round(1000.0 / RampRateHz));

            for (int step = 0; step <= total; step++)
            {
                double t = (double)step / total;
                int[] heaves = new int[4];
                for (int i = 0; i < 4; i++)
                    heaves[i] = (int)Math.Round(startHeaves[i] + (targetPos - startHeaves[i]) * t);

                lock (_targetLock)
                {
                    for (int i = 0; i < 4; i++) _target[i] = heaves[i];
                }

                if (step < total) Thread.Sleep(tickMs);
            }
        }

        // ---------- Query ----------

        /// <summary>
        /// Envoie 'Q', attend la première ligne commençant par "Q " et renvoie les positions M1-M6.
        /// Renvoie null si timeout, erreur de port ou moins de 5 positions lues.
        /// </summary>
        private int[] QueryPositions(int timeoutMs)
        {
            // A failed 'Q' write is treated the same as no reply.
            try { WriteRaw(new byte[] { (byte)'Q' }); } catch { return null; }
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var sb = new StringBuilder();
            string resp = null;
            // Also stops if the port is cleared while waiting.
            while (DateTime.UtcNow < deadline && _port != null)
            {
                int avail;
                try { avail = _port.BytesToRead; } catch { return null; }
                if (avail <= 0) { Thread.Sleep(10); continue; }
                byte[] chunk = new byte[avail];
                int read;
                try { read = _port.Read(chunk, 0, avail); } catch { return null; }
                for (int i = 0; i < read; i++)
                {
                    byte b = chunk[i];
                    // Either CR or LF ends a line, and empty lines from CR LF pairs are skipped.
                    // Lines not starting with "Q " are dropped, so other output is ignored.
                    if (b == '\n' || b == '\r')
                    {
                        if (sb.Length > 0)
                        {
                            string line = sb.ToString();
                            sb.Clear();
                            if (line.StartsWith("Q "))
                            { resp = line; break; }
                        }
                    }
                    else sb.Append((char)b);
                }
                if (resp != null) break;
            }
            if (resp == null) return null;

            // Format attendu : "Q M1=<p>/<t> M2=<p>/<t> ... M6=<p>/<t> ..."
            int[] pos = new int[6];
            int ok = 0;
            foreach (string tok in resp.Split(' '))
            {
                for (int n = 1; n <= 6; n++)
                {
                    string tag = "M" + n + "=";
                    if (!tok.StartsWith(tag)) continue;
                    string body = tok.Substring(tag.Length);
                    int slash = body.IndexOf('/');
                    // "M3=12000/32767" yields 12000. The part after the slash is dropped.
                    if (slash > 0) body = body.Substring(0, slash);
                    // A non-numeric value leaves that motor at 0 and uncounted.
                    if (!int.TryParse(body, out int v)) break;
                    pos[n - 1] = v;
                    ok++;
                    break;
                }
            }
            // Five matched tags are enough. If M6 is absent, pos[5] stays 0.
            if (ok < 5) return null;
            return pos;
        }

        // ---------- Port helpers ----------

        private void OpenPort()
        {
            // An already open port is reused as is.
            if (_port != null && _port.IsOpen) return;
            try { _port?.Dispose(); } catch { }
            _port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 50,
                WriteTimeout = 1000,
            };
            _port.Open();
            Thread.Sleep(200); // le Teensy peut re-énumérer après ouverture
            // Drops bytes received before the session, so the 'Q' reply is not mixed with earlier
            // output.
            try { _port.DiscardInBuffer(); } catch { }
        }

        private void ClosePort()
        {
            if (_port == null) return;
            try { _port.Close(); } catch { }
            try { _port.Dispose(); } catch { }
            _port = null;
        }

        private void WriteRaw(byte[] payload)
        {
            lock (_writeLock)
            {
                var p = _port;
                // Writes to a null or closed port are silently dropped, so the keep-alive sends
                // nothing after ClosePort.
                if (p == null || !p.IsOpen) return;
                p.Write(payload, 0, payload.Length);
            }
        }

        // ---------- IDisposable ----------

        public void Dispose()
        {
            // Dispose stops the thread and closes the port, but sends neither the descent ramp nor
            // 'C'; those come only from Deactivate.
            if (_disposed) return;
            _disposed = true;
            _keepaliveEnabled = false;
            try { _keepaliveThread?.Join(500); } catch { }
            ClosePort();
        }
    }
}
