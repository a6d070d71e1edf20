/*
 * Defines one driver's mutable session record and the rules that turn its current values into a
 * health score and label. SessionStatsManager writes the record under SyncRoot. Snapshot copies
 * the public values under the same lock so a reader sees one consistent state, and Reset clears
 * the accumulated values under that lock. HealthCalculator.Calculate scores the current
 * temperatures, deviation, speed and alarm from 0 to 100, and GetLabel maps that score, or a lost
 * connection, to a status label and message.
 */
using System;
using System.Collections.Generic;

namespace VectorM5Homing.SessionStatistics
{
    public class VerinSessionStats
    {
        /// <summary>
        /// SessionDuration is measured from this value, which Reset moves to now.
        /// </summary>
        public DateTime SessionStart { get; set; } = DateTime.Now;
        public byte DriverAddress { get; set; }
        public string VerinName { get; set; }
        public string VerinType { get; set; }

        public bool IsCommunicating { get; set; }
        public bool IsServoOn { get; set; }
        public bool IsHomed { get; set; }
        public string ActiveAlarmCode { get; set; }
        public string ActiveAlarmDescription { get; set; }

        public int PositionCurrent { get; set; }
        public double PositionCurrentMm { get; set; }
        /// <summary>
        /// These extreme start values let the first sample replace both bounds; until then
        /// PositionMin is greater than PositionMax.
        /// </summary>
        public int PositionMin { get; set; } = int.MaxValue;
        public int PositionMax { get; set; } = int.MinValue;
        public long CumulativeTravelUnits { get; set; }
        public double CumulativeTravelMm { get; set; }
        public int DirectionChangeCount { get; set; }
        /// <summary>
        /// These internal trackers and the other internal flags are not copied by Snapshot, so a
        /// snapshot cannot continue accumulation.
        /// </summary>
        internal int LastPositionForDelta { get; set; }
        internal int LastDirection { get; set; }
        internal bool HasLastPosition { get; set; }

        public double TorqueCurrentPct { get; set; }
        public double TorqueMaxPct { get; set; }
        public DateTime TorqueMaxTime { get; set; }
        public double TorqueSumPct { get; set; }
        public long TorqueSampleCount { get; set; }
        /// <summary>
        /// Accumulated milliseconds of samples above the high-torque threshold, despite the 80 in
        /// the name.
        /// </summary>
        public int TimeAbove80PctMs { get; set; }
        public int Above80PctEventCount { get; set; }
        internal bool WasAbove80Pct { get; set; }

        public double CurrentRmsAmps { get; set; }
        public double CurrentRmsMax { get; set; }
        public DateTime CurrentRmsMaxTime { get; set; }
        public double CurrentSumAmps { get; set; }
        public long CurrentSampleCount { get; set; }

        public double SpeedCurrentRpm { get; set; }
        public double SpeedCurrentMmPerSec { get; set; }
        public double SpeedMaxRpm { get; set; }
        public double SpeedMaxMmPerSec { get; set; }
        public DateTime SpeedMaxTime { get; set; }
        public double SpeedSumRpm { get; set; }
        public long SpeedInMovementCount { get; set; }

        public double LoadRatioCurrent { get; set; }
        public double LoadRatioMax { get; set; }
        public double LoadRatioSum { get; set; }
        public long LoadRatioSampleCount { get; set; }

        public double BusVoltageCurrent { get; set; }
        public double BusVoltageMin { get; set; } = double.MaxValue;
        public double BusVoltageMax { get; set; } = double.MinValue;

        public double TempDriverCurrent { get; set; }
        public double TempDriverMax { get; set; }
        public DateTime TempDriverMaxTime { get; set; }
        public int TimeAbove70CMs { get; set; }
        public int TimeAbove80CMs { get; set; }
        /// <summary>
        /// The manager adds at most one sample per 5 s and keeps at most 720 entries.
        /// </summary>
        public List<TemperatureSample> TempDriverHistory { get; set; } = new List<TemperatureSample>();

        public double TempMotorCurrent { get; set; }
        public double TempMotorMax { get; set; }
        public DateTime TempMotorMaxTime { get; set; }
        public List<TemperatureSample> TempMotorHistory { get; set; } = new List<TemperatureSample>();

        public int DeviationCurrent { get; set; }
        public int DeviationMax { get; set; }
        public int DeviationWarningCount { get; set; }
        internal bool WasDeviating { get; set; }

        public int CommLostCount { get; set; }
        internal bool WasCommunicating { get; set; }
        public DateTime LastCommLostTime { get; set; }

