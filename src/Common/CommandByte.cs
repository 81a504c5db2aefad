/*
 * Holds named single-byte command codes as compile-time constants, so callers can use each command
 * by name rather than a raw byte.
 */
using System;

public class CommandByte
{
    /// <summary>
    /// No two constants share a value, so a given byte matches at most one command name.
    /// </summary>
    public const byte WindAlarm = 0x61;
    public const byte Latitude = 0x62;
    public const byte Longitude = 0x63;
    public const byte MovingInterval = 0x64;
    public const byte GPSsync = 0x67;
    public const byte MovePosition = 0x6D;
    public const byte DateTime = 0x74;
    public const byte Stop = 0x73;
    public const byte Resume = 0x71;
    public const byte Restart = 0x72;
    public const byte Constants = 0x75;
    public const byte Bootload = 0x76;
    
    public const byte Power = 0x6B;
    public const byte Speed = 0x6C;
    public const byte Ratio = 0x6A;

    public const byte PositionNoon = 0x65;
    public const byte PositionMorning = 0x66;
    public const byte PositionEvening = 0x68;

    /// <summary>
    /// This value lies below the 0x61–0x7A range that every other code here falls in.
    /// </summary>
    public const byte SensorMargin = 0x3C;
    public const byte SensorGap = 0x7A;

    public const byte ServiceTime = 0x78;
    public const byte ServiceCount = 0x79;
}
