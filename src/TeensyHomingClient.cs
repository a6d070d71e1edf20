using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace VectorM5Homing
{
    /// <summary>
    /// Client série Teensy (recalage, jog, limites, verrouillage, flags, interrogation de position).
    /// host -> Teensy : 'H' axis delta_hi delta_lo (recalage), 'M' axis dir (jog),
    ///                  'L' axis lower_hi lower_lo upper_hi upper_lo (limites), "XZB" (verrouillage),
    ///                  'C' flags_hi flags_lo (flags), 'Q' (interrogation)
    /// Teensy -> host : lignes texte terminées par "HOMING_DONE", "LOCK", "FLAGS_SET" ou "Q M1=p/t ..."
    /// </summary>
    public class TeensyHomingClient
    {
        public const int DefaultBaud = 921600;

        public string PortName { get; }
        public int BaudRate { get; }

        public TeensyHomingClient(string portName, int baudRate = DefaultBaud)
        {
            PortName = portName;
            BaudRate = baudRate;
        }

        /// <summary>
        /// Envoie 'H' axis delta et attend HOMING_DONE. Le port est ouvert par le thread appelant,
        /// lit la reponse, puis ferme. Renvoie les lignes de reponse recues.
        /// </summary>
        public IList<string> SendHomingAndWait(byte axis, short delta, int timeoutMs = 7000)
        {
            // In simulation mode no port is opened at all.
            if (VectorM5HomingPlugin.SimulationMode)
                return new List<string> { "[SIMULATION] ordre de recalage non envoyé (le rig ne bouge pas)." };

            // Delta goes big-endian as two's complement. For example, -100 is sent as 0xFF 0x9C.
            byte[] packet = new byte[]
            {
                (byte)'H',
                axis,
                (byte)((delta >> 8) & 0xFF),
                (byte)(delta & 0xFF),
            };

            var lines = new List<string>();
            // Each call opens and closes its own port, so the port must be free for the whole
            // call.
            using (var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One))
            {
                port.ReadTimeout = 50;
                port.WriteTimeout = 1000;
                port.Open();

                // Laisser le temps au Teensy de re-énumérer / démarrer
                Thread.Sleep(200);
                // Discards bytes buffered before the command, so only the reply to 'H' is
                // collected.
                port.DiscardInBuffer();

                port.Write(packet, 0, packet.Length);

                var sb = new StringBuilder();
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                bool done = false;
                while (DateTime.UtcNow < deadline && !done)
                {
                    // Port read errors are not caught here and propagate to the caller.
                    int avail = port.BytesToRead;
                    if (avail <= 0)
                    {
                        Thread.Sleep(5);
                        continue;
                    }
                    byte[] chunk = new byte[avail];
                    int read = port.Read(chunk, 0, avail);
                    for (int i = 0; i < read; i++)
                    {
                        byte b = chunk[i];
                        // CR or LF ends a line, and empty lines are skipped. Every non-empty line
                        // is kept, including the one containing HOMING_DONE.
                        if (b == '\n' || b == '\r')
                        {
                            if (sb.Length > 0)
                            {
                                string line = sb.ToString();
                                lines.Add(line);
                                if (line.Contains("HOMING_DONE"))
                                { done = true; break; }
                                sb.Clear();
                            }
                        }
                        else
                        {
                            sb.Append((char)b);
                        }
                    }
                }

                // On timeout, the lines collected so far are not returned.
                if (!done)
                    throw new TimeoutException(
                        "HOMING_DONE non reçu (firmware V6 absent ? Teensy hors-tension ? Port occupé par SimHub Motion ?)");
            }

            return lines;
        }

        // Verrou global partagé par toutes les instances : sérialise les ouvertures/écritures
        // de jog sur le port.
        private static readonly object JogGate = new object();

        /// <summary>
        /// Envoie 'M' axis direction. Ouverture/écriture/fermeture sous verrou global ;
        /// en cas d'échec, nouvelle tentative après 300 ms (jusqu'à 4 essais pour l'arrêt,
        /// 1 seul pour un mouvement). Relance la dernière exception si tout échoue.
        /// </summary>
        public void SendJog(byte axis, byte direction)
        {
            if (VectorM5HomingPlugin.SimulationMode) return;
            // Direction 0 is the stop and gets four attempts 300 ms apart. A move is tried once.
            int retries = (direction == 0) ? 4 : 1;
            Exception lastEx = null;
            for (int attempt = 0; attempt < retries; attempt++)
            {
                try
                {
                    lock (JogGate)
                    {
                        using (var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One))
                        {
                            port.WriteTimeout = 1000;
                            port.Open();
                            Thread.Sleep(50);
                            port.Write(new byte[] { (byte)'M', axis, direction }, 0, 3);
                            Thread.Sleep(30);
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    if (attempt + 1 < retries) Thread.Sleep(300);
                }
            }
            // lastEx is non-null here because retries is at least 1 and every failed attempt sets
            // it.
            throw lastEx;
        }

        /// <summary>
        /// Envoie 'L' axis lower_hi lower_lo upper_hi upper_lo : met à jour à chaud les butées
        /// logicielles du jog. 6 octets, pas de réponse attendue.
        /// </summary>
        public void SendLimits(byte axis, ushort lower, ushort upper)
        {
            if (VectorM5HomingPlugin.SimulationMode) return;
            using (var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One))
            {
                port.WriteTimeout = 1000;
                port.Open();
                Thread.Sleep(50);
                // Both limits go big-endian. For example, a lower limit of 1000 is sent as 0x03
                // 0xE8.
                byte[] packet = new byte[]
                {
                    (byte)'L', axis,
                    (byte)((lower >> 8) & 0xFF), (byte)(lower & 0xFF),
                    (byte)((upper >> 8) & 0xFF), (byte)(upper & 0xFF),
                };
                port.Write(packet, 0, packet.Length);
                Thread.Sleep(30);
            }
        }

        /// <summary>
        /// Verrouille la boite dans la position actuelle.
        ///
        /// Envoie "XZB" au Teensy puis lit la reponse jusqu'a recevoir "LOCK"
        /// ou jusqu'a expiration de timeoutMs. Renvoie le texte recu.
        /// </summary>
        public string SendBoxLock(int timeoutMs = 1200)
        {
            if (VectorM5HomingPlugin.SimulationMode) return "[SIMULATION] verrouillage non envoyé";
            using (var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One))
            {
                port.WriteTimeout = 1000;
                port.ReadTimeout  = 120;
                port.Open();
                port.DiscardInBuffer();
                // Write(string) uses the port's Encoding, ASCII by default.
                port.Write("XZB");   // 3 octets ASCII sans saut de ligne

                var sb = new StringBuilder();
                DateTime t0 = DateTime.UtcNow;
                while ((DateTime.UtcNow - t0).TotalMilliseconds < timeoutMs)
                {
                    try
                    {
                        // ReadExisting returns what is buffered without waiting for a line end.
                        string chunk = port.ReadExisting();
                        if (chunk.Length > 0) sb.Append(chunk);
                    }
                    catch { /* erreur de lecture ignoree, on retente jusqu'a deadline */ }
                    string cur = sb.ToString();
                    // Any received text containing LOCK, in any case, ends the wait. On timeout,
                    // whatever arrived is returned, possibly an empty string.
                    if (cur.IndexOf("LOCK", StringComparison.OrdinalIgnoreCase) >= 0) break;
                    Thread.Sleep(30);
                }
                return sb.ToString().Trim();
            }
        }

        /// <summary>
        /// Envoie 'C' flags_hi flags_lo et attend la ligne contenant FLAGS_SET.
        /// Renvoie cette ligne, ou null si timeout.
        /// </summary>
        public string SendFeatureFlags(ushort flags, int timeoutMs = 700)
        {
            if (VectorM5HomingPlugin.SimulationMode) return "[SIMULATION] flags non envoyés";
            using (var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One))
            {
                port.WriteTimeout = 1000;
                port.ReadTimeout = 50;
                port.Open();
                Thread.Sleep(50);
                port.DiscardInBuffer();
                // Flags go big-endian. For example, 0x0105 is sent as 0x01 0x05.
                byte[] packet = new byte[] { (byte)'C',
                    (byte)((flags >> 8) & 0xFF), (byte)(flags & 0xFF) };
                port.Write(packet, 0, packet.Length);

                var sb = new StringBuilder();
                DateTime dl = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < dl)
                {
                    int avail = port.BytesToRead;
                    if (avail <= 0) { Thread.Sleep(5); continue; }
                    byte[] chunk = new byte[avail];
                    int read = port.Read(chunk, 0, avail);
                    for (int i = 0; i < read; i++)
                    {
                        byte b = chunk[i];
                        if (b == '\n' || b == '\r')
                        {
                            if (sb.Length > 0)
                            {
                                string resp = sb.ToString();
                                // Other lines are dropped. Null means no FLAGS_SET line arrived
                                // before the deadline.
                                if (resp.Contains("FLAGS_SET")) return resp;
                                sb.Clear();
                            }
                        }
                        else sb.Append((char)b);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Interroge la position courante d'un axe via la commande 'Q'.
        /// Renvoie (position, cible). Ouvre/ferme le port a chaque appel.
        ///
        /// motor : numero du moteur (M1..M6).
        /// timeoutMs : ecart max pour la reception complete de la reponse.
        /// </summary>
        public (int pos, int target) QueryAxisState(int motor, int timeoutMs = 1000)
        {
            // The trailing '=' keeps "M1=" from matching an "M10=" token.
            string tag = "M" + motor + "=";
            using (var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One))
            {
                port.WriteTimeout = 1000;
                port.ReadTimeout = 50;
                port.Open();
                Thread.Sleep(50);
                port.DiscardInBuffer();
                // Broadcast 'Q' (1 octet)
                port.Write(new byte[] { (byte)'Q' }, 0, 1);

                // Lit jusqu'au prochain '\n' (ou '\r') : la 1ere ligne complete est prise comme reponse.
                var sb = new StringBuilder();
                DateTime dl = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < dl)
                {
                    int avail = port.BytesToRead;
                    if (avail <= 0) { Thread.Sleep(5); continue; }
                    byte[] chunk = new byte[avail];
                    int read = port.Read(chunk, 0, avail);
                    bool ended = false;
                    for (int i = 0; i < read; i++)
                    {
                        byte b = chunk[i];
                        // Only the first line is read. If it is not the 'Q' reply, the tag lookup
                        // fails and an IOException is thrown. After a timeout, the partial text is
                        // parsed as is.
                        if (b == '\n' || b == '\r') { ended = true; break; }
                        sb.Append((char)b);
                    }
                    if (ended) break;
                }

                string resp = sb.ToString();
                // Format attendu : "Q M1=<pos>/<target> M2=<pos>/<target> ..."
                foreach (string tok in resp.Split(' '))
                {
                    if (tok.StartsWith(tag))
                    {
                        string[] parts = tok.Substring(tag.Length).Split('/');
                        // The token must be exactly pos/target. int.Parse throws FormatException
                        // on non-numeric parts.
                        if (parts.Length != 2) throw new System.IO.IOException("Q malformé : " + resp);
                        int pos = int.Parse(parts[0]);
                        int tgt = int.Parse(parts[1]);
                        return (pos, tgt);
                    }
                }
                throw new System.IO.IOException("Q : M" + motor + " absent dans la réponse : " + resp);
            }
        }
    }
}
