using VectorM5Homing.Modbus;

namespace VectorM5Homing
{
    /// <summary>Lectures ponctuelles sur le bus partagé (scan, présence d'un driver).</summary>
    public static class ModbusRtuClient
    {
        public const ushort U4016Addr = 0x4016;

        /// <summary>
        /// Lit le retour de position U40.16/U40.17 (signé 32 bits, mot bas en premier).
        /// Lève une <see cref="ModbusException"/> si le driver ne répond pas.
        /// </summary>
        public static int ReadU4016(string portName, byte slave, int baud, int timeoutMs)
        {
            // The two holding registers from U4016Addr are U40.16 and U40.17, read in one request
            // on the port shared through ModbusPortManager.
            ushort[] v = ModbusPortManager.Get(portName, baud).ReadHoldingRegisters(slave, U4016Addr, 2, timeoutMs, 0);
            // The low word comes first: v[0] = 0x0001 and v[1] = 0x0002 decode to 0x00020001
            // (131073).
            return ModbusPortManager.DecodeI32WordSwap(v[0], v[1]);
        }
    }
}
