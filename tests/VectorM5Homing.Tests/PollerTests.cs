/*
 * Checks MultiDriverPoller directly on a simulated bus: how fast and slow readings decode the
 * drive registers, and how a drive that stops answering goes offline without stalling the others
 * and then comes back.
 */
using System.Collections.Concurrent;
using System.Linq;
using Rig;
using VectorM5Homing.Modbus;
using Xunit;

namespace VectorM5Homing.Tests
{
    public class PollerTests
    {
        private static MultiDriverPoller Poller(DriveBus bus, params byte[] slaves) =>
            new MultiDriverPoller(ModbusPortManager.Get(bus.PortName),
                slaves.Select(a => new DriverEntry { SlaveAddress = a, Name = "V" + a, Enabled = true }), 20, 100);

        [Fact]
        public void Readings_DecodeSignedValuesLowWordFirst_AndFaultLabel()
        {
            using var bus = new DriveBus(Ports.Bus(), 2);
            var d = bus.Drive(2);
            // Negative values must come back signed, and scaled readings divide by 10: -455 gives
            // -45.5, 37 gives 3.7 and 655 gives 65.5.
            d.Set(0x4001, -120);
            d.Set(0x4003, -455);
            d.Set(0x400C, 37);
            d.SetI32(0x4016, -70000);
            d.SetI32(0x4010, 300000);
            d.Set(0x4030, 655);
            d.Set(0x410A, 3);
            d.Set(0x1E00, 0x208);
            using var poller = Poller(bus, 2);
            poller.Start();
            // Fast and slow readings arrive separately, so the test waits until both have
            // succeeded.
            Assert.True(Wait.Until(() => poller.GetLastFast(2)?.CommunicationOk == true && poller.GetLastSlow(2)?.CommunicationOk == true));

            var f = poller.GetLastFast(2);
            Assert.Equal(-120, f.SpeedFeedbackRpm);
            Assert.Equal(-45.5, f.TorqueFeedbackPct);
            Assert.Equal(3.7, f.CurrentRmsAmps, 3);
            // No register is set for bus voltage here, so 310.0 is the simulated drive's own
            // value.
            Assert.Equal(310.0, f.BusVoltage);
            Assert.Equal(-70000, f.PositionFeedback);
            var s = poller.GetLastSlow(2);
            Assert.Equal(300000, s.PositionDeviation);
            Assert.Equal(65.5, s.TempIgbtC);
            Assert.True(s.IsServoFault);
            // 0x208 becomes Er20.8, its hex digits with a dot before the last one, and this code
            // must also count as an encoder battery fault.
            Assert.Equal("Er20.8", s.FaultLabel);
            Assert.True(s.IsEncoderBatteryFault);
        }

        [Fact]
        public void SilentDriver_GoesOfflineAfterThreeFailures_OthersKeepPolling_ThenReturns()
        {
            using var bus = new DriveBus(Ports.Bus(), 2, 3);
            using var poller = Poller(bus, 2, 3);
            var diag = new ConcurrentQueue<string>();
            poller.Diagnostic += diag.Enqueue;
            poller.Start();
            Assert.True(Wait.Until(() => poller.GetLastFast(3)?.CommunicationOk == true));

            bus.Drive(3).Silent = true;
            // After three failed polls the slave is reported offline and its reading shows offline
            // (backoff), while cycles keep completing and slave 2 stays readable.
            Assert.True(Wait.Until(() => diag.Any(m => m.Contains("slave 3") && m.Contains("passe offline après 3 échecs"))));
            Assert.True(Wait.Until(() => poller.GetLastFast(3).LastError == "offline (backoff)"));
            long before = poller.FastCyclesCompleted;
            Assert.True(Wait.Until(() => poller.FastCyclesCompleted > before + 3));
            Assert.True(poller.GetLastFast(2).CommunicationOk);

            bus.Drive(3).Silent = false;
            // Once the drive answers again, it is reported back online.
            Assert.True(Wait.Until(() => diag.Any(m => m.Contains("slave 3") && m.Contains("retour en ligne"))));
            Assert.True(Wait.Until(() => poller.GetLastFast(3).CommunicationOk));
            poller.Stop();
            Assert.False(poller.IsRunning);
        }
    }
}
