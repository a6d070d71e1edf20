using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VectorM5Homing.Modbus
{
    /// <summary>
    /// Snapshot of the velocity channel.
    /// Updated by the fast poll loop (~20 Hz).
    /// </summary>
    public class FastReading
    {
        public byte DriverAddress { get; set; }
        public DateTime Timestamp { get; set; }
        public bool CommunicationOk { get; set; }
        public string LastError { get; set; }

        // Raw registers (signed where applicable)
        public short SpeedReferenceRpm { get; set; }
        public short SpeedFeedbackRpm { get; set; }
        public short TorqueReferenceDeci { get; set; }
        public short TorqueFeedbackDeci { get; set; }
        public ushort BusVoltageDeci { get; set; }
        public ushort AverageLoadDeci { get; set; }
        public short CurrentRmsDeci { get; set; }
        /// <summary>
        /// Position feedback in encoder pulses.
        /// Reassembled from two consecutive holding registers of the fast block
        /// via <see cref="ModbusPortManager.DecodeI32WordSwap"/>.
        /// </summary>
        public int PositionFeedback { get; set; }

        // Convenience (raw / 10 for fields where firmware delivers 0.1 scale)
        public double TorqueReferencePct => TorqueReferenceDeci / 10.0;
        public double TorqueFeedbackPct => TorqueFeedbackDeci / 10.0;
        /// <summary>
        /// For example, BusVoltageDeci 3105 gives 310.5 V.
        /// </summary>
        public double BusVoltage => BusVoltageDeci / 10.0;
        public double AverageLoadPct => AverageLoadDeci / 10.0;
        public double CurrentRmsAmps => CurrentRmsDeci / 10.0;
    }

    /// <summary>
    /// Snapshot lente (~2 Hz) des registres non-critiques (DI/DO, position, températures, état servo).
    /// </summary>
    public class SlowReading
    {
        public byte DriverAddress { get; set; }
        public DateTime Timestamp { get; set; }
        public bool CommunicationOk { get; set; }
        public string LastError { get; set; }

        public ushort DIStatus { get; set; }
        public ushort DOStatus { get; set; }
        /// <summary>Écart de position réel vs commande, en pulses encodeur (signé 32 bits, low-word first).</summary>
        public int PositionDeviation { get; set; }
        public short TempIgbtDeci { get; set; }
        public short TempMotorDeci { get; set; }

        // Servo status (U41.0A) :
        //   2 (Ready) = servo energized and ready
        //   3 (Fault) = servo locked in fault
        public ushort ServoStatus { get; set; }
        /// <summary>
        /// A reading that failed or was never filled has ServoStatus 0, which reads as servo off,
        /// so check CommunicationOk first.
        /// </summary>
        public bool IsServoEnergized => ServoStatus == 2;
        public bool IsServoOff => ServoStatus != 2 && ServoStatus != 3;
        public bool IsServoFault => ServoStatus == 3;

        // Code défaut actif, format Er«xx».«y» (code en hexadécimal) :
        //   393 (0x189) → Er18.9
        //   520 (0x208) → Er20.8 — encodeur : erreur batterie
        /// <summary>Drapeaux d'état encodeur brut (U41.05).</summary>
        public ushort EncoderFaultState { get; set; }
        /// <summary>Code défaut actif, lu seulement en état Fault. 0 = pas de défaut.</summary>
        public ushort ActiveFaultCode { get; set; }

        /// <summary>
        /// Libellé pour l'UI au format <c>Er</c> + 2 chiffres hex + "." + 1 chiffre hex ;
        /// null si pas de défaut.
        /// </summary>
        public string FaultLabel
        {
            get
            {
                if (ActiveFaultCode == 0) return null;
                // X3 pads to at least three hex digits. For example, 393 is 0x189, which gives
                // "189" and the label Er18.9.
                var hex = ActiveFaultCode.ToString("X3");
                return "Er" + hex.Substring(0, 2) + "." + hex.Substring(2, 1);
            }
        }
        /// <summary>
        /// 520 is 0x208, shown as Er20.8. It can only be set in Fault, because the fault code is
        /// read only then.
        /// </summary>
        public bool IsEncoderBatteryFault => IsServoFault && ActiveFaultCode == 520;

        public double TempIgbtC => TempIgbtDeci / 10.0;
        public double TempMotorC => TempMotorDeci / 10.0;
    }

    /// <summary>
    /// Worker that owns the shared Modbus port and runs two cycles concurrently:
    ///  • Fast loop (~20 Hz): reads velocity-channel registers and fires
    ///    <see cref="FastReadingReceived"/>.
    ///  • Slow loop (~2 Hz): reads DI/DO, position deviation, temperatures, servo status
    ///    and fires <see cref="SlowReadingReceived"/>.
    ///
    /// The shared <see cref="ModbusPortManager"/> serializes access with a lock,
    /// so the two loops never collide on the serial line.
    /// </summary>
    public class MultiDriverPoller : IDisposable
    {
        // ── Block layout ─────────────────────────────────────────────────────
        // Holding-register addresses; 0xGGII is shown as UGG.II on the drive.

        // Fast block: speeds, torques, bus voltage, load, current, position feedback.
        public const ushort FastBlockStart = 0x4000;   // U40.00..U40.17
        /// <summary>
        /// The 24 registers cover 0x4000..0x4017, and the index is the address minus 0x4000. This
        /// puts v[22] and v[23] at 0x4016 and 0x4017; a smaller count loses the position pair.
        /// </summary>
        public const ushort FastBlockCount = 24;

        // Slow block: DI/DO + position deviation.
        public const ushort SlowBlockStart = 0x4004;   // U40.04..U40.11
        /// <summary>
        /// The 14 registers cover 0x4004..0x4011, the last two being the position deviation pair.
        /// </summary>
        public const ushort SlowBlockCount = 14;

        // Températures IGBT + moteur.
        public const ushort TempBlockStart = 0x4030;   // U40.30..U40.31
        public const ushort TempBlockCount = 2;

        // Servo status & encoder state — U41.05..U41.0A.
        public const ushort StatusBlockStart = 0x4105;  // U41.05
        /// <summary>
        /// The six registers cover 0x4105..0x410A, so s6[5] is the same register as
        /// ServoStatusAddr.
        /// </summary>
        public const ushort StatusBlockCount = 6;       // U41.05..0A

        // U41.0A seul — repli si le firmware refuse le bloc complet.
        public const ushort ServoStatusAddr = 0x410A;

        // Code défaut actif — lu seulement quand le servo est en Fault.
        public const ushort FaultRecordAddr = 0x1E00;

        private readonly ModbusPortManager _port;
        private readonly List<DriverEntry> _drivers;
        private readonly int _fastIntervalMs;
        private readonly int _slowIntervalMs;

        private Thread _fastThread;
        private Thread _slowThread;
        private Thread _watchdogThread;
        private CancellationTokenSource _cts;

        // Driver health tracking — see DriverHealth.
        private const int FailuresBeforeOffline = 3;
        /// <summary>
        /// Counted in fast cycles. The 1 s figure holds only at the default 50 ms interval, and the
        /// per-slave stagger adds up to 28 more cycles.
        /// </summary>
        private const int BackoffCycles = 20;          // ≈ 1 s @ 50 ms cycle

        // Diagnostic counters — pour repérage cycle-time vs intervalle cible.
        private long _fastCycles;
        private long _fastSumMs;
        private long _fastMaxMs;

        /// <summary>
        /// Si true, le poller est en pause — utilisé par le wizard de flashage Vector
        /// pour libérer le port sans avoir à le fermer.
        /// FastLoop et SlowLoop skippent leur itération tant que c'est vrai.
        /// </summary>
        public volatile bool Paused = false;

        public event Action<FastReading> FastReadingReceived;
        public event Action<SlowReading> SlowReadingReceived;
        public event Action<string> Diagnostic;

        /// <summary>
        /// Only the fast thread is checked.
        /// </summary>
        public bool IsRunning => _fastThread != null && _fastThread.IsAlive;

        /// <summary>Nombre total de cycles fast complétés depuis le Start.</summary>
        public long FastCyclesCompleted => Interlocked.Read(ref _fastCycles);
        /// <summary>Durée moyenne (en ms) d'un cycle fast. 0 si pas encore mesuré.</summary>
        public long FastCycleAvgMs => _fastCycles > 0 ? Interlocked.Read(ref _fastSumMs) / _fastCycles : 0;
        /// <summary>Durée max (en ms) observée depuis le Start.</summary>
        public long FastCycleMaxMs => Interlocked.Read(ref _fastMaxMs);

        /// <summary>
        /// This is the filtered, address-ordered copy, not the collection given to the constructor.
        /// </summary>
        public IReadOnlyList<DriverEntry> Drivers => _drivers;
        public ModbusPortManager Port => _port;

        // Dernière valeur connue par slave — permet de consulter l'état
        // sans faire d'I/O hors-poller (race bus).
        private readonly System.Collections.Concurrent.ConcurrentDictionary<byte, FastReading> _lastFast
            = new System.Collections.Concurrent.ConcurrentDictionary<byte, FastReading>();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<byte, SlowReading> _lastSlow
            = new System.Collections.Concurrent.ConcurrentDictionary<byte, SlowReading>();

        /// <summary>
        /// Null until the slave has been polled once. Each poll stores a new object, and the poller
        /// never changes a reading after storing it.
        /// </summary>
        public FastReading GetLastFast(byte slave)
        {
            _lastFast.TryGetValue(slave, out var fr);
            return fr;
        }

        public SlowReading GetLastSlow(byte slave)
        {
            _lastSlow.TryGetValue(slave, out var sr);
            return sr;
        }

        /// <summary>
        /// Filled in the constructor for every enabled driver, so the indexer lookups in the poll
        /// helpers always find an entry. Drivers that share a slave address share one health record
        /// and one last-reading slot.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<byte, DriverHealth> _health
            = new System.Collections.Concurrent.ConcurrentDictionary<byte, DriverHealth>();

        public MultiDriverPoller(
            ModbusPortManager port,
            IEnumerable<DriverEntry> drivers,
            int fastIntervalMs = 50,
            int slowIntervalMs = 500)
        {
            if (port == null) throw new ArgumentNullException(nameof(port));
            if (drivers == null) throw new ArgumentNullException(nameof(drivers));

            _port = port;
            // Null and disabled entries are dropped, and the rest are ordered by slave address,
            // which sets the polling order. Later changes to the caller's collection do not reach
            // this copy.
            _drivers = drivers.Where(d => d != null && d.Enabled).OrderBy(d => d.SlaveAddress).ToList();
            // Lower bound 20 ms pour l'intervalle fast, 100 ms pour le slow.
            _fastIntervalMs = Math.Max(20, fastIntervalMs);
            // A fast interval of 10 ms is raised to 20 ms, and a slow interval of 60 ms to 100 ms.
            _slowIntervalMs = Math.Max(100, slowIntervalMs);

            foreach (var d in _drivers)
                _health[d.SlaveAddress] = new DriverHealth();
        }

        public void Start()
        {
            if (IsRunning) return;
            // With no drivers no thread starts, so IsRunning stays false.
            if (_drivers.Count == 0)
            {
                Diagnostic?.Invoke("Aucun driver activé — polling pas démarré.");
                return;
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            _fastThread = new Thread(() => FastLoop(token))
            {
                IsBackground = true,
                Name = "GartaTec.FastPoll"
            };
            _slowThread = new Thread(() => SlowLoop(token))
            {
                IsBackground = true,
                Name = "GartaTec.SlowPoll"
            };
            _watchdogThread = new Thread(() => WatchdogLoop(token))
            {
                IsBackground = true,
                Name = "GartaTec.Watchdog"
            };

            // Reset compteurs
            Interlocked.Exchange(ref _fastCycles, 0);
            Interlocked.Exchange(ref _fastSumMs, 0);
            Interlocked.Exchange(ref _fastMaxMs, 0);

            // Counters are reset before the threads start, so the watchdog's first sample is zero.
            _fastThread.Start();
            _slowThread.Start();
            _watchdogThread.Start();
        }

        public void Stop()
        {
            if (_cts == null) return;
            try { _cts.Cancel(); } catch { }
            // Join 1500 ms pour finir de poser un
            // cancel propre même quand le port est mid-I/O.
            try { _fastThread?.Join(1500); } catch { }
            try { _slowThread?.Join(1500); } catch { }
            try { _watchdogThread?.Join(1500); } catch { }
            // A thread still inside a Modbus call when its join runs out is left running in the
            // background and exits at its next token check. Stop can wait about 4.5 s over the
            // three joins.
            _fastThread = null;
            _slowThread = null;
            _watchdogThread = null;
            _cts.Dispose();
            _cts = null;
        }

        public void Dispose()
        {
            Stop();
        }

        // ── Loops ────────────────────────────────────────────────────────────

        private void FastLoop(CancellationToken token)
        {
            var lastHeartbeat = DateTime.UtcNow;
            SafeDiag("FastLoop démarré.");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Paused is checked once per cycle, so a cycle already under way still
                    // finishes all its drivers. The port can stay in use for up to one more cycle
                    // after Paused is set.
                    if (Paused)
                    {
                        // Pause demandée (flashage) — attend sans toucher le port
                        // par petites tranches pour rester réactif à l'arrêt.
                        SleepCancellable(50, token);
                        continue;
                    }

                    // The cycle time covers all drivers, including those skipped for backoff, and
                    // any wait for the port lock while the slow loop holds it.
                    var cycleStart = DateTime.UtcNow;
                    foreach (var drv in _drivers)
                    {
                        // Returning here skips the exit diagnostic at the end of the loop.
                        if (token.IsCancellationRequested) return;
                        PollFast(drv);
                    }

                    // Diagnostic — pour repérage cycle-time vs intervalle cible.
                    var cycleMs = (int)(DateTime.UtcNow - cycleStart).TotalMilliseconds;
                    Interlocked.Increment(ref _fastCycles);
                    Interlocked.Add(ref _fastSumMs, cycleMs);
                    // A read-then-write is enough because only this thread updates the maximum
                    // while running, and Start resets it before the threads exist.
                    var prevMax = Interlocked.Read(ref _fastMaxMs);
                    if (cycleMs > prevMax) Interlocked.Exchange(ref _fastMaxMs, cycleMs);
                    // Seuil 80 ms : on signale seulement les cycles lents.
                    if (cycleMs > 80)
                        SafeDiag($"Cycle fast lent : {cycleMs} ms (cible {_fastIntervalMs} ms)");

                    // Heartbeat toutes les 5 s — un cycle avg affiche permet de voir
                    // si la série ne ralentit pas dans le temps (= saturation).
                    if ((DateTime.UtcNow - lastHeartbeat).TotalSeconds >= 5.0)
                    {
                        // Compte drivers online vs offline au moment du tick.
                        int online = 0, offline = 0;
                        foreach (var d in _drivers)
                        {
                            if (_health.TryGetValue(d.SlaveAddress, out var h) && h.IsOffline) offline++;
                            else online++;
                        }
                        SafeDiag($"Heartbeat — polls={_fastCycles}, avg={( _fastCycles>0 ? _fastSumMs/_fastCycles : 0)} ms, max={_fastMaxMs} ms, online={online}, offline={offline}");
                        lastHeartbeat = DateTime.UtcNow;
                    }

                    // The sleep only makes up the rest of the interval. A 30 ms cycle at 50 ms
                    // sleeps 20 ms, and a cycle longer than the interval starts the next one at
                    // once with no catch-up.
                    var toWait = _fastIntervalMs - cycleMs;
                    if (toWait > 0) SleepCancellable(toWait, token);
                }
                catch (Exception ex)
                {
                    SafeDiag($"FastLoop exception (continue) : {ex.GetType().Name} {ex.Message}");
                    // PollFast catches its own Modbus errors, so this catch handles the rest. It
                    // waits one full interval before trying again.
                    SleepCancellable(_fastIntervalMs, token);
                }
            }
            SafeDiag("FastLoop sorti proprement (cancellation).");
        }

        private void SlowLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (Paused)
                    {
                        SleepCancellable(100, token);
                        continue;
                    }

                    foreach (var drv in _drivers)
                    {
                        if (token.IsCancellationRequested) return;
                        PollSlow(drv);
                    }
                    // Unlike the fast loop, the full interval is slept after every cycle, so the
                    // period is the cycle time plus 500 ms by default.
                    SleepCancellable(_slowIntervalMs, token);
                }
                catch (Exception ex)
                {
                    SafeDiag($"SlowLoop exception (continue) : {ex.GetType().Name} {ex.Message}");
                    SleepCancellable(_slowIntervalMs, token);
                }
            }
            SafeDiag("SlowLoop sorti proprement (cancellation).");
        }

        // Diag wrapper — évite qu'un hook Diagnostic crashé remonte jusqu'à la thread loop.
        private void SafeDiag(string msg)
        {
            try { Diagnostic?.Invoke(msg); } catch { }
        }

        // Watchdog de stall FastLoop — passif, il ne touche ni au port ni au poller.
        // Conditions de déclenchement :
        //   - _fastCycles ne progresse pas pendant ≥ 3 s hors pause (FastLoop figé)
        // Actions :
        //   - Diag avec la dernière op port + durée d'op courante pour identifier
        //     quel call bloquait (DiscardIn / Write / Read / Dispose)
        //   - rappel à chaque tick tant que le stall dépasse 10 s
        //   - diag de reprise dès que FastLoop progresse à nouveau
        private void WatchdogLoop(CancellationToken token)
        {
            // Sampled once per second, so stall times have 1 s resolution. Between 3 and 10 s
            // there is a single alert; from 10 s on, one reminder per tick.
            long lastCount = Interlocked.Read(ref _fastCycles);
            var lastProgress = DateTime.UtcNow;
            bool alerted = false;

            while (!token.IsCancellationRequested)
            {
                SleepCancellable(1000, token);
                if (token.IsCancellationRequested) return;
                // Resetting the progress time while paused keeps the end of a pause from counting
                // as a stall.
                if (Paused)
                {
                    // Pause demandée (flashage) : FastLoop ne cycle pas, ce n'est pas un figement.
                    lastProgress = DateTime.UtcNow;
                    continue;
                }

                long cur = Interlocked.Read(ref _fastCycles);
                if (cur != lastCount)
                {
                    lastCount = cur;
                    lastProgress = DateTime.UtcNow;
                    if (alerted)
                    {
                        SafeDiag($"Watchdog : FastLoop a repris (polls={cur}).");
                        alerted = false;
                    }
                    continue;
                }

                var stall = (DateTime.UtcNow - lastProgress).TotalSeconds;
                if (stall >= 3.0 && !alerted)
                {
                    // Both poller threads set the operation label, so it may name a call made by
                    // the slow loop while the fast loop is only waiting for the lock.
                    var op = _port.CurrentOperation;
                    var opSec = _port.CurrentOperationDuration.TotalSeconds;
                    SafeDiag($"Watchdog ALERTE : FastLoop figé depuis {stall:F1}s. " +
                             $"Dernière op port : '{op}' depuis {opSec:F1}s.");
                    alerted = true;
                }
                else if (stall >= 10.0 && alerted)
                {
                    SafeDiag($"Watchdog : toujours figé depuis {stall:F0}s sur '{_port.CurrentOperation}'.");
                }
            }
        }

        /// <summary>
        /// Sleeps in 50 ms chunks, so cancellation is seen within 50 ms. A zero or negative
        /// duration returns at once.
        /// </summary>
        private static void SleepCancellable(int ms, CancellationToken token)
        {
            int slept = 0;
            while (slept < ms && !token.IsCancellationRequested)
            {
                int chunk = Math.Min(50, ms - slept);
                Thread.Sleep(chunk);
                slept += chunk;
            }
        }

        // ── Poll helpers ─────────────────────────────────────────────────────

        private void PollFast(DriverEntry drv)
        {
            var health = _health[drv.SlaveAddress];
            // Backoff is counted in completed fast cycles, not time, so it does not run down while
            // Paused freezes the counter. Reaching the resume cycle leaves the driver marked
            // offline but lets it be probed, and one success brings it back.
            long now = Interlocked.Read(ref _fastCycles);

            // Skip cycle entirely if the driver is in offline-backoff window.
            // This keeps the fast loop snappy when one driver is dead — the
            // remaining drivers keep their normal polling rate.
            if (health.IsOffline && now < health.ResumeAtFastCycle)
            {
                EmitFastOffline(drv, "offline (backoff)");
                return;
            }

            var reading = new FastReading
            {
                DriverAddress = drv.SlaveAddress,
                Timestamp     = DateTime.UtcNow
            };

            try
            {
                // With the defaults, a dead slave costs about three 100 ms read deadlines per
                // call; the backoff keeps that out of the fast loop.
                var v = _port.ReadHoldingRegisters(drv.SlaveAddress, FastBlockStart, FastBlockCount);

                // unchecked reinterprets the 16-bit pattern as signed, so 0xFFFF becomes -1.
                reading.SpeedReferenceRpm = unchecked((short)v[0]);   // @0x4000 U40.00
                reading.SpeedFeedbackRpm  = unchecked((short)v[1]);   // @0x4001 U40.01
                reading.TorqueReferenceDeci = unchecked((short)v[2]); // @0x4002 U40.02 (0.1 %)
                reading.TorqueFeedbackDeci  = unchecked((short)v[3]); // @0x4003 U40.03 (0.1 %)
                reading.BusVoltageDeci      = v[6];                   // @0x4006 U40.06 (0.1 V)
                reading.AverageLoadDeci     = v[7];                   // @0x4007 U40.07 (0.1 %)
                reading.CurrentRmsDeci      = unchecked((short)v[12]); // @0x400C U40.0C (0.1 A)
                // Position feedback pair at the end of the fast block (v[22..23]).
                reading.PositionFeedback    = ModbusPortManager.DecodeI32WordSwap(v[22], v[23]); // @0x4016,0x4017 U40.16/17

                reading.CommunicationOk = true;

                // Successful poll — reset failure streak, maybe exit offline state.
                if (health.IsOffline)
                {
                    health.IsOffline = false;
                    SafeDiag($"Driver slave {drv.SlaveAddress} ({drv.Name}) : retour en ligne.");
                }
                health.FailureStreak = 0;
                health.ResumeAtFastCycle = 0;
            }
            catch (Exception ex)
            {
                reading.CommunicationOk = false;
                reading.LastError = ex.Message;

                // The streak keeps counting while offline, so a failed re-probe re-arms the
                // backoff at once.
                health.FailureStreak++;
                if (health.FailureStreak >= FailuresBeforeOffline)
                {
                    // Stagger retry by 4 cycles per slave (mod 8) so dead drivers
                    // don't all reprobe on the same cycle.
                    var stagger = (drv.SlaveAddress % 8) * 4;
                    // For example, slave 3 failing on cycle 100 resumes at 100 + 20 + 12 = 132.
                    // Addresses 8 apart get the same stagger.
                    health.ResumeAtFastCycle = now + BackoffCycles + stagger;
                    if (!health.IsOffline)
                    {
                        health.IsOffline = true;
                        SafeDiag($"Driver slave {drv.SlaveAddress} ({drv.Name}) : passe offline après {health.FailureStreak} échecs ({ex.Message}). Re-probe dans {BackoffCycles + stagger} cycles.");
                    }
                }
            }

            // The reading is stored and raised on failure too. Fast handlers run on the fast
            // thread and slow handlers on the slow thread, so handlers can be called concurrently.
            _lastFast[drv.SlaveAddress] = reading;
            try { FastReadingReceived?.Invoke(reading); }
            catch (Exception ex) { SafeDiag($"FastReadingReceived handler exception : {ex.Message}"); }
        }

        private void EmitFastOffline(DriverEntry drv, string reason)
        {
            var reading = new FastReading
            {
                DriverAddress   = drv.SlaveAddress,
                Timestamp       = DateTime.UtcNow,
                CommunicationOk = false,
                LastError       = reason
            };
            _lastFast[drv.SlaveAddress] = reading;
            try { FastReadingReceived?.Invoke(reading); }
            catch (Exception ex) { SafeDiag($"FastReadingReceived handler exception (offline) : {ex.Message}"); }
        }

        /// <summary>
        /// Only PollFast changes driver health. Slow failures never count toward the offline state;
        /// this loop only follows it.
        /// </summary>
        private void PollSlow(DriverEntry drv)
        {
            // Skip slow poll while this slave is in offline-backoff — the fast loop will
            // surface the offline state. Slow values would just be stale noise.
            if (_health[drv.SlaveAddress].IsOffline)
            {
                var offline = new SlowReading
                {
                    DriverAddress   = drv.SlaveAddress,
                    Timestamp       = DateTime.UtcNow,
                    CommunicationOk = false,
                    LastError       = "offline (backoff)"
                };
                _lastSlow[drv.SlaveAddress] = offline;
                try { SlowReadingReceived?.Invoke(offline); }
                catch (Exception ex) { SafeDiag($"SlowReadingReceived handler exception (offline) : {ex.Message}"); }
                return;
            }
            var reading = new SlowReading
            {
                DriverAddress = drv.SlaveAddress,
                Timestamp     = DateTime.UtcNow
            };

            // Blocks are filled one after another, so a failure in a later block leaves earlier
            // values set while CommunicationOk is false.
            try
            {
                // Bloc 1 : I/O + position
                var v = _port.ReadHoldingRegisters(drv.SlaveAddress, SlowBlockStart, SlowBlockCount);
                // Indices are the address minus 0x4004, so v[12] and v[13] are 0x4010 and 0x4011.
                reading.DIStatus          = v[0];   // U40.04
                reading.DOStatus          = v[1];   // U40.05
                // Déviation positionnelle — U40.10 @0x4010 (LSW), U40.11 @0x4011 (MSW),
                // regroupés en signed 32-bit (low-word first).
                reading.PositionDeviation = ModbusPortManager.DecodeI32WordSwap(v[12], v[13]);

                // Bloc 2 : températures
                var t = _port.ReadHoldingRegisters(drv.SlaveAddress, TempBlockStart, TempBlockCount);
                reading.TempIgbtDeci  = unchecked((short)t[0]);
                reading.TempMotorDeci = unchecked((short)t[1]);

                // Bloc 3 : état encodeur + servo status. Try the 6-reg block U41.05..0A;
                // some firmwares may refuse this range — fall back to just U41.0A in
                // that case so we keep the FAULT detection.
                try
                {
                    // Any failure of the block read falls back, including a plain timeout, not
                    // only a refusal. In the fallback EncoderFaultState stays 0, and the
                    // diagnostic repeats every slow cycle.
                    var s6 = _port.ReadHoldingRegisters(
                        drv.SlaveAddress, StatusBlockStart, StatusBlockCount);   // U41.05..0A
                    reading.EncoderFaultState = s6[0];                            // U41.05
                    reading.ServoStatus       = s6[5];                            // U41.0A
                }
                catch (Exception exBlock)
                {
                    SafeDiag($"Bloc U41.05..0A refusé par #{drv.SlaveAddress} ({exBlock.Message}) — repli sur U41.0A seul.");
                    // If this single read fails too, the outer catch marks the whole reading
                    // failed.
                    var s = _port.ReadHoldingRegisters(
                        drv.SlaveAddress, ServoStatusAddr, 1);                    // U41.0A
                    reading.ServoStatus = s[0];
                }

                // Code défaut actif — lu seulement quand le servo est en Fault.
                if (reading.IsServoFault)
                {
                    // A failed fault-code read keeps the reading valid, but ActiveFaultCode stays
                    // 0, so FaultLabel is null although IsServoFault is true.
                    try
                    {
                        var f = _port.ReadHoldingRegisters(drv.SlaveAddress, FaultRecordAddr, 1);
                        reading.ActiveFaultCode = f[0];
                    }
                    catch (Exception exFault)
                    {
                        SafeDiag($"Code défaut illisible sur #{drv.SlaveAddress} : {exFault.Message}");
                    }
                }

                reading.CommunicationOk = true;
            }
            catch (Exception ex)
            {
                reading.CommunicationOk = false;
                reading.LastError       = ex.Message;
            }

            _lastSlow[drv.SlaveAddress] = reading;
            try { SlowReadingReceived?.Invoke(reading); }
            catch (Exception ex) { SafeDiag($"SlowReadingReceived handler exception : {ex.Message}"); }
        }

        // ── Driver health tracking ───────────────────────────────────────────
        // We count consecutive Modbus failures per driver. Once a driver crosses
        // FailuresBeforeOffline, it's marked offline and the fast loop will skip it
        // for BackoffCycles cycles (plus stagger) before probing again. This prevents
        // a dead driver from monopolising the shared port with timeouts.
        private class DriverHealth
        {
            /// <summary>
            /// Written only by PollFast on the fast thread; the slow loop and the heartbeat only
            /// read IsOffline.
            /// </summary>
            public int  FailureStreak;
            public long ResumeAtFastCycle;
            public bool IsOffline;
        }
    }
}
