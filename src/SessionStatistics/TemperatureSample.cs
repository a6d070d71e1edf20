using System;

namespace VectorM5Homing.SessionStatistics
{
    /// <summary>Un point de l'historique de température (°C).</summary>
    public class TemperatureSample
    {
        public DateTime Timestamp { get; set; }
        public double Value { get; set; }
    }
}
