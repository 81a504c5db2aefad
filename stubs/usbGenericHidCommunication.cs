// Stand-in for the usbGenericHidCommunication library (Windows USB HID) and for the CyreZa tracker on its
// cable, neither of which can be had here. It keeps the tracker's constants, position and clock, and answers
// each report written to it from that state, as the tracker does (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public class usbGenericHidCommunication
{
    public delegate void usbEventsHandler(object sender, EventArgs e);
    public event usbEventsHandler usbEvent;

    private readonly int vid, pid;
    private readonly object sync = new object();
    private readonly Queue<byte[]> reports = new Queue<byte[]>();
    private readonly Dictionary<string, int> values = new Dictionary<string, int>
    {
        { "alarm", 15 }, { "latitude", 52370 }, { "longitude", 4890 }, { "interval", 50 }, { "sensormargin", 20 },
        { "sensorgap", 10 }, { "noon", 512 }, { "morning", 287 }, { "evening", 737 }, { "power", 120 },
        { "speed", 5 }, { "gearratio", 3000 }, { "servicetime", 60 }, { "servicecount", 10 }, { "position", 0 },
        { "sensor", 0 }, { "rsensor", 512 }, { "running", 0 }, { "stopped", 0 }, { "servicemode", 0 },
        { "alarm_active", 0 }, { "daytime", 1 }, { "gps_sync_active", 0 }, { "gps_sync_failed", 0 }, { "unable_to_move", 0 }
    };
    private readonly Dictionary<byte, string> settings = new Dictionary<byte, string>
    {
        { CommandByte.WindAlarm, "alarm" }, { CommandByte.Latitude, "latitude" },
        { CommandByte.Longitude, "longitude" }, { CommandByte.MovingInterval, "interval" },
        { CommandByte.PositionNoon, "noon" }, { CommandByte.PositionMorning, "morning" },
        { CommandByte.PositionEvening, "evening" }, { CommandByte.Ratio, "gearratio" }, { CommandByte.Power, "power" },
        { CommandByte.Speed, "speed" }, { CommandByte.SensorMargin, "sensormargin" },
        { CommandByte.SensorGap, "sensorgap" }, { CommandByte.ServiceTime, "servicetime" },
        { CommandByte.ServiceCount, "servicecount" }
    };
    private TimeSpan clockOffset = TimeSpan.Zero;
    private int target;
    private DateTime moveEnd;

    public usbGenericHidCommunication(int vid, int pid)
    {
        this.vid = vid;
        this.pid = pid;
    }

    public bool isDeviceAttached { get; private set; }

    // The tracker answers to Microchip's vendor id 0x04D8 and product id 0x003D
    public void findTargetDevice()
    {
        // Attachment here comes only from the ids given to the constructor, and the report queue
        // stands for the device. The library instead searches the HID devices present on the
        // system for a matching vendor and product id.
        isDeviceAttached = vid == 0x04D8 && pid == 0x003D;
        if (usbEvent != null) usbEvent(this, EventArgs.Empty);
    }

    public bool readSingleReportFromDevice(ref byte[] inputReportBuffer)
    {
        lock (sync)
        {
            EndMove();
            if (reports.Count == 0) return false;
            inputReportBuffer = reports.Dequeue();
            return true;
        }
    }

    public bool writeRawReportToDevice(byte[] outputReportBuffer)
    {
        if (!isDeviceAttached) return false;
        lock (sync)
        {
            EndMove();
            byte command = outputReportBuffer[1];
            short argument = BitConverter.ToInt16(outputReportBuffer, 2);
            Report((char)command, "");

            switch (command)
            {
                case CommandByte.Constants:
                    string text = Clock();
                    char type = '#';
                    foreach (string key in values.Keys)
                    {
                        string pair = key + "=" + Value(key);
                        if (text.Length + 1 + pair.Length > 61)
                        {
                            Report(type, text);
                            type = '*';
                            text = pair;
                        }
                        else
                            text += "," + pair;
                    }
                    Report(type, text);
                    break;

                case CommandByte.MovePosition:
                    Move(argument);
                    break;

                case CommandByte.DateTime:
                    DateTime clock = new DateTime(2000 + outputReportBuffer[2], outputReportBuffer[3], outputReportBuffer[4],
                        outputReportBuffer[6], outputReportBuffer[7], outputReportBuffer[8]);
                    clockOffset = clock - DateTime.Now;
                    Move((int)((clock.TimeOfDay.TotalHours - 12) * 150) - values["position"]);
                    break;

                case CommandByte.Stop:
                case CommandByte.Resume:
                    values["stopped"] = (command == CommandByte.Stop) ? 1 : 0;
                    break;

                case CommandByte.Restart:
                    Report('@', "0");
                    break;

                case CommandByte.Bootload:
                    break;

                case CommandByte.GPSsync:
                    Report('@', "201");
                    Report('$', "lat " + Value("latitude") + " lon " + Value("longitude") + " time " + Clock());
                    Report('@', "204");
                    break;

                default:
                    if (!settings.TryGetValue(command, out string setting))
                    {
                        Report('@', "199");
                        break;
                    }
                    string old = Value(setting);
                    values[setting] = (command == CommandByte.Latitude || command == CommandByte.Longitude) ? BitConverter.ToInt32(outputReportBuffer, 2) : argument;
                    if (command >= CommandByte.WindAlarm && command <= CommandByte.Longitude)
                        Report('@', (command + 4) + " " + old + " " + Value(setting));
                    break;
            }
            return true;
        }
    }

    private string Clock()
    {
        return (DateTime.Now + clockOffset).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private string Value(string key)
    {
        if (key == "latitude" || key == "longitude")
            return (values[key] / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
        return values[key].ToString(CultureInfo.InvariantCulture);
    }

    // Turns by the given tenths of a degree from the last position reported, within -90 to 90 degrees,
    // in place of a move under way
    private void Move(int tenths)
    {
        target = Math.Max(-900, Math.Min(900, values["position"] + tenths));
        moveEnd = DateTime.Now.AddSeconds(1 + Math.Abs(target - values["position"]) / 450.0);
        values["running"] = 1;
        Report('@', "5 " + target + " " + (target - values["position"]));
        Report('*', "running=1");
    }

    private void EndMove()
    {
        if (values["running"] == 0 || DateTime.Now < moveEnd)
            return;

        values["running"] = 0;
        values["position"] = values["sensor"] = target;
        values["rsensor"] = 512 + target / 4;
        Report('*', "running=0,position=" + target + ",sensor=" + target + ",rsensor=" + values["rsensor"]);
        Report('@', "8 " + target + " " + values["rsensor"] + " " + target);
    }

    private void Report(char type, string text)
    {
        byte[] report = new byte[64];
        report[1] = (byte)type;
        Encoding.ASCII.GetBytes(text, 0, text.Length, report, 2);
        reports.Enqueue(report);
    }
}
