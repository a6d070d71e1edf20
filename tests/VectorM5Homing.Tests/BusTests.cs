/*
 * Exercises the plugin's drive-bus features against simulated drives: address scan and
 * readdressing, parameter reads and writes to one drive or to all drives, the conformity check
 * with its correction plan, and automatic stiffness switching in silence mode. Each test
 * configures the bus before creating HostedPlugin, so the drives answer from Init onward. Results
 * are read back from the drives' register tables.
 */
using System.Linq;
using System.Threading;
using Rig;
using VectorM5Homing.Conformity;
using Xunit;

namespace VectorM5Homing.Tests
{
    public class BusTests
    {
        [Fact]
        public void Scan_FindsAnsweringDrives_Readdress_MovesTheDrive()
        {
            using var bus = new DriveBus(Ports.Bus(), 1, 2, 3);
            using var host = new HostedPlugin(bus.PortName, Ports.Box());
            var p = host.Plugin;
            // The scan returns the answering addresses within the inclusive range, in ascending
            // order; after drive 1 is moved to 8, a scan up to 8 lists 2, 3, 8.
            Assert.Equal(new byte[] { 1, 2, 3 }, p.ScanForDrivers(1, 5).Result);
            Assert.True(p.SetDriverModbusAddress(1, 8).Result);
            Assert.Equal(new byte[] { 2, 3, 8 }, p.ScanForDrivers(1, 8).Result);
            // Readdressing an address where no drive answers returns false instead of throwing.
            Assert.False(p.SetDriverModbusAddress(9, 10).Result);
        }

        [Fact]
        public void ReadWriteParam_AndWriteAll_CountsTheSilentDrive()
        {
            using var bus = new DriveBus(Ports.Bus(), 2, 3, 4, 5, 6, 7);
            using var host = new HostedPlugin(bus.PortName, Ports.Box());
            var p = host.Plugin;
            Assert.Equal((true, (string)null), p.ManualWriteParam(2, 0x0006, 250, false).Result);
            Assert.Equal(250, bus.Drive(2).Registers[0x0006]);
            bus.Drive(2).Set(0x2228, 1155);
            Assert.Equal((true, 1155, (string)null), p.ManualReadParam(2, 0x2228, true).Result);
            // Register 0x7777 does not exist on the simulated drive, so the read fails with Modbus
            // exception code 0x02 in its message.
            var bad = p.ManualReadParam(2, 0x7777, false).Result;
            Assert.False(bad.ok);
            Assert.Contains("exception 0x02", bad.err);

            bus.Drive(4).Silent = true;
            // Of six drives with one silent, the test expects n = 5 and fail = 1, a timeout as the
            // last error, and the write still reaching drives after the silent one, such as drive
            // 7.
            var all = p.ManualWriteParamAll(0x0130, 1, false).Result;
            Assert.Equal(5, all.n);
            Assert.Equal(1, all.fail);
            Assert.Contains("timeout", all.lastErr);
            Assert.Equal(1, bus.Drive(7).Registers[0x0130]);
        }

