/*
 * Runs the plugin against a simulated box, and in some tests a simulated drive bus, over
 * pseudo-terminals, then checks the commands the box records and the axis positions it holds. The
 * tests that start a HostedPlugin first wait for the session-start flags exchange to finish,
 * because that exchange shares the box port. The other tests talk to the box directly through
 * TeensyHomingClient or TeensyFxSession. Timing is checked by polling with Wait.Until rather than
 * by fixed sleeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rig;
using Xunit;

namespace VectorM5Homing.Tests
{
    public class BoxTests
    {
        [Fact]
        public void FeatureFlags_RefusedAuth_SendsNothing_SendFeatureFlagsAlone_IsConfirmed()
        {
            using var bus = new DriveBus(Ports.Bus(), 2);
            using var box = new FakeBox(Ports.Box());
            using var host = new HostedPlugin(bus.PortName, box.PortName, s => { s.TyreProfile = 2; s.SurgeAdaptiveEnabled = true; });
            Assert.True(host.SessionFlagsDone());
            // With TyreProfile 2 and surge adaptive enabled, the combined flags value the test
            // expects is 0x6.
            Assert.Equal(0x6, host.Plugin.FeatureFlags);
            // ApplyFeatureFlags returns false, and the box sees G and Y but never C+ and records
            // no flags value; the test name calls this a refused authorisation.
            Assert.False(host.Plugin.ApplyFeatureFlags());
            Assert.Contains("G", box.Commands);
            Assert.Contains("Y", box.Commands);
            Assert.DoesNotContain("C+", box.Commands);
            Assert.Null(box.LastFlags);

            // Sending the flags on their own, without that exchange, gets the reply FLAGS_SET with
            // four hex digits, and the box records 6.
            Assert.Equal("FLAGS_SET 0x0006", new TeensyHomingClient(box.PortName).SendFeatureFlags(host.Plugin.FeatureFlags));
            Assert.Equal((ushort)6, box.LastFlags);
        }

        [Fact]
        public void Motion_RampsHeavesToCentreHoldingM5_ThenToFloorAndServoOff()
        {
            using var bus = new DriveBus(Ports.Bus(), 2);
            using var box = new FakeBox(Ports.Box());
            // The preset positions show which axes the plugin moves: the fifth axis must keep 5000
            // through activation and deactivation.
            new[] { 1000, 2000, 3000, 4000, 5000 }.CopyTo(box.Positions, 0);
            using var host = new HostedPlugin(bus.PortName, box.PortName);
            Assert.True(host.SessionFlagsDone());

            host.Plugin.ActivateMotion();
            Assert.True(host.Plugin.FxSessionActive);
            Assert.True(box.ServoOn);
            // A must come before Q, and each must be sent only once.
            Assert.Equal(new[] { "A", "Q" }, box.Commands.Where(c => c == "A" || c == "Q"));
            Assert.True(Wait.Until(() => box.Snapshot().Take(5).SequenceEqual(new[] { 32767, 32767, 32767, 32767, 5000 })));
            int frames = box.TFrames;
            // More than three new T frames after the ramp show that the frame stream keeps running
            // while motion is active.
            Assert.True(Wait.Until(() => box.TFrames > frames + 3));

            host.Plugin.DeactivateMotion();
            Assert.False(host.Plugin.FxSessionActive);
            Assert.True(Wait.Until(() => !box.ServoOn && box.Snapshot().Take(5).SequenceEqual(new[] { 0, 0, 0, 0, 5000 })));
        }

        [Fact]
        public void Maintenance_HoldsThreeCentimetres_MovesWithTheHeight_ThenGoesDown()
        {
            using var bus = new DriveBus(Ports.Bus(), 2);
            using var box = new FakeBox(Ports.Box());
            using var host = new HostedPlugin(bus.PortName, box.PortName, s => s.HeaveStrokeMm = 100);
            Assert.True(host.SessionFlagsDone());

            host.Plugin.StartMaintenance();
            // The expected 0.3 × 65536 = 19660.8 is truncated to 19660; the 32768 expected below
            // is half of 65536, so a height of 5.0 lands at mid-stroke on the 100 mm stroke.
            Assert.True(Wait.Until(() => box.Snapshot()[0] == 19660));     // 30 mm / 100 mm de course
            host.Plugin.SetMaintenanceHeight(5.0);
            Assert.True(Wait.Until(() => box.Snapshot().Take(4).All(p => p == 32768)));
            host.Plugin.StopMaintenance();
            // Stopping brings the four axes to 0, turns the servo off and ends the FX session.
            Assert.True(Wait.Until(() => box.Snapshot().Take(4).All(p => p == 0) && !box.ServoOn));
            Assert.False(host.Plugin.FxSessionActive);
        }

        [Fact]
        public void FxSession_BoxMuteOnQuery_CancelsServoOnAndClosesThePort()
        {
            using var box = new FakeBox(Ports.Box()) { MuteOnQuery = true };
            using var fx = new TeensyFxSession(box.PortName);
            // With the box silent on Q, Activate throws, and the box must have seen exactly A, Q,
            // then C, so servo-on is cancelled before the port is released.
            Assert.Throws<InvalidOperationException>(() => fx.Activate(null));
            Assert.True(Wait.Until(() => box.Commands.SequenceEqual(new[] { "A", "Q", "C" })));
            Assert.False(fx.IsActive);
        }

        [Fact]
        public void Homing_WaitsForHomingDone_MuteBoxTimesOut_SimulationSendsNothing()
        {
            using var box = new FakeBox(Ports.Box());
            var lines = new TeensyHomingClient(box.PortName).SendHomingAndWait(2, -300);
            Assert.Equal(new[] { "HOMING_START M2 delta=-300", "HOMING_DONE M2" }, lines);

            // A bare pseudo-terminal pair that nobody answers, so the wait must end in
            // TimeoutException.
            using var mute = new PtyPair(Ports.Box());
            Assert.Throws<TimeoutException>(() => new TeensyHomingClient(mute.PortName).SendHomingAndWait(1, 10, 300));

            // SimulationMode is static, so the finally block resets it for later tests; both
            // simulated calls answer without writing, so the box still counts only the single H
            // from the first call.
            VectorM5HomingPlugin.SimulationMode = true;
            try
            {
                Assert.StartsWith("[SIMULATION]", new TeensyHomingClient(box.PortName).SendHomingAndWait(2, 5)[0]);
                Assert.StartsWith("[SIMULATION]", new TeensyHomingClient(box.PortName).SendFeatureFlags(1));
            }
            finally { VectorM5HomingPlugin.SimulationMode = false; }
            Assert.Single(box.Commands, "H");
        }

        [Fact]
        public void Jog_Limits_Lock_AndAxisQuery()
        {
            using var box = new FakeBox(Ports.Box());
            var client = new TeensyHomingClient(box.PortName);
            client.SendJog(3, 1);
            Assert.True(Wait.Until(() => box.LastJog == (3, 1)));
            client.SendLimits(4, 1000, 60000);
            Assert.True(Wait.Until(() => box.LastLimits == (4, 1000, 60000)));
            Assert.Equal("BOX LOCK", client.SendBoxLock());

            // Axis 2 is read from Positions[1], one index below the axis number.
            box.Positions[1] = 1234;
            Assert.Equal((1234, 0), client.QueryAxisState(2));
            // A reply without the expected shape is rejected with IOException instead of being
            // parsed.
            box.QueryReply = "Q M2=12";
            Assert.Throws<IOException>(() => client.QueryAxisState(2));

            // Arrêt du jog : 4 essais espacés de 300 ms ; mouvement : un seul essai.
            var absent = new TeensyHomingClient("/dev/ttyACM59");
            // Port 59 is below the first number Ports hands out, so nothing answers there; four
            // stop attempts with three 300 ms gaps take at least 900 ms, while a move fails on its
            // single attempt in under 300 ms.
            var sw = Stopwatch.StartNew();
            Assert.ThrowsAny<Exception>(() => absent.SendJog(1, 1));
            long single = sw.ElapsedMilliseconds;
            sw.Restart();
            Assert.ThrowsAny<Exception>(() => absent.SendJog(1, 0));
            Assert.InRange(sw.ElapsedMilliseconds, 900, 5000);
            Assert.True(single < 300);
        }
    }
}
