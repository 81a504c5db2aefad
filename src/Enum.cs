/*
 * Declares the command kinds and the message categories as plain enums; no member has an explicit
 * value, so each takes its position, counting from zero.
 */
using System;

public enum CommandType
{
    Left,
    Right,
    Stop,
    Resume,
    Restart,
    Bootload,
    Constants,
    DateTime,
    GPSsync,
    Latitude,
    Longitude,
    WindAlarm,
    MovingInterval,
    Power,
    Speed,
    Ratio,
    Goto,
    PositionNoon,
    PositionMorning,
    PositionEvening,
    TestRun,
    DemoRun,
    ServiceTimeout,
    ServiceCount,
    SensorMargin,
    SensorGap
}

public enum MessageType
{
    Incoming,
    Outgoing,
    Normal,
    Warning,
    Error
}
