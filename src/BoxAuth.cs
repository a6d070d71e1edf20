/*
 * Authenticates to a serial-attached box by challenge-response: Authenticate sends a request byte,
 * reads a 16-byte nonce, replies with an HMAC-SHA256 of that nonce under a key rebuilt by
 * Materialize, and then checks for an AUTH_OK line. QueryInfoLine is meant to run after a
 * successful Authenticate on the same open port. The three private readers poll BytesToRead every
 * 2 ms against a UTC deadline rather than relying on the port's own read timeouts.
 */
using System;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VectorM5Homing
{
    /// <summary>
    /// Authentification du dongle box (challenge-réponse HMAC-SHA256) :
    /// la clé est RECONSTRUITE ici depuis un repère embarqué masqué (obfusqué).
    /// </summary>
    internal static class BoxAuth
    {
        // Repère embarqué masqué : clé = (Lut[i] XOR Sha(LabelA) XOR Sha(LabelB)) XOR (i*157).
        private const string LabelA = "vtx.kdf.1f3a-7b2c.controlcenter.layer";
        private const string LabelB = "vtx.ui.layer.tint.9d4a-accent";
        private static readonly byte[] Lut = new byte[32] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        private static byte[] Materialize()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] ha = sha.ComputeHash(Encoding.UTF8.GetBytes(LabelA));
                byte[] hb = sha.ComputeHash(Encoding.UTF8.GetBytes(LabelB));
                byte[] key = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    // Each byte mixes the table byte, both label hashes and a position term. For i
                    // = 2 that term is (2*157) & 0xFF = 314 - 256 = 58. Both hashes are 32 bytes
                    // long, which matches the loop bound.
                    key[i] = (byte)(Lut[i] ^ ha[i] ^ hb[i] ^ ((i * 157) & 0xFF));
                }
                // Only the intermediate hashes are zeroed here; the returned key is cleared by the
                // caller.
                Array.Clear(ha, 0, ha.Length);
                Array.Clear(hb, 0, hb.Length);
                return key;
            }
        }

        /// <summary>
        /// Handshake sur un port ouvert.
        /// Retourne <c>true</c> si <c>AUTH_OK</c>.
        /// </summary>
        public static bool Authenticate(SerialPort port)
        {
            // Stale input is dropped so that the 'N' check and the nonce read see only the reply
            // to this request.
            port.DiscardInBuffer();
            port.Write(new byte[] { (byte)'G' }, 0, 1);
            // A timeout yields -1, which also fails this check and returns false.
            if (ReadByteWithTimeout(port, 2000) != 'N') return false;
            // Throws TimeoutException if fewer than 16 bytes arrive within 2 s, so Authenticate
            // can throw as well as return false.
            byte[] nonce = ReadExactly(port, 16, 2000);
            byte[] key = Materialize();
            byte[] proof;
            string res;
            try
            {
                using (HMACSHA256 h = new HMACSHA256(key))
                {
                    proof = h.ComputeHash(nonce);
                }
            }
            finally
            {
                // The key buffer is zeroed even if the HMAC computation throws.
                Array.Clear(key, 0, key.Length);
            }
            // The frame is 'Y' followed by the 32-byte HMAC, 33 bytes in total.
            byte[] buf = new byte[33];
            buf[0] = (byte)'Y';
            Buffer.BlockCopy(proof, 0, buf, 1, 32);
            port.Write(buf, 0, 33);
            res = ReadLineWithTimeout(port, 2000);
            // A partial line returned on timeout is still compared, and surrounding whitespace is
            // ignored.
            return res != null && res.Trim() == "AUTH_OK";
        }

        /// <summary>
        /// Demande <c>I</c> <em>après</em> authentification ; retourne la ligne
        /// <c>I serial=…</c>, ou <c>null</c> si absente.
        /// </summary>
        public static string QueryInfoLine(SerialPort port)
        {
            port.DiscardInBuffer();
            port.Write(new byte[] { (byte)'I' }, 0, 1);
            DateTime end = DateTime.UtcNow.AddMilliseconds(1500);
            while (DateTime.UtcNow < end)
            {
                // Each read can wait its own 1500 ms, so a read begun just before the deadline can
                // stretch the total to about 3 s.
                string l = ReadLineWithTimeout(port, 1500);
                // Null means no bytes arrived before the read timed out, so waiting for further
                // lines stops.
                if (l == null) break;
                if (l.StartsWith("I serial=")) return l;
            }
            return null;
        }

        private static int ReadByteWithTimeout(SerialPort port, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (port.BytesToRead > 0)
                {
                    byte[] one = new byte[1];
                    // Byte values come back as 0 to 255, which leaves -1 free to signal a timeout.
                    if (port.Read(one, 0, 1) == 1) return one[0];
                }
                Thread.Sleep(2);
            }
            return -1;
        }

        private static byte[] ReadExactly(SerialPort port, int count, int timeoutMs)
        {
            byte[] nonce = new byte[count];
            int filled = 0;
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (filled < count && DateTime.UtcNow < end)
            {
                // Read may return fewer bytes than asked for; filled advances by the actual count,
                // and the next call continues at that offset.
                if (port.BytesToRead > 0) filled += port.Read(nonce, filled, count - filled); else Thread.Sleep(2);
            }
            if (filled != count) throw new TimeoutException(string.Format("BoxAuth : nonce tronqué ({0}/{1})", filled, count));
            return nonce;
        }

        private static string ReadLineWithTimeout(SerialPort port, int timeoutMs)
        {
            StringBuilder sb = new StringBuilder();
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (port.BytesToRead > 0)
                {
                    byte[] one = new byte[1];
                    if (port.Read(one, 0, 1) == 1)
                    {
                        // Each byte is cast straight to a char, so multi-byte UTF-8 is not
                        // decoded, and bytes above 127 become single Latin-1 characters.
                        char ch = (char)one[0];
                        if (ch == '\n') return sb.ToString();
                        // CR is dropped so that LF and CRLF endings give the same text.
                        if (ch != '\r') sb.Append(ch);
                    }
                }
                else
                {
                    Thread.Sleep(2);
                }
            }
            // On timeout, any partial text is returned as a line; null is returned only when
            // nothing was read.
            return sb.Length > 0 ? sb.ToString() : null;
        }
    }
}
