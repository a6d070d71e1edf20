namespace VectorM5Homing.EventLog
{
    /// <summary>
    /// Event severity levels.
    /// </summary>
    public enum EventLevel { Info, Warning, Error, Critical }

    /// <summary>
    /// Event categories.
    /// </summary>
    public enum EventCategory { System, Communication, Temperature, Performance,
                                /// <summary>
                                /// Values number from zero in declared order, so append new
                                /// categories at the end.
                                /// </summary>
                                Deviation, Alarm, Conformity, UserAction, Maintenance }
}
