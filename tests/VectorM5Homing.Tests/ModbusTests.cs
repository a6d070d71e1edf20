/*
 * Checks the client from ModbusPortManager against one simulated drive: register round trips, and
 * which failures it marks as retryable.
 */
using Rig;
using VectorM5Homing.Modbus;
using Xunit;

namespace VectorM5Homing.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void ReadWriteSingleAndMultiple_RoundTrip()
        {
            using var bus = new DriveBus(Ports.Bus(), 2);
            var m = ModbusPortManager.Get(bus.PortName);
            m.WriteSingleRegister(2, 0x0005, 17);
            // 0xFFFF must come back unchanged as an unsigned 16-bit value.
            m.WriteMultipleRegisters(2, 0x0100, new ushort[] { 1, 2, 0xFFFF });
            Assert.Equal(new ushort[] { 17 }, m.ReadHoldingRegisters(2, 0x0005, 1));
            Assert.Equal(new ushort[] { 1, 2, 0xFFFF }, m.ReadHoldingRegisters(2, 0x0100, 3));
            Assert.Equal(17, bus.Drive(2).Registers[0x0005]);
        }

        [Fact]
        public void ExceptionReply_IsNotRetryable_TimeoutAndBadCrc_AreRetried()
        {
            using var bus = new DriveBus(Ports.Bus(), 2);
            var m = ModbusPortManager.Get(bus.PortName);

            // A Modbus exception reply is final, while a slave that is absent (9) times out and is
            // marked retryable.
            var exc = Assert.Throws<ModbusException>(() => m.ReadHoldingRegisters(2, 0x7777, 1));
            Assert.False(exc.Retryable);
            Assert.Contains("exception 0x02", exc.Message);

            var timeout = Assert.Throws<ModbusException>(() => m.ReadHoldingRegisters(9, 0x4000, 1));
            Assert.True(timeout.Retryable);
            Assert.Contains("timeout", timeout.Message);

            bus.Drive(2).CorruptReplies = 1;   // 1re réponse au CRC faux, la reprise passe
            // 12 is the drive's value at 0x0005, since this test has not written it.
            Assert.Equal(12, m.ReadHoldingRegisters(2, 0x0005, 1)[0]);

            bus.Drive(2).CorruptReplies = 1;   // sans reprise : erreur CRC, marquée retryable
            // The trailing 0 lets the CRC error reach the caller.
            var crc = Assert.Throws<ModbusException>(() => m.ReadHoldingRegisters(2, 0x0005, 1, null, 0));
            Assert.True(crc.Retryable);
            Assert.Contains("CRC", crc.Message);
        }
    }
}