        /// <summary>
        /// Matches the values Reset restores, so a new or reset record reads as healthy until the
        /// next fast reading recomputes it.
        /// </summary>
        public double HealthScore { get; set; } = 100;
        public string HealthStatus { get; set; } = "Excellent";
        public string HealthMessage { get; set; } = "";

        internal DateTime LastFastUpdate { get; set; }
        internal DateTime LastSlowUpdate { get; set; }

        /// <summary>
        /// Sums the three event counters and adds one while an alarm code is set; 2 torque events,
        /// 1 deviation warning, no losses and an active alarm give 4.
        /// </summary>
        public int AnomalyCount =>
            Above80PctEventCount + DeviationWarningCount + CommLostCount +
            (string.IsNullOrEmpty(ActiveAlarmCode) ? 0 : 1);

        /// <summary>
        /// Recomputed from the clock on every read, so a snapshot's duration keeps growing.
        /// </summary>
        public TimeSpan SessionDuration => DateTime.Now - SessionStart;

        /// <summary>
        /// Shared with the manager's handlers; code that reads several fields of a live record
        /// should lock this or use Snapshot.
        /// </summary>
        public readonly object SyncRoot = new object();

        /// <summary>
        /// The copy is built under the lock. Its history lists are fresh empty lists from the
        /// initializers, and internal trackers such as LastFastUpdate keep their defaults.
        /// </summary>
        public VerinSessionStats Snapshot()
        {
            lock (SyncRoot)
            {
                return new VerinSessionStats
                {
                    DriverAddress = DriverAddress,
                    VerinName = VerinName,
                    VerinType = VerinType,
                    SessionStart = SessionStart,
                    IsCommunicating = IsCommunicating,
                    IsServoOn = IsServoOn,
                    IsHomed = IsHomed,
                    ActiveAlarmCode = ActiveAlarmCode,
                    ActiveAlarmDescription = ActiveAlarmDescription,
                    PositionCurrent = PositionCurrent,
                    PositionCurrentMm = PositionCurrentMm,
                    PositionMin = PositionMin,
                    PositionMax = PositionMax,
                    CumulativeTravelUnits = CumulativeTravelUnits,
                    CumulativeTravelMm = CumulativeTravelMm,
                    DirectionChangeCount = DirectionChangeCount,
                    TorqueCurrentPct = TorqueCurrentPct,
                    TorqueMaxPct = TorqueMaxPct,
                    TorqueMaxTime = TorqueMaxTime,
                    TorqueSumPct = TorqueSumPct,
                    TorqueSampleCount = TorqueSampleCount,
                    TimeAbove80PctMs = TimeAbove80PctMs,
                    Above80PctEventCount = Above80PctEventCount,
                    CurrentRmsAmps = CurrentRmsAmps,
                    CurrentRmsMax = CurrentRmsMax,
                    CurrentRmsMaxTime = CurrentRmsMaxTime,
                    CurrentSumAmps = CurrentSumAmps,
                    CurrentSampleCount = CurrentSampleCount,
                    SpeedCurrentRpm = SpeedCurrentRpm,
                    SpeedCurrentMmPerSec = SpeedCurrentMmPerSec,
                    SpeedMaxRpm = SpeedMaxRpm,
                    SpeedMaxMmPerSec = SpeedMaxMmPerSec,
                    SpeedMaxTime = SpeedMaxTime,
                    SpeedSumRpm = SpeedSumRpm,
                    SpeedInMovementCount = SpeedInMovementCount,
                    LoadRatioCurrent = LoadRatioCurrent,
                    LoadRatioMax = LoadRatioMax,
                    LoadRatioSum = LoadRatioSum,
                    LoadRatioSampleCount = LoadRatioSampleCount,
                    BusVoltageCurrent = BusVoltageCurrent,
                    BusVoltageMin = BusVoltageMin,
                    BusVoltageMax = BusVoltageMax,
                    TempDriverCurrent = TempDriverCurrent,
                    TempDriverMax = TempDriverMax,
                    TempDriverMaxTime = TempDriverMaxTime,
                    TimeAbove70CMs = TimeAbove70CMs,
                    TimeAbove80CMs = TimeAbove80CMs,
                    TempMotorCurrent = TempMotorCurrent,
                    TempMotorMax = TempMotorMax,
                    TempMotorMaxTime = TempMotorMaxTime,
                    DeviationCurrent = DeviationCurrent,
                    DeviationMax = DeviationMax,
                    DeviationWarningCount = DeviationWarningCount,
                    HealthScore = HealthScore,
                    HealthStatus = HealthStatus,
                    HealthMessage = HealthMessage,
                    CommLostCount = CommLostCount,
                    LastCommLostTime = LastCommLostTime
                };
            }
        }

