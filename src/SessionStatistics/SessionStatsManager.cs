/*
 * Builds running per-driver statistics for one session from two poller event streams, fast
 * readings and slow readings. The constructor creates one stats record per driver, keyed by slave
 * address, and subscribes OnFast and OnSlow to the poller. Dispose removes both subscriptions.
 * Fast readings update communication state, position and travel, torque, current, speed, load, bus
 * voltage and the health score. Slow readings update temperatures and their history, tracking
 * deviation, and servo and alarm state. Each handler holds the record's SyncRoot for its whole
 * update, and OnSlow relies on the speed last written by OnFast to decide whether the axis is
 * moving.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using VectorM5Homing.EventLog;
using VectorM5Homing.Modbus;

namespace VectorM5Homing.SessionStatistics
{
    public class SessionStatsManager : IDisposable
    {
        private readonly MultiDriverPoller _poller;
        private readonly VectorM5HomingSettings _settings;
        private readonly EventLogger _logger;
        /// <summary>
        /// Filled only in the constructor, so the set of tracked addresses is fixed for the
        /// manager's lifetime; readings from any other address are dropped by the handlers.
        /// </summary>
        private readonly ConcurrentDictionary<byte, VerinSessionStats> _stats =
            new ConcurrentDictionary<byte, VerinSessionStats>();

        /// <summary>
        /// Manager-wide start time; ResetAll moves it to now, while each record keeps its own
        /// SessionStart, which its Reset also moves.
        /// </summary>
        public DateTime SessionStart { get; private set; } = DateTime.Now;

        public SessionStatsManager(MultiDriverPoller poller,
                                   VectorM5HomingSettings settings,
                                   EventLogger logger,
                                   IEnumerable<DriverEntry> drivers)
        {
            _poller = poller ?? throw new ArgumentNullException(nameof(poller));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            foreach (var d in drivers)
            {
                // The indexer overwrites, so if two drivers share a slave address only the later
                // entry is kept.
                _stats[d.SlaveAddress] = new VerinSessionStats
                {
                    DriverAddress = d.SlaveAddress,
                    VerinName = d.Name,
                    VerinType = d.VerinType
                };
            }

            // The poller's events hold references to these handlers, so Dispose must be called to
            // stop updates and release the manager.
            _poller.FastReadingReceived += OnFast;
            _poller.SlowReadingReceived += OnSlow;
        }

        /// <summary>
        /// Returns null for an unregistered address. The result is the live record that the
        /// handlers mutate, so take a Snapshot for a consistent read.
        /// </summary>
        public VerinSessionStats GetStats(byte slave)
        {
            _stats.TryGetValue(slave, out var s);
            return s;
        }

        /// <summary>
        /// Enumerates the live records rather than copies.
        /// </summary>
        public IEnumerable<VerinSessionStats> AllStats => _stats.Values;

        public void Dispose()
        {
            _poller.FastReadingReceived -= OnFast;
            _poller.SlowReadingReceived -= OnSlow;
        }

        /// <summary>
        /// Each record's Reset takes its own lock, so a reset record never shows a half-applied
        /// update, but records are reset one at a time.
        /// </summary>
        public void ResetAll()
        {
            SessionStart = DateTime.Now;
            foreach (var s in _stats.Values) s.Reset();
            _logger.Log(EventLevel.Info, EventCategory.UserAction, "System", "Reset des statistiques de session");
        }

        private void OnFast(FastReading r)
        {
            if (!_stats.TryGetValue(r.DriverAddress, out var s)) return;

            lock (s.SyncRoot)
            {
                DateTime now = r.Timestamp;
                // deltaMs stays 0 on the first reading after construction or Reset, because
                // LastFastUpdate is default, and is clamped to 0 if timestamps go backwards;
                // readings 50 ms apart give 50.
                int deltaMs = 0;
                if (s.LastFastUpdate != default)
                    deltaMs = (int)Math.Max(0, (now - s.LastFastUpdate).TotalMilliseconds);
                s.LastFastUpdate = now;

                // WasCommunicating starts false, so the first good reading is not logged as a
                // restoration; the restore message needs at least one recorded loss.
                bool prevComm = s.WasCommunicating;
                bool curComm = r.CommunicationOk;
                s.IsCommunicating = curComm;

                if (prevComm && !curComm)
                {
                    s.CommLostCount++;
                    s.LastCommLostTime = now;
                    _logger.Log(EventLevel.Error, EventCategory.Communication, s.VerinName,
                                $"Perte de communication Modbus : {r.LastError}");
                }
                else if (!prevComm && curComm && s.CommLostCount > 0)
                {
                    _logger.Log(EventLevel.Info, EventCategory.Communication, s.VerinName,
                                "Communication Modbus rétablie");
                }
                s.WasCommunicating = curComm;

                // While communication is down only the health fields change; Calculate returns 0
                // here because IsCommunicating was just set false, and all measured values keep
                // their last good readings.
                if (!curComm)
                {
                    s.HealthScore = HealthCalculator.Calculate(s);
                    var (lblOff, msgOff) = HealthCalculator.GetLabel(s.HealthScore, isCommunicating: false);
                    s.HealthStatus = lblOff;
                    s.HealthMessage = msgOff;
                    return;
                }

                int pos = r.PositionFeedback;
                s.PositionCurrent = pos;
                s.PositionCurrentMm = pos * _settings.MmPerU4016Unit;
                if (pos < s.PositionMin) s.PositionMin = pos;
                if (pos > s.PositionMax) s.PositionMax = pos;

                // The first good reading after construction or Reset only seeds
                // LastPositionForDelta. Positions 1000, 1200, 1100 add 200 then 100 units of
                // travel and count one direction change.
                if (s.HasLastPosition)
                {
                    int rawDelta = pos - s.LastPositionForDelta;
                    int abs = Math.Abs(rawDelta);
                    s.CumulativeTravelUnits += abs;
                    s.CumulativeTravelMm += abs * _settings.MmPerU4016Unit;

                    int dir = Math.Sign(rawDelta);
                    // A zero delta leaves LastDirection unchanged, so a pause between two opposite
                    // moves still counts as exactly one reversal.
                    if (dir != 0 && s.LastDirection != 0 && dir != s.LastDirection)
                        s.DirectionChangeCount++;
                    if (dir != 0) s.LastDirection = dir;
                }
                s.LastPositionForDelta = pos;
                s.HasLastPosition = true;

                // Max, sum and the threshold test use the magnitude, while TorqueCurrentPct keeps
                // the sign; the average is TorqueSumPct / TorqueSampleCount.
                double torqueAbs = Math.Abs(r.TorqueFeedbackPct);
                s.TorqueCurrentPct = r.TorqueFeedbackPct;
                if (torqueAbs > s.TorqueMaxPct)
                {
                    s.TorqueMaxPct = torqueAbs;
                    s.TorqueMaxTime = now;
                }
                s.TorqueSumPct += torqueAbs;
                s.TorqueSampleCount++;

                // The threshold comes from HighTorquePct. Time accumulates for every sample above
                // it, but the event count rises only when crossing from below. With a threshold of
                // 80, samples 50, 90, 95, 40, 85 give two events.
                double thr = _settings.HighTorquePct;
                if (torqueAbs > thr)
                {
                    s.TimeAbove80PctMs += deltaMs;
                    if (!s.WasAbove80Pct)
                    {
                        s.Above80PctEventCount++;
                        s.WasAbove80Pct = true;
                    }
                }
                else
                {
                    s.WasAbove80Pct = false;
                }

                double curAbs = Math.Abs(r.CurrentRmsAmps);
                s.CurrentRmsAmps = curAbs;
                if (curAbs > s.CurrentRmsMax)
                {
                    s.CurrentRmsMax = curAbs;
                    s.CurrentRmsMaxTime = now;
                }
                s.CurrentSumAmps += curAbs;
                s.CurrentSampleCount++;

                double speedRpm = r.SpeedFeedbackRpm;
                double speedMmS = RpmToMmPerSec(speedRpm);
                s.SpeedCurrentRpm = speedRpm;
                s.SpeedCurrentMmPerSec = speedMmS;

                // SpeedMaxMmPerSec is taken from the same sample as the rpm maximum. Only samples
                // above 10 rpm feed the moving average, so standstill samples do not pull it down.
                double speedAbs = Math.Abs(speedRpm);
                if (speedAbs > s.SpeedMaxRpm)
                {
                    s.SpeedMaxRpm = speedAbs;
                    s.SpeedMaxMmPerSec = Math.Abs(speedMmS);
                    s.SpeedMaxTime = now;
                }
                if (speedAbs > 10)
                {
                    s.SpeedSumRpm += speedAbs;
                    s.SpeedInMovementCount++;
                }

                // Load is used as reported, not as a magnitude.
                double load = r.AverageLoadPct;
                s.LoadRatioCurrent = load;
                if (load > s.LoadRatioMax) s.LoadRatioMax = load;
                s.LoadRatioSum += load;
                s.LoadRatioSampleCount++;

                double bus = r.BusVoltage;
                s.BusVoltageCurrent = bus;
                // The min and max start at opposite extremes, so the first sample sets both.
                if (bus < s.BusVoltageMin) s.BusVoltageMin = bus;
                if (bus > s.BusVoltageMax) s.BusVoltageMax = bus;

                // Temperature and deviation inputs come from the latest slow reading, so the score
                // only moves with slow data when the next fast reading arrives.
                double score = HealthCalculator.Calculate(s);
                s.HealthScore = score;
                var (lbl, msg) = HealthCalculator.GetLabel(score, isCommunicating: true);
                s.HealthStatus = lbl;
                s.HealthMessage = msg;
            }
        }

        private void OnSlow(SlowReading r)
        {
            if (!_stats.TryGetValue(r.DriverAddress, out var s)) return;

            lock (s.SyncRoot)
            {
                // The interval and LastSlowUpdate advance even for a failed reading, so the next
                // good reading's interval covers only the time since that failure.
                DateTime now = r.Timestamp;
                int deltaSlowMs = 0;
                if (s.LastSlowUpdate != default)
                    deltaSlowMs = (int)Math.Max(0, (now - s.LastSlowUpdate).TotalMilliseconds);
                s.LastSlowUpdate = now;

                if (!r.CommunicationOk) return;

                double tempDrv = r.TempIgbtC;
                double tempMot = r.TempMotorC;

                // The previous driver temperature is kept for crossing detection. It starts at 0,
                // so a first reading already at 75 °C or above logs a warning.
                double prevTempDrv = s.TempDriverCurrent;
                s.TempDriverCurrent = tempDrv;
                s.TempMotorCurrent = tempMot;

                if (tempDrv > s.TempDriverMax)
                {
                    s.TempDriverMax = tempDrv;
                    s.TempDriverMaxTime = now;
                }
                if (tempMot > s.TempMotorMax)
                {
                    s.TempMotorMax = tempMot;
                    s.TempMotorMaxTime = now;
                }

                // Each bucket accumulates the whole interval ending at this sample when the new
                // reading is above its limit.
                if (tempDrv > 70) s.TimeAbove70CMs += deltaSlowMs;
                if (tempDrv > 80) s.TimeAbove80CMs += deltaSlowMs;

                // Warnings fire only on an upward crossing: 74 then 76 logs once, staying at 76
                // logs nothing, and 74 then 76 again logs again.
                if (prevTempDrv < 75 && tempDrv >= 75)
                    _logger.Log(EventLevel.Warning, EventCategory.Temperature, s.VerinName,
                                $"Température driver > 75°C ({tempDrv:F1}°C)");
                if (prevTempDrv < 85 && tempDrv >= 85)
                    _logger.Log(EventLevel.Critical, EventCategory.Temperature, s.VerinName,
                                $"Température driver CRITIQUE > 85°C ({tempDrv:F1}°C)");

                // Both histories are appended together at most once every 5 s and capped at 720
                // entries, about an hour at 5 s spacing, so they stay the same length and
                // index-aligned.
                if (s.TempDriverHistory.Count == 0 ||
                    (now - s.TempDriverHistory[s.TempDriverHistory.Count - 1].Timestamp).TotalSeconds >= 5)
                {
                    s.TempDriverHistory.Add(new TemperatureSample { Timestamp = now, Value = tempDrv });
                    s.TempMotorHistory.Add(new TemperatureSample { Timestamp = now, Value = tempMot });
                    if (s.TempDriverHistory.Count > 720) s.TempDriverHistory.RemoveAt(0);
                    if (s.TempMotorHistory.Count > 720) s.TempMotorHistory.RemoveAt(0);
                }

                int dev = Math.Abs(r.PositionDeviation);
                s.DeviationCurrent = dev;
                if (dev > s.DeviationMax) s.DeviationMax = dev;

                int devThr = _settings.DeviationWarnImp;
                // The warning uses hysteresis. It fires when deviation exceeds the threshold while
                // not already flagged and faster than 5 rpm, and it re-arms only below half the
                // threshold (integer division). With a threshold of 1000, 1200 warns, 800 does not
                // re-arm, and 400 re-arms.
                bool movingForDev = Math.Abs(s.SpeedCurrentRpm) > 5;
                if (dev > devThr && !s.WasDeviating && movingForDev)
                {
                    s.DeviationWarningCount++;
                    s.WasDeviating = true;
                    _logger.Log(EventLevel.Info, EventCategory.Deviation, s.VerinName,
                                $"Déviation de poursuite : {dev} imp à {s.SpeedCurrentRpm:F0} rpm (seuil {devThr})");
                }
                else if (dev < devThr / 2)
                {
                    s.WasDeviating = false;
                }

                s.IsServoOn = r.IsServoEnergized;
                // The alarm fields are cleared as soon as a reading without fault arrives; a fault
                // with no label still sets a non-empty code.
                s.ActiveAlarmCode = r.IsServoFault ? (r.FaultLabel ?? "DEFAUT") : null;
                s.ActiveAlarmDescription = r.IsServoFault ? "Driver en défaut — voir le code affiché sur l'écran du driver." : null;
            }
        }

        /// <summary>
        /// Multiplies rpm by mm per motor turn and divides by 60; 3000 rpm at 5 mm per turn gives
        /// 250 mm/s.
        /// </summary>
        private double RpmToMmPerSec(double rpm)
        {
            return rpm * _settings.MmPerMotorTurn / 60.0;
        }
    }
}
