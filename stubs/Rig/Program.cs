// STAND-IN : le rig en processus (pour l'exemple). Crée le bus des drivers et la box sur
// des pseudo-terminaux et les anime (position et vitesse sinusoïdales) jusqu'à l'arrêt.
// Usage : Rig <port bus> <port box> [adresses esclaves, par défaut 2,3,4,5,6,7]
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Rig
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            byte[] slaves = (args.Length > 2 ? args[2] : "2,3,4,5,6,7").Split(',').Select(byte.Parse).ToArray();
            using (var bus = new DriveBus(args[0], slaves))
            using (var box = new FakeBox(args[1]))
            {
                using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { bus.Dispose(); box.Dispose(); });
                Console.WriteLine($"Rig prêt : bus {bus.PortName} (esclaves {string.Join(",", slaves)}), box {box.PortName}");
                var t0 = DateTime.UtcNow;
                while (true)
                {
                    double t = (DateTime.UtcNow - t0).TotalSeconds;
                    foreach (var d in bus.Drives)
                    {
                        double phase = t * 2 * Math.PI * 0.25 + d.Address;
                        d.SetI32(0x4016, (int)(Math.Sin(phase) * 200000));                   // position (imp)
                        d.Set(0x4001, (int)(Math.Cos(phase) * 300));                          // vitesse (rpm)
                        d.Set(0x4003, (int)(Math.Abs(Math.Cos(phase)) * 900));                // couple (0,1 %)
                        d.Set(0x400C, (int)(Math.Abs(Math.Cos(phase)) * 45));                 // courant (0,1 A)
                        d.Set(0x4007, 350);                                                   // charge (0,1 %)
                        d.Set(0x4030, 400 + (int)(t * 2) + d.Address * 10);                   // IGBT (0,1 °C)
                        d.Set(0x4031, 350 + (int)t + d.Address * 5);                          // moteur (0,1 °C)
                    }
                    Thread.Sleep(50);
                }
            }
        }
    }
}