        /// <summary>
        /// Clears accumulated values, edge flags and history in place, so list references held
        /// elsewhere also become empty. Identity, current readings, IsCommunicating, servo and
        /// alarm fields are kept. The cleared WasCommunicating and CommLostCount mean the next good
        /// reading is not logged as a restoration.
        /// </summary>
        public void Reset()
        {
            lock (SyncRoot)
            {
                SessionStart = DateTime.Now;
                PositionMin = int.MaxValue;
                PositionMax = int.MinValue;
                CumulativeTravelUnits = 0;
                CumulativeTravelMm = 0;
                DirectionChangeCount = 0;
                HasLastPosition = false;
                LastPositionForDelta = 0;
                LastDirection = 0;
                TorqueMaxPct = 0;
                TorqueMaxTime = default;
                TorqueSumPct = 0;
                TorqueSampleCount = 0;
                TimeAbove80PctMs = 0;
                Above80PctEventCount = 0;
                WasAbove80Pct = false;
                CurrentRmsMax = 0;
                CurrentRmsMaxTime = default;
                CurrentSumAmps = 0;
                CurrentSampleCount = 0;
                SpeedMaxRpm = 0;
                SpeedMaxMmPerSec = 0;
                SpeedMaxTime = default;
                SpeedSumRpm = 0;
                SpeedInMovementCount = 0;
                LoadRatioMax = 0;
                LoadRatioSum = 0;
                LoadRatioSampleCount = 0;
                BusVoltageMin = double.MaxValue;
                BusVoltageMax = double.MinValue;
                TempDriverMax = 0;
                TempDriverMaxTime = default;
                TimeAbove70CMs = 0;
                TimeAbove80CMs = 0;
                TempDriverHistory.Clear();
                TempMotorMax = 0;
                TempMotorMaxTime = default;
                TempMotorHistory.Clear();
                DeviationMax = 0;
                DeviationWarningCount = 0;
                WasDeviating = false;
                CommLostCount = 0;
                WasCommunicating = false;
                LastCommLostTime = default;
                HealthScore = 100;
                HealthStatus = "Excellent";
                HealthMessage = "";
                LastFastUpdate = default;
                LastSlowUpdate = default;
            }
        }
    }

    /// <summary>
    /// A record with no lost connection, cool temperatures, small deviation and no alarm scores
    /// 100.
    /// </summary>
    public static class HealthCalculator
    {
        /// <summary>
        /// Deviation threshold in pulses above which tracking error during motion costs 15 points.
        /// </summary>
        public const int DeviationPenaltyImp = 131072;

        /// <summary>
        /// Starts at 100 and subtracts capped penalties. A driver at 70 °C loses 15, a motor at 60
        /// °C loses 5, giving 80; a driver at 80 °C loses the full 25. A null record or a lost
        /// connection scores 0.
        /// </summary>
        public static double Calculate(VerinSessionStats stats)
        {
            if (stats == null) return 0;
            if (!stats.IsCommunicating) return 0;

            double score = 100;

            if (stats.TempDriverCurrent > 60)
                score -= Math.Min(25, (stats.TempDriverCurrent - 60) * 1.5);

            if (stats.TempMotorCurrent > 55)
                score -= Math.Min(20, (stats.TempMotorCurrent - 55) * 1.0);

            if (stats.DeviationCurrent > DeviationPenaltyImp && Math.Abs(stats.SpeedCurrentRpm) > 5)
                score -= 15;

            // An alarm caps the score at 30 instead of subtracting, so a faulted driver can score
            // no higher than the Critique band.
            if (!string.IsNullOrEmpty(stats.ActiveAlarmCode))
                score = Math.Min(score, 30);

            if (score < 0) score = 0;
            if (score > 100) score = 100;
            return score;
        }

        /// <summary>
        /// Bands are tested from the highest down with inclusive lower bounds: 90 is Excellent and
        /// 89.9 is Bon. When isCommunicating is false, the result is Inaccessible whatever the
        /// score.
        /// </summary>
        public static (string label, string message) GetLabel(double score, bool isCommunicating = true)
        {
            if (!isCommunicating)
                return ("Inaccessible", "Driver non joignable sur le bus Modbus");

            if (score >= 90) return ("Excellent", "Sollicitation faible, matériel au top");
            if (score >= 75) return ("Bon", "Sollicitation normale, tout va bien");
            if (score >= 60) return ("Modéré", "Sollicitation soutenue, restez vigilant");
            if (score >= 40) return ("Attention", "Stress important, envisagez une pause");
            if (score >= 20) return ("Critique", "Risque matériel élevé, pause recommandée");
            return ("Urgence", "Arrêt nécessaire pour préservation matériel");
        }
    }
}