        [Fact]
        public void Conformity_ConformCriticalInfoFaultedUnreachable_AndCorrectionPlan()
        {
            using var bus = new DriveBus(Ports.Bus(), 2, 3, 4, 5, 6, 7);
            bus.Drive(3).Set(ConformityChecker.EncoderModeParam, 1);   // heave en multi-tour : critique
            bus.Drive(6).Set(ConformityChecker.EncoderModeParam, 1);   // surge en multi-tour : info
            bus.Drive(7).Set(0x0004, 0);                               // auto-tuning coupé : warning
            // Drive 4 gets fault code 0x189, which must appear as Er18.9: its hex digits with a
            // dot before the last one.
            bus.Drive(4).Set(0x410A, 3);
            bus.Drive(4).Set(0x1E00, 0x189);
            bus.Drive(5).Silent = true;
            // The host is created only after the bus is configured, because the check runs on its
            // own from Init; the test just waits for it to finish.
            using var host = new HostedPlugin(bus.PortName, Ports.Box());
            var p = host.Plugin;
            Assert.True(Wait.Until(() => p.LastConformityResults != null && !p.ConformityCheckInProgress, 10000));
            var r = p.LastConformityResults.ToDictionary(x => x.SlaveAddress);

            // The untouched drive passes all three checks.
            Assert.True(r[2].IsFullyConform);
            Assert.Equal(3, r[2].ConformeCount);
            Assert.Equal(1, r[3].NonConformeCriticalCount);
            Assert.Equal("absolu multi-tour (batterie)", r[3].ActualEncoderModeLabel);
            // An info-level finding still leaves the drive counted as fully conform.
            Assert.True(r[6].IsFullyConform);
            Assert.Equal(1, r[6].NonConformeInfoCount);
            Assert.Equal(1, r[7].NonConformeWarningCount);
            Assert.Equal("Er18.9", r[4].AllChecks.Single(c => !c.IsConform).NonConformStatusLabel);
            Assert.Equal(1, r[4].NonConformeCriticalCount);
            Assert.False(r[5].DriverReachable);
            Assert.Contains("[Conformity] #5 : driver inaccessible", host.Events);

            // The plan holds only the register changes for drive 3's encoder mode and drive 7's
            // auto-tuning; the fault on drive 4, the info finding on drive 6 and the unreachable
            // drive 5 add nothing to it.
            var plan = ConformityChecker.CorrectionPlan(p.LastConformityResults);
            Assert.Equal(new[] { (3, 0x0007, 0), (7, 0x0004, 1) }, plan.Select(i => ((int)i.Slave, (int)i.Register, i.Value)));

            // A token that is already cancelled applies nothing, so no item is marked Ok; the
            // second run applies both items and reports progress up to 2.
            p.RunDriverSetup(plan, null, new CancellationToken(true)).Wait();
            Assert.DoesNotContain(plan, i => i.Ok);
            int reported = 0;
            p.RunDriverSetup(plan, (done, total) => reported = done, CancellationToken.None).Wait();
            Assert.All(plan, i => Assert.True(i.Ok));
            Assert.Equal(2, reported);
            Assert.Equal(0, bus.Drive(3).Registers[0x0007]);
            Assert.Equal(1, bus.Drive(7).Registers[0x0004]);
        }

        [Fact]
        public void SilenceAuto_RestStiffnessWhenIdle_DriveStiffnessOnMotion_AndWhenSwitchedOff()
        {
            using var bus = new DriveBus(Ports.Bus(), 2, 3);
            using var host = new HostedPlugin(bus.PortName, Ports.Box(), s =>
            {
                // Only drives 2 and 3 stay configured, matching the bus, and the 0.5 s idle delay
                // keeps the test short.
                s.Drivers.RemoveAll(d => d.SlaveAddress > 3);
                s.SilenceIdleSeconds = 0.5;
            });
            var p = host.Plugin;
            bool Stiffness(int v) => bus.Drives.All(d => d.Registers[0x0005] == v);

            p.SetSilenceAuto(true);
            Assert.True(host.Plugin.Settings.SilenceAutoEnabled);
            // At 200 ms the 0.5 s idle delay has not yet run out, so register 0x0005 must still
            // read 12 before it drops to 9.
            Thread.Sleep(200);
            Assert.True(Stiffness(12));
            Assert.True(Wait.Until(() => Stiffness(9)));
            // Motion on a single drive restores 12 on every drive; switching silence mode off
            // restores it as well.
            bus.Drive(3).Set(0x4001, 150);
            Assert.True(Wait.Until(() => Stiffness(12)));
            bus.Drive(3).Set(0x4001, 0);
            Assert.True(Wait.Until(() => Stiffness(9)));
            p.SetSilenceAuto(false);
            Assert.True(Wait.Until(() => Stiffness(12)));
        }
    }
}
