/*
 * Checks session statistics against a DriveBus with one drive at slave address 2. The Session
 * fixture wires that bus to a poller, a stats manager and an event log in a temporary folder. The
 * first two tests write drive registers and wait until the polled snapshot shows them, then check
 * snapshot values and log text. The third test calls HealthCalculator directly on hand-built stats
 * and uses no bus.
 */
using System.IO;
using System.Linq;
using Rig;
using VectorM5Homing.EventLog;
using VectorM5Homing.Modbus;
using VectorM5Homing.SessionStatistics;
using Xunit;

namespace VectorM5Homing.Tests
{
    public class StatisticsTests
    {
        /// <summary>
        /// One test's complete poller and stats setup; the using declarations in the tests dispose
        /// it when each test ends.
        /// </summary>
        private sealed class Session : System.IDisposable
        {
            public readonly DriveBus Bus;
            public readonly MultiDriverPoller Poller;
            public readonly SessionStatsManager Stats;
            /// <summary>
            /// A fresh temporary subdirectory per session keeps Events limited to this session's
            /// log lines.
            /// </summary>
            public readonly EventLogger Log = new EventLogger(Directory.CreateTempSubdirectory("vtrax").FullName);

            public Session()
            {
                Bus = new DriveBus(Ports.Bus(), 2);
                var drivers = new[] { new DriverEntry { SlaveAddress = 2, Name = "Heave AVG", VerinType = "Heave", Enabled = true } };
                Poller = new MultiDriverPoller(ModbusPortManager.Get(Bus.PortName), drivers, 20, 100);
                Stats = new SessionStatsManager(Poller, new VectorM5HomingSettings(), Log, drivers);
                Poller.Start();
            }

            /// <summary>
            /// Each read takes a new snapshot, so lambdas passed to Wait.Until see current values
            /// on every retry.
            /// </summary>
            public VerinSessionStats S => Stats.GetStats(2).Snapshot();
            public string Events => File.ReadAllText(Log.FilePath);

            public void Dispose() { Poller.Stop(); Stats.Dispose(); Bus.Dispose(); }
        }

        [Fact]
        public void Travel_DirectionChanges_HighTorqueEvents_AndReset()
        {
            using var s = new Session();
            var d = s.Bus.Drive(2);
            Assert.True(Wait.Until(() => s.S.IsCommunicating));
            // The moves are 131072 units each, three times: 3 × 131072 = 393216. There is one
            // reversal, from rising to falling. The end position of 131072 units is one tour.
            foreach (int pos in new[] { 0, 131072, 262144, 131072 })
            {
                d.SetI32(0x4016, pos);
                // Each position is awaited before the next is written, so every step is seen in a
                // snapshot before the expected totals are checked.
                Assert.True(Wait.Until(() => s.S.PositionCurrent == pos));
            }
            Assert.Equal(393216, s.S.CumulativeTravelUnits);
            Assert.Equal(30.0, s.S.CumulativeTravelMm, 6);        // 3 tours × 10 mm
            Assert.Equal(1, s.S.DirectionChangeCount);
            Assert.Equal(10.0, s.S.PositionCurrentMm, 6);

            // Torque is written in tenths of a percent (900 → 90.0). Two values are above 80 % in
            // magnitude: 90 % and -85 %. The 10 % sample sits between them.
            foreach (int torque in new[] { 900, 100, -850, 0 })       // 90 %, 10 %, -85 %, repos avant le reset
            {
                d.Set(0x4003, torque);
                Assert.True(Wait.Until(() => s.S.TorqueCurrentPct == torque / 10.0));
            }
            Assert.Equal(2, s.S.Above80PctEventCount);
            Assert.Equal(90.0, s.S.TorqueMaxPct);

            s.Stats.ResetAll();
            Assert.Equal(0, s.S.CumulativeTravelUnits);
            Assert.Equal(0, s.S.Above80PctEventCount);
            Assert.Contains("Reset des statistiques de session", s.Events);
        }

        [Fact]
        public void TemperatureWarnings_AndCommunicationLostRestored_AreLogged()
        {
            using var s = new Session();
            var d = s.Bus.Drive(2);
            Assert.True(Wait.Until(() => s.S.IsCommunicating));
            // Temperature is written in tenths of a degree: 760 → 76.0 °C passes the 75 °C
            // warning, and 860 → 86.0 °C passes the 85 °C critical level.
            d.Set(0x4030, 760);
            Assert.True(Wait.Until(() => s.S.TempDriverCurrent == 76.0));
            d.Set(0x4030, 860);
            Assert.True(Wait.Until(() => s.S.TempDriverMax == 86.0));
            Assert.Contains("[Warning] [Temperature] Heave AVG : Température driver > 75°C (76.0°C)", s.Events);
            Assert.Contains("[Critical] [Temperature] Heave AVG : Température driver CRITIQUE > 85°C (86.0°C)", s.Events);

            // A silent drive stops answering until the flag is cleared. The recovery wait uses a
            // longer 8000 timeout.
            d.Silent = true;
            Assert.True(Wait.Until(() => s.S.CommLostCount == 1 && s.S.HealthStatus == "Inaccessible"));
            Assert.Contains("Perte de communication Modbus", s.Events);
            d.Silent = false;
            Assert.True(Wait.Until(() => s.S.IsCommunicating, 8000));
            Assert.Contains("Communication Modbus rétablie", s.Events);
            Assert.Equal(1, s.S.AnomalyCount);
        }

        [Fact]
        public void Health_ScoreAndLabels()
        {
            // A communicating unit at 70 °C driver and 60 °C motor scores 100 − 15 − 5 = 80.
            // Deviation above DeviationPenaltyImp at 100 rpm lowers this to 65. An alarm code
            // lowers it to 30. Default stats, not communicating, score 0.
            var st = new VerinSessionStats { IsCommunicating = true, TempDriverCurrent = 70, TempMotorCurrent = 60 };
            Assert.Equal(100 - 15 - 5, HealthCalculator.Calculate(st));
            st.DeviationCurrent = HealthCalculator.DeviationPenaltyImp + 1;
            st.SpeedCurrentRpm = 100;
            Assert.Equal(65, HealthCalculator.Calculate(st));
            st.ActiveAlarmCode = "Er20.8";
            Assert.Equal(30, HealthCalculator.Calculate(st));
            Assert.Equal(0, HealthCalculator.Calculate(new VerinSessionStats()));

            // The 90/89.9 pair shows that 90 itself counts as Excellent. A false isCommunicating
            // gives Inaccessible even for a score of 100.
            Assert.Equal("Excellent", HealthCalculator.GetLabel(90).label);
            Assert.Equal("Bon", HealthCalculator.GetLabel(89.9).label);
            Assert.Equal("Modéré", HealthCalculator.GetLabel(65).label);
            Assert.Equal("Attention", HealthCalculator.GetLabel(40).label);
            Assert.Equal("Critique", HealthCalculator.GetLabel(30).label);
            Assert.Equal("Urgence", HealthCalculator.GetLabel(19).label);
            Assert.Equal("Inaccessible", HealthCalculator.GetLabel(100, isCommunicating: false).label);
        }
    }
}
