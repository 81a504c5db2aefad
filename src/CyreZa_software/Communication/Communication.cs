/*
 * Talks to a tracker over a USB HID link and drives its movement, calibration and test runs.
 * ProcessCommand turns form input into a 64-byte report: byte 1 holds a command byte and the next
 * bytes its argument. Send writes that report through iUsb. The constructor starts workThread,
 * which polls for incoming reports every 100 ms and hands each to printReport; printReport decodes
 * it by its first character and updates the form through Control. Test and demo runs each get
 * their own thread, built from Move, Goto and Waitondriver, which polls the static state snapshot.
 * outputBuffer is shared by the form thread, the poll thread and these run threads, and settings
 * must be assigned before the solar-time methods are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters;
using System.Reflection;
using System.Globalization;
using System.Drawing;

/// <summary>
/// Holds the USB device, the shared report buffers and the helper threads, so one instance serves a
/// form for its whole lifetime.
/// </summary>
public class CommunicationManager
{
    /// <summary>
    /// Stays null until OpenPort runs. workThread tests for null, but Send and every command path
    /// dereference it directly.
    /// </summary>
    public usbDemoDevice iUsb;

    /// <summary>
    /// Report size in bytes for both buffers; every write sends all 64 bytes of outputBuffer.
    /// </summary>
    private const Int32 buffersize = 64;
    /// <summary>
    /// Outgoing report: byte 0 is kept at 0, byte 1 is the command byte and bytes 2 onward its
    /// argument. Every sender writes into this one array, so a send from one thread can overwrite
    /// the bytes of a send on another.
    /// </summary>
    byte[] outputBuffer = new byte[buffersize];
    /// <summary>
    /// Filled by readSingleReportFromDevice; printReport reads the message type from byte 1 and
    /// text from byte 2 up to the first NUL.
    /// </summary>
    byte[] inputBuffer = new byte[buffersize];
    /// <summary>
    /// Runs workThread in an endless loop from construction onward.
    /// </summary>
    public Thread usbthread;
    /// <summary>
    /// Static, so every instance shares the same form; Display, Write and printReport marshal their
    /// form updates through it.
    /// </summary>
    public static CyreZa Control;
    /// <summary>
    /// Thread of the current test or demo run; TestRun aborts it through this reference.
    /// </summary>
    private Thread testrunthread;
    /// <summary>
    /// Indexed by the integer value of a MessageType in Display, so that value must be 0 to 4.
    /// </summary>
    private Color[] MessageColor = new[] { Color.Blue, Color.Green, Color.Black, Color.Orange, Color.Red };
    /// <summary>
    /// Serial port used only by Write; the USB path never touches it.
    /// </summary>
    public SerialPort comPort = new SerialPort();
    private StringBuilder comLog = new StringBuilder();
    /// <summary>
    /// Holds the last string passed to Write that parsed as an integer, in its canonical integer
    /// form.
    /// </summary>
    private string lastSent = "";
    /// <summary>
    /// Must be set before CalcAzimut, SolarTime or Write run, since all three dereference it
    /// without a null check.
    /// </summary>
    public Settings settings = null;
    /// <summary>
    /// Solar time last computed by SolarTime. It is read by time_angle and by the DateTime command,
    /// so calling SolarTime first keeps both current.
    /// </summary>
    public DateTime solar = DateTime.Now;
    /// <summary>
    /// Cleared to ask a running test or demo thread to stop. The loops test it between moves, and
    /// TestRun uses it to decide whether to start or abort a run.
    /// </summary>
    bool demorunning = false;

    /// <summary>
    /// Set to 1 after a '$' report and to -1 after reply 203; this class never reads it.
    /// </summary>
    private int GPSFlag = 0;

    /// <summary>
    /// Static snapshot of device values shared by all threads. This class only reads the fields
    /// here; movement code relies on them changing while its threads sleep.
    /// </summary>
    public static class state
    {
        /// <summary>
        /// Compared with 0 to 50 on the input side, so the value is in m/s.
        /// </summary>
        public static Int32 alarm;
        public static Single latitude;
        public static Single longitude;
        /// <summary>
        /// Sensor margin and gap are sent to the device in tenths of a degree.
        /// </summary>
        public static Single sensormargin;
        /// <summary>
        /// A sensorgap greater than 0 makes the calibration runs reset the gap to 0 before they
        /// measure.
        /// </summary>
        public static Single sensorgap;
        public static Int32 servicetime;
        public static Int32 servicecount;
        /// <summary>
        /// Power and speed are sent by the factory test as 45, 120, 9 and 3, in the device's own
        /// units.
        /// </summary>
        public static Int32 power;
        public static Int32 speed;
        /// <summary>
        /// Noon, morning and evening positions are raw sensor values; the input checks allow 0 to
        /// 1024.
        /// </summary>
        public static Int32 noon;
        public static Int32 morning;
        public static Int32 evening;
        public static Int32 gearratio;
        /// <summary>
        /// Offset in tenths of a degree, shown divided by 10. GotoExactNoon drives it into the 0 to
        /// 3 window.
        /// </summary>
        public static Int32 sensor;
        /// <summary>
        /// Raw sensor reading. The factory test needs it between 470 and 550, near the middle value
        /// 512, before it starts.
        /// </summary>
        public static Int32 rsensor;
        public static Int32 unable_to_move;

        public static bool stopped;
        public static bool servicemode;

        /// <summary>
        /// Polled by Waitondriver to see when a move starts and ends.
        /// </summary>
        public static bool running;
        public static bool gps_sync_active;
        public static bool gps_sync_failed;
        public static bool alarm_active;
        public static bool daytime;

        /// <summary>
        /// Current position in tenths of a degree. The runs treat -900, 0 and 900 as morning, noon
        /// and evening (-90, 0 and +90 degrees).
        /// </summary>
        public static Int32 position;
    };

    /// <summary>
    /// Stores the form before starting the thread, because workThread and Display reach the form
    /// through the static Control. The poll loop runs at once but idles until OpenPort assigns
    /// iUsb.
    /// </summary>
    public CommunicationManager(CyreZa h)
    {
        Control = h;

        usbthread = new Thread(new ThreadStart(workThread));
        usbthread.Start();
    }

    /// <summary>
    /// Returns a sun azimuth in degrees for the time in solar and the absolute value of
    /// settings.latitude, or NaN when latitude is NaN. It reads solar without updating it, so
    /// SolarTime should run first for a current result.
    /// </summary>
    public double CalcAzimut()
    {
        if (double.IsNaN(settings.latitude)) return double.NaN;
        
        // time_angle returns hundredths of a degree, so dividing by 100 gives the hour angle in
        // degrees: 15:00 solar gives (54000 - 43200) / 240 = 45, and noon gives 0.
        double timeOfDay = time_angle() / 100.0;
        double dayOfYear = solar.DayOfYear;

        //sun's declination at sunrise computed from latitude
        double lat = System.Math.Abs(settings.latitude);
        // A fourth-degree polynomial in absolute latitude, used as an amplitude in the next line.
        double decl = 8.3735e-06 * Math.Pow(lat, 4) - 0.0022741391 * Math.Pow(lat, 3) + 0.2316780657 * Math.Pow(lat, 2) - 11.0488740586 * lat + 226.3351598044;
        // 0.98630136986301364 is 360/365 and 6.28318531 is 2π, so the sine's angle is (day - 80) *
        // 360/365 degrees. The result swings around -90 over the year and becomes 226.335... - 90
        // at latitude 0.
        decl = decl * (Math.Sin(0.98630136986301364 * (dayOfYear - 80) / 360 * 6.28318531)) - 90;//solar declination (deg)

        //sun's altitude
        double sinHourAngle = Math.Sin(timeOfDay / 360.0 * 6.28318531);
        // Dividing by 360 and multiplying by 2π converts each angle from degrees to radians; the
        // same pattern is used in the lines below.
        double cosHourAngle = Math.Cos(timeOfDay / 360.0 * 6.28318531);

        // The declination used for altitude is -23.45 degrees times the cosine of the (day + 10)
        // angle. Around day 355 the cosine is about 1, so the declination reaches about -23.45
        // degrees.
        double cosDayAngle = Math.Cos((dayOfYear + 10) * 360.0 / 365.0 / 360.0 * 6.28318531);
        double cosDeclination = Math.Cos(-23.45 * cosDayAngle / 360.0 * 6.28318531);
        double sinDeclination = Math.Sin(-23.45 * cosDayAngle / 360.0 * 6.28318531);
        double latsin = Math.Sin(lat / 360.0 * 6.28318531);
        double latcos = Math.Cos(lat / 360.0 * 6.28318531);

        // Sine of the sun's altitude from hour angle, declination and latitude.
        double sinAltitude = cosHourAngle * cosDeclination * latcos + sinDeclination * latsin;

        // Math.Asin only gives -90 to +90 degrees, so the result must be pushed past ±90 when the
        // sun is behind that line. At noon the hour angle is 0, so the value is 0.
        double sinAzimut = sinHourAngle * cosDeclination / Math.Cos(Math.Asin(sinAltitude));
        double azimut = Math.Asin(sinAzimut) * 180 / Math.PI;
        // check whether to subtract or add 180 degrees

        double rsAzimut = azimut;

        // Before noon, with the hour angle at or below decl, the result becomes -180 - azimut.
        // After noon, with the hour angle at least |decl|, it becomes 180 - azimut. In every other
        // case the Asin value is returned as it is.
        if ((timeOfDay <= 0) && (timeOfDay <= decl))
                rsAzimut = -180 - azimut;
            else if ((timeOfDay > 0) && (timeOfDay >= Math.Abs(decl)))
                rsAzimut = 180 - azimut;
            return rsAzimut;
    }

    /// <summary>
    /// Hour angle in hundredths of a degree, 0 at solar noon: at 06:00 it is (21600 - 43200) / 2.4
    /// = -9000, which is -90.00 degrees.
    /// </summary>
    private double time_angle()
    {
        DateTime now = solar;
        // Seconds since midnight of the solar clock; the date part is ignored.
        double seci = now.Second + now.Minute * 60 + now.Hour * 3600;
        // A day of 86400 s spans 36000 hundredths of a degree, so each hundredth is 2.4 s.
        seci = (seci - 12 * 3600) / 2.4;
        return seci;
    }

    /// <summary>
    /// Turns UTC into local solar time by adding 4 minutes per degree of longitude and an
    /// equation-of-time term, stores the result in solar and returns it. When longitude is NaN it
    /// returns DateTime.MinValue and leaves solar unchanged.
    /// </summary>
    public DateTime SolarTime()
    {
        // The day of year comes from local time while the clock below comes from UTC, so the two
        // can fall on different dates near midnight.
        double earth = 360.0 / 365.0 * (DateTime.Now.DayOfYear - 81);
        double sine = Math.PI * earth / 180.0;
        // Equation of time in minutes from the seasonal angle. At day 81 the angle is 0, so only
        // the -7.53 cosine term remains.
        double observed = 9.87 * Math.Sin(2.0 * sine) - 7.53 * Math.Cos(sine) - 1.5 * Math.Sin(sine);

        // time in universal coordinated time (UTC)
        DateTime now = DateTime.UtcNow;

        if (double.IsNaN(settings.longitude))
        {
            return DateTime.MinValue;
        }

        // At longitude 10 with an equation of time of -3 minutes, the offset is 40 - 3 = 37
        // minutes added to UTC.
        double minuteDifference = 4.0 * settings.longitude + observed;

        // AddMinutes keeps the UTC kind of now, so the returned value is marked as UTC even though
        // it is solar time.
        solar = now.AddMinutes(minuteDifference);
        return solar;
    }

    /// <summary>
    /// Serial write with the default post-write delay.
    /// </summary>
    private bool Write(string s)
    {
        return Write(s, true);
    }

    /// <summary>
    /// Sends a string over comPort and echoes it to the form. A string that parses as an integer is
    /// recorded in lastSent and gets a carriage return appended. Any send failure is logged in the
    /// error color and returns false.
    /// </summary>
    private bool Write(string s, bool delay)
    {
        try
        {
            // Non-numeric strings throw here, and the empty catch sends them unchanged, with no
            // carriage return.
            int command = int.Parse(s);
            lastSent = command.ToString();
            s += '\r';
        }
        catch { }

        try
        {
            // The echo below is queued with BeginInvoke, so it does not block this thread; CR and
            // LF are removed from the echoed text.
            comPort.Write(s);
            Control.BeginInvoke(new MethodInvoker(() =>
            {
                Control.iDisplay.AppendText("Sent: \"" + s.Trim().Replace("\n", "").Replace("\r", "") + "\"\n");
                Control.iDisplay.ScrollToCaret();
            }));

            // Waits settings.delay milliseconds so that writes in quick succession are spaced out.
            if (delay)
                Thread.Sleep(settings.delay);
        }
        catch
        {
            Display("Failed to send command\n", MessageType.Error);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Packs the date and time into bytes 1 to 8 and sends them. The year is kept to two digits
    /// (2020 becomes 20) and the day of week uses .NET numbering, with Sunday as 0.
    /// </summary>
    private bool Settime(DateTime dt)
    {
        outputBuffer[1] = CommandByte.DateTime;
        // Bytes from 9 onward are not written here, so they keep whatever the previous command
        // left in outputBuffer.
        outputBuffer[2] = (byte)(dt.Year % 100);
        outputBuffer[3] = (byte)dt.Month;
        outputBuffer[4] = (byte)dt.Day;
        outputBuffer[5] = (byte)dt.DayOfWeek;
        outputBuffer[6] = (byte)dt.Hour;
        outputBuffer[7] = (byte)dt.Minute;
        outputBuffer[8] = (byte)dt.Second;

        // Waits 2 s after the send whatever the result; callers on the form thread block for that
        // time.
        bool success = Send();
        Thread.Sleep(2000);
        return success;
    }

    /// <summary>
    /// Stop, Resume and Restart write only byte 1; the argument bytes keep their previous contents
    /// unless the caller cleared the buffer.
    /// </summary>
    private bool Stop()
    {
        outputBuffer[1] = CommandByte.Stop;
        return Send();
    }

    private bool Resume()
    {
        outputBuffer[1] = CommandByte.Resume;
        return Send();
    }

    /// <summary>
    /// Handles form commands. Each case reads args[0], removes unit signs, accepts a comma or a dot
    /// as decimal separator, checks the range and scales to device units, then sends. A failed
    /// check shows a field-specific message and returns; a false success at the end shows the USB
    /// connection message. printReport also calls this with null args for Constants, which reads no
    /// argument.
    /// </summary>
    public void ProcessCommand(CommandType command, string[] args)
    {
        // Clears the report so that argument bytes from the previous command are not sent again.
        Array.Clear(outputBuffer, 0, outputBuffer.Length - 1);
        outputBuffer[0] = 0;
        bool success = false;

        switch (command)
        {
            case CommandType.Bootload:
                Display("Switching to bootload mode\n");
                outputBuffer[1] = CommandByte.Bootload;
                success = Send();
                break;

            case CommandType.Constants:
                outputBuffer[1] = CommandByte.Constants;
                success = Send();
                break;

            case CommandType.Stop:
                success = Stop();
                break;

            case CommandType.Resume:
                Display("Resuming device\n");
                success = Resume();
                break;

            case CommandType.Restart:
                Display("Restarting device\n");
                outputBuffer[1] = CommandByte.Restart;
                success = Send();
                break;

            case CommandType.DateTime:
                Display("Setting date and time\n");
                success = Settime(solar);
                break;

            case CommandType.Goto:
                {
                    // Goto takes an absolute angle, and the sign is removed only for the message
                    // text.
                    args[0] = args[0].Replace(',', '.');
                    success = double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees);

                    if (!success || degrees < -90 || degrees > 90)
                    {
                        Display("Check goto field. Valid range is -90.0 to +90.0 degrees\n");
                        return;
                    }

                    // Converts the angle to tenths and then to a move relative to state.position.
                    // For a target of 12.5 with the position at 100: 125 - 100 = 25, sent as 25
                    // and shown as 2.5 clockwise.
                    degrees *= 10;
                    degrees = degrees - state.position;

                    // Convert.ToInt16 rounds to the nearest integer, so 0.05 degrees becomes 0 or
                    // 1 tenth according to banker's rounding.
                    Int16 deg = System.Convert.ToInt16(degrees);
                    degrees = Math.Abs(degrees) / 10;

                    // A zero relative move, meaning a target equal to the current position, starts
                    // the noon fine adjustment instead of a move, whatever the target angle is.
                    if (degrees == 0)
                    {
                        Display("Moving to exact noon position\n");
                        // Runs on its own thread because GotoExactNoon blocks for seconds per
                        // step; success is set without waiting for its outcome.
                        new Thread(new ThreadStart(GotoExactNoon)).Start();
                        success = true;
                    }
                    else
                    {
                        Display("Moving " + ((deg < 0) ? "counter-clockwise" : "clockwise") + " " + degrees.ToString("N1") + "\n");
                        success = SendCommand(CommandByte.MovePosition, deg);
                    }
                }
                break;

            case CommandType.Left:
            case CommandType.Right:
                {
                    // Left and Right take a relative amount; Left is sent as a negative number of
                    // tenths.
                    args[0] = args[0].Replace(',', '.');
                    success = double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees);

                    bool left = (command == CommandType.Left);
                    int range = 0;

                    if (left)
                        range = Math.Abs(-900 - state.position);
                    else
                        range = Math.Abs(900 - state.position);

                    // The accepted range is 0.1 to 180 degrees; anything smaller would round to
                    // less than one tenth.
                    if (!success || degrees < 0.1 || degrees > 180)
                    {
                        Display("Check movement field. Valid range is 0.1 to 180.0 degrees\n");
                        return;
                    }

                    // "2,5" becomes 2.5, then 25 tenths, and -25 for Left.
                    Int16 deg = System.Convert.ToInt16(degrees * 10);

                    if (command == CommandType.Left)
                        deg = (Int16)(deg * -1);

                    Display("Moving " + ((deg < 0) ? "counter-clockwise" : "clockwise") + " " + degrees.ToString("N1") + " degrees\n");

                    success = SendCommand(CommandByte.MovePosition, deg);
                }
                break;

            case CommandType.GPSsync:
                Display("GPS synchronization request sent\n");
                outputBuffer[1] = CommandByte.GPSsync;
                success = Send();
                break;

            case CommandType.Latitude:
                {

                    // With an empty latitude field this reports a range error. With an empty
                    // longitude field the Longitude case sends nothing and the USB connection
                    // message appears instead.
                    if (string.IsNullOrEmpty(args[0]))
                    {
                        Display("Check latitude field. Valid range is -90.00 to +90.00 degrees\n");
                        return;
                    }

                    if (!string.IsNullOrEmpty(args[0]))
                    {
                        // The degree sign is turned into a space and trimmed away, so "52,5°"
                        // parses as 52.5.
                        args[0] = args[0].Replace('°', ' ').Trim();
                        args[0] = args[0].Replace(',', '.');

                        success = double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees);

                        if (!success || degrees < -90 || degrees > 90)
                        {
                            Display("Check latitude field. Valid range is -90.00 to +90.00 degrees\n");
                            return;
                        }

                        // Latitude is sent in thousandths of a degree as a four-byte integer, so
                        // 52.37 becomes 52370 in bytes 2 to 5.
                        Int32 lat = System.Convert.ToInt32(degrees * 1000);
                        Display("Setting latitude to: " + degrees.ToString("N2") + " degrees\n");
                        // BitConverter uses the machine's byte order, which is little-endian on
                        // usual PC hardware.
                        byte[] b = BitConverter.GetBytes(lat);

                        outputBuffer[1] = CommandByte.Latitude;

                        outputBuffer[2] = b[0];
                        outputBuffer[3] = b[1];
                        outputBuffer[4] = b[2];
                        outputBuffer[5] = b[3];

                        success = Send();
                    }
                    break;
                }

            case CommandType.Longitude:
                {

                    // An empty field skips the whole block, success stays false, and the USB
                    // connection message appears.
                    if (!string.IsNullOrEmpty(args[0]))
                    {
                        args[0] = args[0].Replace('°', ' ').Trim();
                        args[0] = args[0].Replace(',', '.');

                        success = double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees);

                        if (!success || degrees < -180 || degrees > 180)
                        {
                            Display("Check longitude field. Valid range is -180.00 to +180.00 degrees\n");
                            return;
                        }

                        // Same scaling as latitude, with a range of ±180: -4.5 becomes -4500.
                        Int32 lon = System.Convert.ToInt32(degrees * 1000);
                        Display("Setting longitude to: " + degrees.ToString("N2") + " degrees\n");
                        byte[] b = BitConverter.GetBytes(lon);

                        outputBuffer[1] = CommandByte.Longitude;
                        outputBuffer[2] = b[0];
                        outputBuffer[3] = b[1];
                        outputBuffer[4] = b[2];
                        outputBuffer[5] = b[3];

                        success = Send();
                    }
                    break;
                }

            case CommandType.WindAlarm:
                // Parsed with the current culture and with no unit removal, so "10 m/s" is
                // rejected.
                success = Int16.TryParse(args[0], out Int16 alarm);

                if (!success || alarm > 50 || alarm < 0)
                {
                    Display("Check wind field. Valid alarm range is 0 to 50 m/s\n");
                    return;
                }

                Display("Setting wind alarm to: " + alarm.ToString() + " m/s\n");
                success = SendCommand(CommandByte.WindAlarm, alarm);
                break;

            case CommandType.PositionNoon:
                {
                    args[0] = args[0].Replace('°', ' ').Trim();
                    args[0] = args[0].Replace(',', '.');

                    // Int16.TryParse rejects decimals, so after the comma becomes a dot an input
                    // such as "500,0" still fails.
                    success = Int16.TryParse(args[0], out Int16 noon);

                    if (!success || noon < 0 || noon > 1024)
                    {
                        Display("Check position noon field. Valid range is 0 to 1024\n");
                        return;
                    }

                    success = SendCommand(CommandByte.PositionNoon, noon);
                    break;
                }

            case CommandType.PositionMorning:
                {
                    args[0] = args[0].Replace('°', ' ').Trim();
                    args[0] = args[0].Replace(',', '.');

                    success = Int16.TryParse(args[0], out Int16 morning);

                    if (!success || morning < 0 || morning > 1024)
                    {
                        Display("Check position morning field. Valid range is 0 to 1024\n");
                        return;
                    }

                    success = SendCommand(CommandByte.PositionMorning, morning);
                    break;
                }

            case CommandType.PositionEvening:
                {
                    args[0] = args[0].Replace('°', ' ').Trim();
                    args[0] = args[0].Replace(',', '.');

                    success = Int16.TryParse(args[0], out Int16 evening);

                    if (!success || evening < 0 || evening > 1024)
                    {
                        Display("Check position evening field. Valid range is 0 to 1024\n");
                        return;
                    }

                    success = SendCommand(CommandByte.PositionEvening, evening);
                    break;
                }

            case CommandType.MovingInterval:
                {
                    args[0] = args[0].Replace('°', ' ').Trim();
                    args[0] = args[0].Replace(',', '.');

                    // Only a parse failure is rejected here; no range check runs before the value
                    // is sent.
                    success = double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees);

                    if (!success)
                    {
                        Display("Check moving interval field. Valid range is 1 to 20 degrees\n");
                        return;
                    }

                    // Sent in tenths, and the cast truncates toward zero: 2.55 becomes 25.
                    success = SendCommand(CommandByte.MovingInterval, (Int32)(degrees * 10));
                    break;
                }

            case CommandType.Power:
                {
                    // The percent sign is stripped, and the value is accepted from 0 to 240.
                    args[0] = args[0].Replace('%', ' ').Trim();

                    success = Int16.TryParse(args[0], out Int16 power);

                    if (!success || power > 240 || power < 0)
                    {
                        Display("Check motor power field. Valid range is 0 to 100%\n");
                        return;
                    }

                    Display("Setting motor power to: " + power.ToString() + "\n");
                    success = SendCommand(CommandByte.Power, power);
                    break;
                }

            case CommandType.Speed:
                {
                    args[0] = args[0].Replace('%', ' ').Trim();
                    // Percent, degree and 'C' characters are all stripped; only a negative value
                    // is rejected.
                    args[0] = args[0].Replace('°', ' ').Replace('C', ' ').Trim();

                    success = Int16.TryParse(args[0], out Int16 speed);

                    if (!success || speed < 0)
                    {
                        Display("Check motor speed field. Valid range is 0-100%\n");
                        return;
                    }

                    Display("Setting motor speed to: " + speed.ToString() + "\n");
                    success = SendCommand(CommandByte.Speed, speed);
                    break;
                }

            case CommandType.Ratio:
                {
                    // Whole number from 1 to 10000, sent unscaled.
                    success = Int16.TryParse(args[0], out Int16 ratio);

                    if (!success || ratio > 10000 || ratio < 1)
                    {
                        Display("Check gear ratio field. Valid range is 1 to 10000\n");
                        return;
                    }

                    Display("Setting gear reduction to: " + ratio.ToString() + "\n");

                    success = SendCommand(CommandByte.Ratio, ratio);
                    break;
                }

            case CommandType.SensorMargin:
            {
                args[0] = args[0].Replace('°', ' ').Trim();
                args[0] = args[0].Replace(',', '.');

                // Margin and gap are sent in tenths through SendCommand, which keeps only the low
                // 16 bits of the scaled value.
                success = double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double margin);

                if (!success || margin < 0 || margin > 10000)
                {
                    Display("Check sensor margin field. Valid range is 0 to 100 degrees\n");
                    return;
                }

                Display("Setting sensor margin to: " + margin.ToString() + " degrees\n");
                success = SendCommand(CommandByte.SensorMargin, ((Int32)(margin * 10)));
                break;
            }

            case CommandType.SensorGap:
                {
                    args[0] = args[0].Replace('°', ' ').Trim();
                    args[0] = args[0].Replace(',', '.');

                    success = double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double gap);

                    if (!success || gap < 0 || gap > 10000)
                    {
                        Display("Check sensor gap field. Valid range is 0 to 10000 minutes\n");
                        return;
                    }

                    Display("Setting sensor gap to: " + gap.ToString() + " degrees\n");
                    success = SendCommand(CommandByte.SensorGap, ((Int32)(gap * 10)));
                    break;
                }

            case CommandType.ServiceTimeout:
                {
                    // Minutes before the device leaves service mode, 0 to 10000, sent unscaled.
                    success = Int16.TryParse(args[0], out Int16 time);

                    if (!success || time < 0 || time > 10000)
                    {
                        Display("Check service timeout field. Valid range is 0 to 10000 minutes\n");
                        return;
                    }

                    Display("Setting timeout to: " + time.ToString() + " minutes before exiting service mode\n");

                    success = SendCommand(CommandByte.ServiceTime, time);
                    break;
                }

            case CommandType.ServiceCount:
                {
                    // Number of failed attempts before service mode, 0 to 10000.
                    success = Int16.TryParse(args[0], out Int16 count);

                    if (!success || count < 0 || count > 10000)
                    {
                        Display("Check service count field. Valid range is 0 to 10000 failed attempts until entering service mode\n");
                        return;
                    }

                    Display("Setting service count to: " + count.ToString() + " attempts\n");

                    success = SendCommand(CommandByte.ServiceCount, count);
                    break;
                }

            case CommandType.TestRun:
                // The same command either aborts the current run or starts a new one, depending on
                // demorunning.
                if (demorunning)
                {
                    demorunning = false;
                    Display("Aborting test run\n");
                    Control.ToggleTesting(false);
                    // Thread.Abort stops the run thread even in the middle of a wait. The pause
                    // lets state.running update before the stop is sent.
                    testrunthread.Abort();
                    Thread.Sleep(200);
                    // Sends Stop only if the device still reports a move.
                    if (state.running) Stop();
                }
                else
                {
                    Control.ToggleTesting(true);
                    demorunning = true;

                    // If ctrl is pressed, do the factory test run
                    if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
                    {
                        // The Control key is read when the command is handled. A factory run also
                        // needs the raw sensor between 470 and 550; outside that range the testing
                        // mode is reset and nothing starts.
                        if (state.rsensor < 470 || state.rsensor > 550)
                        {
                            Display("Cannot perform factory test run. Position sensor value must be near its middle position 512 (needs to be between 470-550)\n");
                            demorunning = false;
                            Control.ToggleTesting(false);
                            return;
                        }

                        // DoFullTestRun checks the same sensor range again on its own thread.
                        testrunthread = new Thread(new ThreadStart(DoFullTestRun));
                        testrunthread.Start();
                    }
                    else
                    {
                        // Else we do the sensor factory calibration
                        testrunthread = new Thread(new ThreadStart(DoSensorTestRun));
                        // Without Control, the sensor calibration in DoSensorTestRun runs instead.
                        testrunthread.Start();
                    }
                }
                success = true;
                break;

            case CommandType.DemoRun:
                // Starts a demo without testing demorunning, so a second DemoRun starts another
                // thread and replaces testrunthread.
                Control.ToggleTesting(true);
                demorunning = true;
                testrunthread = new Thread(new ThreadStart(DoDemoRun));
                testrunthread.Start();
                success = true;
                break;

            default:
                success = false;
                break;
        }

        // Reached only when a case fell through with success false, including unknown commands;
        // failed range checks return before this point.
        if (!success)
            Display("Unable to send command, please check USB connection\n");
    }

    /// <summary>
    /// Sends all 64 bytes of outputBuffer and returns the library's result. It needs OpenPort to
    /// have created iUsb first.
    /// </summary>
    public bool Send()
    {
        // Sends the buffer exactly as it is, so the caller must set byte 1 and the argument bytes
        // before calling.
        return iUsb.writeRawReportToDevice(outputBuffer);
    }

    /// <summary>
    /// Loops the tracker across its range until demorunning is cleared, logging the sensor after
    /// each move. Each step is an absolute Goto followed by Waitondriver.
    /// </summary>
    private void DoDemoRun()
    {
        int cnt = 0;
        Display("Demo run initiated\n");

        // Goes to -900 (morning) first, unless the position is already at or below it.
        if (state.position > -900)
        {
            Goto(-900);
            Waitondriver();
        }

        Display("Run " + cnt.ToString() + ", Sensor value is: " + state.rsensor.ToString() + " (" + (state.sensor / 10.0).ToString() + ")\n");

        while (true)
        {
            if (!demorunning)
                return;

            // Visits -800 to +800 in steps of 100 tenths, 17 stops in all, and checks for an abort
            // after each one.
            for (int i = -8; i < 9; i++)
            {
                Goto(i * 100);
                Waitondriver();

                if (!demorunning)
                    return;

                Display("Run " + cnt.ToString() + ", Sensor value is: " + state.rsensor.ToString() + " (" + (state.sensor / 10.0).ToString() + ")\n");
            }

            cnt++;
            Display("Run " + cnt.ToString() + ", Sensor value is: " + state.rsensor.ToString() + " (" + (state.sensor / 10.0).ToString() + ")\n");

            // Goto turns -1800 into a move relative to the current position, e.g. -1800 - 800 =
            // -2600 tenths from the +800 stop.
            Goto(-1800);
            Waitondriver();
            Display("Run " + cnt.ToString() + ", Sensor value is: " + state.rsensor.ToString() + " (" + (state.sensor / 10.0).ToString() + ")\n");
        }
    }

    /// <summary>
    /// Nudges the tracker until state.sensor is between 0 and 3 tenths. It depends on other code
    /// updating state.sensor while it sleeps, and it does not check demorunning, so it only ends
    /// early through an abort or an exception.
    /// </summary>
    private void GotoExactNoon()
    {
        // A sensor already at exactly 0 counts as noon, and nothing moves.
        if (CommunicationManager.state.sensor == 0)
            return;

        Display("Adjusting to exact noon position\n");

        // The outer loop repeats the approach until the inner loop ends with a sensor of 3 or
        // less.
        do
        {
            // First brings the sensor into about -50 to -40 so that the last approach is always
            // made with positive moves. A sensor of -120 moves 80; a sensor of 30 moves -80.
            if (CommunicationManager.state.sensor < -50)
                MoveWaitRead(-40 - CommunicationManager.state.sensor);
            else if (CommunicationManager.state.sensor > -40)
                MoveWaitRead(-50 - CommunicationManager.state.sensor);

            // The steps assume that a positive move raises the sensor value.
            int step = 10;

            while (CommunicationManager.state.sensor < 0)
            {
                // Each step is about two thirds of the remaining offset: -45 gives 30, and -6
                // gives 4, which drops to single-tenth moves.
                step = Math.Abs((int)(CommunicationManager.state.sensor / 1.5));

                // Single-tenth steps call Move without Waitondriver and rely on the 2 s sleep
                // alone.
                if (step < 5)
                {
                    step = 1;
                    Move(step);
                    Thread.Sleep(2000);
                }
                else
                {
                    MoveWaitRead(step);
                    Thread.Sleep(2000);
                }
            }
        }
        while (CommunicationManager.state.sensor > 3);

        // Logged after the loops end, not tied to a separate check of the position.
        Display("Exact noon position reached\n");
    }

    /// <summary>
    /// Relative move in tenths, then a wait for the drive to finish and 2 s to settle, then the raw
    /// sensor reading.
    /// </summary>
    int MoveWaitRead(int degrees)
    {
        Move(degrees);
        Waitondriver();
        Thread.Sleep(2000);
        return state.rsensor;
    }

    /// <summary>
    /// Same wait and settle as MoveWaitRead, without moving.
    /// </summary>
    int WaitRead()
    {
        Waitondriver();
        Thread.Sleep(2000);
        return state.rsensor;
    }

    /// <summary>
    /// Writes only the command byte; the argument bytes keep their previous contents.
    /// </summary>
    bool Restart()
    {
        outputBuffer[1] = CommandByte.Restart;
        return Send();
    }

    /// <summary>
    /// Sets the morning and evening positions and the sensor gap by moving through the range; the
    /// noon setting is only shown. It does not check demorunning, so an abort stops it only through
    /// Thread.Abort from TestRun.
    /// </summary>
    private void DoSensorTestRun()
    {
        Display("Sensor calibration initiated. The tracker will automatically rotate to noon, morning and evening position to determine correct sensor settings and update them.\n");
        Display("Current settings are Position Noon: " + CommunicationManager.state.noon
            + ", Position Morning: " + CommunicationManager.state.morning
            + ", Position Evening: " + CommunicationManager.state.evening
            + ", Sensor Gap: " + (CommunicationManager.state.sensorgap / 10.0) + "\n");
        Display("This calibration will take ~20 minutes to complete. It can be aborted by pressing 'Abort' button.\n");

        Thread.Sleep(1000);


        // Clears the gap so that the readings below are not offset by an earlier setting.
        if (CommunicationManager.state.sensorgap > 0)
        {
            Display("Setting sensor gap to 0\n");
            SendCommand(CommandByte.SensorGap, 0);
            Thread.Sleep(500);
        }


        // Moves +5 degrees before the fine adjustment so that noon is approached the same way each
        // run.
        Display("Adjusting position clockwise 5 degrees to read exact sensor value (without sensor gap)\n");
        int onright = MoveWaitRead(50);

        Thread.Sleep(500);
        GotoExactNoon();

        Display("Moving to morning position\n");
        // -90 degrees from noon reaches the morning position.
        int gl = MoveWaitRead(-900);

        Display("Checking sensor gap in morning position\n");
        // Backs off 5 degrees and returns, so the morning reading m is taken after a positive
        // move, the same direction as at noon.
        MoveWaitRead(-50);
        int m = MoveWaitRead(50);

        int gap = gl - m;

        // m is the raw sensor value, which is the unit the PositionMorning check accepts.
        Display("Setting morning position to " + m.ToString() + "\n");
        SendCommand(CommandByte.PositionMorning, m);
        Thread.Sleep(250);

        Display("Moving to noon position\n");
        // Two +90 degree moves go from morning through noon to evening; the evening reading is
        // taken after the second.
        int n = MoveWaitRead(900);


        Display("Moving to evening position\n");
        int e = MoveWaitRead(900);

        Display("Setting evening position to " + e.ToString() + "\n");
        SendCommand(CommandByte.PositionEvening, e);
        Thread.Sleep(250);

        // Returns to exact noon before measuring the gap.
        GotoExactNoon();

        // Goes +10 degrees and comes back, so state.sensor then shows how far a return from the
        // clockwise side falls from noon.
        MoveWaitRead(100);
        int gr = MoveWaitRead(-100);


        int correct = 0;

        // A remaining offset of 4 tenths or less is treated as a gap of 0 and not sent; anything
        // larger is sent as the new gap.
        if (CommunicationManager.state.sensor <= 4)
        {
            Display("Sensor gap within 0.3 degrees and will be rounded to zero\n");
            correct = 0;
        }
        else
        {
            Display("Setting sensor gap to " + (CommunicationManager.state.sensor / 10.0) + "\n");
            // state.sensor is read again here, and it can change between the check, the send and
            // the copy into correct.
            SendCommand(CommandByte.SensorGap, CommunicationManager.state.sensor);

            correct = CommunicationManager.state.sensor;
        }

        Thread.Sleep(500);
        Display("Sensor calibration completed\n");

        Display("Settings have been changed to Position Noon: " + CommunicationManager.state.noon
            + ", Position Morning: " + m
            + ", Position Evening: " + e
            + ", Sensor Gap: " + (correct / 10.0) + "\n");

        // Clears the run flag and restores the form's controls before the closing beep.
        demorunning = false;
        Control.ToggleTesting(false);

        // Console.Beep blocks this thread for 2 s.
        Console.Beep(400, 2000);
    }

    /// <summary>
    /// Factory test in three parts: sensor calibration, a simulated day, and a low-power friction
    /// check. Each measurement is a deviation in tenths of a degree, and the pass limits are
    /// applied only in the final report.
    /// </summary>
    private void DoFullTestRun()
    {
        // Checked again because the run thread starts a few moments after ProcessCommand's own
        // check. This early return leaves demorunning set.
        if (CommunicationManager.state.rsensor < 470 || CommunicationManager.state.rsensor > 550)
        {
            Display("Cannot perform factory test run. Position sensor value must be near its middle position 512 (needs to be between 470-550)\n");
            return;
        }

        Display("Full factory test run initiated\n");
        Display("Test 1/3 - Calibrating position sensor\n");

        Display("Setting speed to 9\n");
        // Set high motor speed so we too the friction of the sensor slide.
        SendCommand(CommandByte.Speed, 9);
        Thread.Sleep(500);

        // Clears any sensor gap so that the calibration readings are not offset by it.
        if (CommunicationManager.state.sensorgap > 0)
        {
            Display("Setting sensor gap to 0\n");
            SendCommand(CommandByte.SensorGap, 0);
            Thread.Sleep(500);
        }

        // Backing off 6 degrees and returning takes the noon reading after a positive move, like
        // the later readings.
        Display("Adjusting position to remove potential sensor lag\n");

        // Give the sensor and tracker some time to position correctly if the slide was pushed away. This might yield lag in the sensor values.
        MoveWaitRead(-60);
        Thread.Sleep(1000);
        // This reading becomes the noon position.
        int onright = MoveWaitRead(60);

        Thread.Sleep(500);
        // Noon, morning and evening are sent as raw sensor values.
        Display("Setting noon position to " + onright.ToString() + "\n");

        // Send new noon calibration setting to tracker
        SendCommand(CommandByte.PositionNoon, onright);

        // Send it back to morning
        int gl = MoveWaitRead(-900);

        // Overshooting by 10 degrees and returning takes the morning reading after a positive move
        // too.
        MoveWaitRead(-100);
        int morning = MoveWaitRead(100);

        Display("Setting morning position to " + morning.ToString() + "\n");

        // Now we calibrate the east chain, move back to noon, then east again, to measure our moving interval.
        SendCommand(CommandByte.PositionMorning, morning);
        Thread.Sleep(250);

        // Two +90 degree moves reach evening; gr is the evening reading.
        int l1 = MoveWaitRead(900);

        int gr = MoveWaitRead(900);


        Display("Setting evening position to " + gr.ToString() + "\n");

        // Send new evening calibration setting to tracker
        SendCommand(CommandByte.PositionEvening, gr);
        Thread.Sleep(250);

        // Calibrate mechanical and sensor fine tuning now, so we stop at the exact noon position
        MoveWaitRead(-900);
        // The -90, -10 and +10 moves repeat the morning approach before the fine adjustment to
        // noon.
        MoveWaitRead(-100);

        int m2 = MoveWaitRead(100);
        GotoExactNoon();
        // Kept only as a local value; the gap decision below uses state.sensor after the +10/-10
        // check.
        int sensor = state.sensor;

        MoveWaitRead(100);

        // After the +10/-10 round trip, state.sensor is the offset used as the gap.
        int gr2 = MoveWaitRead(-100);

        int correct = 0;

        // 4 tenths or less counts as no gap; a larger value is sent and reported.
        if (state.sensor <= 4)
        {
            Display("Sensor gap within 0.3 degrees of zero\n");
            correct = 0;
        }
        else
        {
            Display("Setting sensor gap to " + (CommunicationManager.state.sensor / 10.0) + "\n");
            SendCommand(CommandByte.SensorGap, CommunicationManager.state.sensor);
            correct = CommunicationManager.state.sensor;
        }

        // The day test depends on the device's own tracking, driven only by clock changes.
        Thread.Sleep(500);

        // Now we start the day/night cyle test.
        Display("Test 2/3 - Simulating 1 day cycle\n");
        // Settime sleeps 2 s after sending; another 2 s follow here.
        Display("Setting clock to morning time\n");

        // Set the clock to 06:00 - The sun should now rise...
        DateTime datetest = new DateTime(2020, 6, 1, 6, 0, 0);
        // Sets the device clock to a fixed morning time.
        Settime(datetest);
        Thread.Sleep(2000);

        // It may still ahve rtated to fit the real time, restart to set position to 0 for this testrun.
        Restart();
        // Gives the device 5 s to come back after the restart before the next command.
        Thread.Sleep(5000);

        // Restart also resumes, so stop it again
        Stop();
        // Followed by 6 s more before the first reading.
        Thread.Sleep(1000);

        // Now the sun has risen, we will start scanning to see if it is tracking 180 degrees exactly
        int daycycle = 0;
        // Default position reported if the deviation never grows past the starting value.
        int daycyclepos = -900;

        // Total settle time before the first reading here is about 8 s plus WaitRead's own waits.
        Thread.Sleep(6000);
        // Starts the day-cycle deviation from the gap between position and sensor at the morning
        // start.
        WaitRead();

        // Deviation at the morning start, in tenths of a degree.
        daycycle = Math.Abs(state.position - state.sensor);

        // Used to detect when the sensor value changes during the day loop.
        int check = state.sensor;
        int current = state.position;

        // Jumping the clock to evening makes the device track across the day while the loop below
        // samples it.
        Display("Setting clock to evening time\n");
        Thread.Sleep(500);

        // Set the clock to 20:00 - The sun almost set
        datetest = new DateTime(2020, 6, 1, 20, 0, 0);
        // Uses the same fixed date as the morning setting, with only the hour changed.
        Settime(datetest);

        // Expected sensor for the first step. Each change of sensor value is taken as one step and
        // raises the expectation by 18 tenths, so the tenth change expects -882 + 162 = -720
        // before it is raised.
        int expectp = -882;

        // Loop tracker to sunsets, when position is out of sensor, we should be done
        while (state.position < 900)
        {
            // Counts only changes of sensor value; repeated equal readings are not new steps.
            if (check != state.sensor)
            {
                check = state.sensor;
                // Deviation of the reading from the current expectation.
                int diff = Math.Abs(expectp - state.sensor);

                // Raised before the deviation is stored, so daycyclepos names the position
                // expected for the next step.
                expectp += 18;

                // Keeps the largest deviation and where it happened.
                if (diff > daycycle)
                {
                    daycycle = diff;
                    daycyclepos = expectp;
                }
            }
            Thread.Sleep(500);

        }

        // The loop ends only once the position reaches 900; it has no timeout and no demorunning
        // check.
        Display("Setting clock to nighttime\n");
        Thread.Sleep(500);

        // Set the clock to 01:00 - The sun should wait for the morning
        datetest = new DateTime(2020, 6, 1, 1, 0, 0);
        // Setting the clock to night time is followed by a 5 s wait and WaitRead for the device to
        // settle.
        Settime(datetest);
        Thread.Sleep(5000);
        WaitRead();

        // Speed 3 and power 45 weaken the drive so that mechanical friction shows up as position
        // error.
        Display("Test 3/3 - Friction test with low motor power\n");
        Display("Setting speed to 3\n");
        // Each setting is followed by a short pause before the next command.
        SendCommand(CommandByte.Speed, 3);
        Thread.Sleep(250);
        Display("Setting motor power to 45\n");
        // Power is restored to 120 after the friction moves.
        SendCommand(CommandByte.Power, 45);
        Thread.Sleep(250);

        // Now move around to test for mechanical friction
        int frictiontest = MoveWaitRead(-900);
        // Error is the distance of the sensor from the target after each move: -900, 0, +900, then
        // 0 again.
        int frictiontestposition = Math.Abs(-900 - state.sensor);

        // The largest error over the four moves becomes frictiontestposition.
        int f1 = MoveWaitRead(900);

        // The target here is noon, so the error is the absolute sensor value.
        int t = Math.Abs(0 - state.sensor);

        if (t > frictiontestposition)
            frictiontestposition = t;

        int f2 = MoveWaitRead(900);

        t = Math.Abs(900 - state.sensor);

        if (t > frictiontestposition)
            frictiontestposition = t;

        int f3 = MoveWaitRead(-900);

        t = Math.Abs(0 - state.sensor);

        if (t > frictiontestposition)
            frictiontestposition = t;

        // Restores the motor power before the results are shown.
        Display("Setting power to 120\n");
        SendCommand(CommandByte.Power, 120);
        Thread.Sleep(250);

        // The speed setting is left at 3 after the run.
        Display("Factory test run completed\n");
        Display("Sensor Morning: " + morning + ", Noon: " + onright + ", Evening: " + gr + ", Gap: " + correct + "\n");
        // Pass limits are in tenths: under 40 for the day cycle and under 50 for friction. Integer
        // division shows 37 as 3 degrees.
        Display("Day cycle: " + ((daycycle < 40) ? "OK" : "FAILED") + " (" + daycycle / 10 + " deg at position " + daycyclepos / 10 + ")\n");
        Display("Friction: " + ((frictiontestposition < 50) ? "OK" : "FAILED") + " (" + frictiontestposition / 10 + " deg)\n");
        // A gap of up to 35 tenths passes.
        Display("Sensor gap: " + ((correct <= 35) ? "OK" : "FAILED") + " (" + correct / 10 + " deg)\n");

        // Clears the run flag and restores the form's controls only on the path that reaches the
        // end.
        demorunning = false;
        Control.ToggleTesting(false);
    }

    /// <summary>
    /// Sensor calibration that checks demorunning after every move and returns quietly when it is
    /// cleared. It fails with a low beep if the noon gap exceeds 30 tenths. Otherwise it sends
    /// morning, evening and a gap capped at 30.
    /// </summary>
    private void DoTestRun()
    {
        // Each step is Move, Waitondriver and a 2 s sleep, the same as MoveWaitRead.
        Display("Calibrating position sensor\n");
        // A small move of 10 tenths first.
        Move(10);
        Waitondriver();
        Thread.Sleep(2000);

        // Returns without resetting the form when aborted; the aborting code clears demorunning
        // itself.
        if (!demorunning)
            return;

        // Let's go to noon plus minus a few degrees, and find the exact noon position by following the internal sensor
        GotoExactNoon();

        // The raw noon reading is only shown in the summary and never sent.
        int onright = CommunicationManager.state.rsensor;

        // Now check that the sensor gap is 0
        if (CommunicationManager.state.sensorgap != 0)
        {
            Display("Setting sensor gap to 0\n");
            SendCommand(CommandByte.SensorGap, 0);
        }

        // Turn right 10 degrees, and the sensor should follow
        Move(100);
        Waitondriver();
        Thread.Sleep(2000);

        if (!demorunning)
            return;

        // Move back the 10 degrees, so we are still exactly on noon
        Move(-100);
        Waitondriver();
        Thread.Sleep(2000);

        if (!demorunning)
            return;

        // Now the internal sensor can be saved as our new noon position
        int cal_eff = CommunicationManager.state.sensor;

        // If the new value is more than 3 degrees, something is wrong
        if (cal_eff > 30)
        {
            // The gap check failed, so the run ends here and no positions are sent.
            demorunning = false;
            Control.ToggleTesting(false);
            Console.Beep(300, 2000);
            Display("Sensor test aborted. Gap over 3 degrees.\n");
        }
        else
        {
            // Now move back to morning, this resets all gears, making sure we have zero backlash
            Move(-900);
            Waitondriver();
            Thread.Sleep(2000);

            if (!demorunning)
                return;

            // Backs off 5 degrees and returns so that the morning reading is taken after a
            // positive move.
            Move(-50);
            Waitondriver();
            Thread.Sleep(2000);

            if (!demorunning)
                return;


            // After this the sensor is read as the morning value.
            Move(50);
            Waitondriver();
            Thread.Sleep(2000);

            if (!demorunning)
                return;


            // Raw morning reading.
            int cal_left = CommunicationManager.state.rsensor;

            Display("Setting morning position to " + cal_left.ToString() + "\n");

            // Send new morning calibration setting to tracker
            SendCommand(CommandByte.PositionMorning, cal_left);
            Thread.Sleep(250);

            // Now we calibrate the east chain, move back to noon, then east again, to measure our moving interval
            Move(900);
            Waitondriver();
            Thread.Sleep(2000);


            if (!demorunning)
                return;

            Move(900);
            Waitondriver();
            Thread.Sleep(2000);

            if (!demorunning)
                return;

            // Raw evening reading, taken after two +90 degree moves.
            int cal_right = CommunicationManager.state.rsensor;
            Display("Setting evening position to " + cal_right.ToString() + "\n");

            // Send new evening calibration setting to tracker
            SendCommand(CommandByte.PositionEvening, cal_right);
            Thread.Sleep(250);

            // Calibrate mechanical and sensor fine tuning now, so we stop at the exact noon position
            Move(-900);
            Waitondriver();
            Thread.Sleep(2000);

            if (!demorunning)
                return;


            // 4 tenths or less counts as no gap, and nothing is sent.
            if (CommunicationManager.state.sensor <= 4)
            {
                Display("Sensor gap is close to 0 degrees (within 0.3 degrees)\n");
                cal_eff = 0;
            }
            else
            {
                // Gap taken from the sensor at noon.
                cal_eff = CommunicationManager.state.sensor;

                // Larger gaps are capped at 30 tenths before sending.
                if (cal_eff > 30)
                {
                    cal_eff = 30;
                }

                Display("Setting sensor gap " + cal_eff.ToString() + "\n");
                SendCommand(CommandByte.SensorGap, cal_eff);
            }



            // Clears the flag before the summary, and again below before the form is reset.
            demorunning = false;
            Display("Noon: " + onright.ToString() + ", Morning: " + cal_left.ToString() + ", Evening: " + cal_right.ToString() + ", Sensor gap: " + cal_eff.ToString() + "\n");
            Display("Sensor calibration completed\n");


            demorunning = false;
            Control.ToggleTesting(false);

            Console.Beep(400, 2000);
        }
    }

    /// <summary>
    /// Sends the Constants command and then blocks for 2 s.
    /// </summary>
    public void UpdateConstants()
    {
        SendCommand(CommandByte.Constants, 0);
        Thread.Sleep(2000);
    }

    /// <summary>
    /// Relative move in tenths of a degree; positive is clockwise in the Left/Right messages.
    /// </summary>
    public void Move(int deg)
    {
        SendCommand(CommandByte.MovePosition, deg);
    }

    /// <summary>
    /// Absolute move: 900 from a position of -300 sends 1200. Convert.ToInt16 throws
    /// OverflowException if the difference exceeds ±32767.
    /// </summary>
    public void Goto(int deg)
    {
        // Uses the state.position snapshot as it is at call time.
        Int16 degrees = System.Convert.ToInt16(deg - state.position);
        SendCommand(CommandByte.MovePosition, degrees);
    }

    /// <summary>
    /// Clears the report, writes the command in byte 1 and the argument as two bytes in bytes 2 and
    /// 3, sends, then waits 250 ms so that commands sent in a row are spaced out.
    /// </summary>
    public bool SendCommand(byte command, Int32 argument)
    {
        // Clearing here means callers never see argument bytes left over from the previous
        // command.
        Array.Clear(outputBuffer, 0, outputBuffer.Length - 1);
        outputBuffer[0] = 0;
        bool success = false;

        // The cast keeps only the low 16 bits in unchecked code, so 100000 is sent as -31072.
        byte[] b = BitConverter.GetBytes((Int16)argument);

        outputBuffer[1] = command;
        outputBuffer[2] = b[0];
        outputBuffer[3] = b[1];

        // The wait below runs even when Send fails.
        success = Send();

        // Every SendCommand blocks for this time, including those called on the form thread.
        Thread.Sleep(250);

        return success;
    }

    /// <summary>
    /// Blocks the calling thread until a move has started and finished. It waits up to 11 × 500 ms
    /// for state.running to become true, then up to 1000 one-second polls for it to turn false.
    /// </summary>
    public void Waitondriver()
    {
        // The condition count-- >= 0 passes for 10 down to 0, so there are 11 sleeps, about 5.5 s.
        int count = 10;

        // A move that starts and ends before the first poll sees it running is reported as a
        // stopped motor.
        while (!state.running && count-- >= 0)
        {
            Thread.Sleep(500);
        }
        
        // Logs and returns at once if no running state was seen.
        if (!state.running)
        {
            Display("Wait was called but motor is stopped\n");
        }
        else
        {
            // About 1000 s in all before the timeout message.
            for (var i = 0; i < 1000; i++)
            {
                Thread.Sleep(1000);
                if (!state.running)
                {
                    // Gives the sensor 2 s after the stop before the caller reads it.
                    Thread.Sleep(2000);
                    return;
                }
            }

            // Returns without stopping the motor after the timeout.
            Display("Waitondriver timeout reached\n");
        }
    }

    /// <summary>
    /// Creates a new USB device object, subscribes the form's handler to its events and looks for
    /// the device. It returns true only if the device is attached; silent hides exception messages.
    /// </summary>
    public bool OpenPort(bool silent)
    {
        try
        {
            // The parameter refers to a PID/VID pair on the device you connect to

            iUsb = new usbDemoDevice(1240, 61); // initialize the usb class with corresponding pid/vid pair
            // Every call creates a new device object with its own subscription, replacing iUsb.
            iUsb.usbEvent += new usbGenericHidCommunication.usbEventsHandler(Control.usbEvent_receiver); // register the usb event receiver
            // isDeviceAttached below reflects what this search found.
            iUsb.findTargetDevice(); // initialize the connection with the device

            // When the device is attached, workThread starts reading from it on its next 100 ms
            // tick.
            if (iUsb.isDeviceAttached)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            // With silent set, failures only show up in the false return value.
            if (!silent)
                Display(ex.Message + "\n", MessageType.Error);

            return false;
        }
    }

    public void ClosePort()
    {
    }

    /// <summary>
    /// Shows text in the normal color.
    /// </summary>
    [STAThread]
    public void Display(string msg)
    {
        // Same as the two-argument version with MessageType.Normal.
        Display(msg, MessageType.Normal);
    }

    /// <summary>
    /// Appends a time-stamped line to the form's text box in the color for its type. Invoke blocks
    /// the calling thread until the form thread has run the delegate; any failure, such as a closed
    /// form, is swallowed.
    /// </summary>
    [STAThread]
    public void Display(string msg, MessageType type)
    {
        try
        {
            // Callers on background threads wait here until the form thread is free.
            Control.iDisplay.Invoke(new EventHandler(delegate
            {
                // Resets the selection font so that the new text is not bold or italic.
                Control.iDisplay.SelectionFont = new Font(Control.iDisplay.SelectionFont, FontStyle.Regular);
                // Throws for a MessageType value above 4; the empty catch below swallows it.
                Control.iDisplay.SelectionColor = MessageColor[(int)type];
                // The time stamp is taken on the form thread when the delegate runs.
                msg = "[" + DateTime.Now.ToShortTimeString() + "] " + msg;
                Control.iDisplay.AppendText(msg);
                Control.iDisplay.ScrollToCaret();
            }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Poll loop started by the constructor; it never exits.
    /// </summary>
    public void workThread()
    {
        while (true)
        {
            // Checks every 100 ms, and only while a device is attached.
            System.Threading.Thread.Sleep(100);

            // Does nothing until OpenPort has set iUsb.
            if (iUsb != null && iUsb.isDeviceAttached)
            {
                try
                {
                    // Reads and handles at most one report per pass.
                    printReport();
                }
                catch
                {
                    // Any exception while handling a report, such as a bad number or a duplicate
                    // key, is logged, and the loop goes on with the next report.
                    Display("Thread restarted\n");
                }
            }
        }
    }

    /// <summary>
    /// Reads one report and acts on it according to its type byte. It returns false when nothing
    /// was read or the report is empty, and true otherwise.
    /// </summary>
    private bool printReport()
    {
        try
        {
            // A false result means no report was read, and nothing is handled.
            if (!iUsb.readSingleReportFromDevice(ref inputBuffer))
                return false;
        }
        catch
        {
            // After a read exception the method goes on with whatever inputBuffer held before.
            Display("Unparsable package received\n");
        }

        // Convert message
        string msg = System.Text.Encoding.ASCII.GetString(inputBuffer, 1, inputBuffer.Length - 1);

        // Was it an empty package? Don't log it...
        if (msg[0] == 0)
        {
            // A zero type byte marks an empty report, which is skipped.
            return false;
        }

        // Trim it
        try
        {
            // Drops the type character and cuts at the first NUL. With no NUL, IndexOf returns -1,
            // Substring throws, and msg keeps the type character at its front.
            msg = msg.Substring(1, msg.IndexOf('\0') - 1);
        }
        catch
        {

        }

        // First byte is the message type constant
        byte type = inputBuffer[1];

        // Punctuation types carry data or numbered replies; every other type is a one-letter
        // acknowledgement.
        switch (type)
        {
            // A '#' report is a date followed by key=value pairs after the first comma. A report
            // with no comma, a pair without '=', or a repeated key throws here and is caught by
            // workThread.
            case (byte)'#':
                // Parse constant variables response
                string date = msg.Substring(0, msg.IndexOf(','));
                // Everything after the first comma is the key=value list.
                string vars = msg.Substring(msg.IndexOf(',') + 1);

                // Keys come from the device; "date" is added last, so a device key named "date"
                // also throws.
                Dictionary<string, string> dict = new Dictionary<string, string>();
                // Pairs are split on commas.
                string[] p = vars.Split(new char[] { ',' });
                foreach (string pair in p)
                {
                    string[] kv = pair.Split(new char[] { '=' });
                    // Splits each pair at '='; kv[1] throws when there is none.
                    dict.Add(kv[0], kv[1]);
                }

                // The date text from before the first comma.
                dict.Add("date", date);

                // Invoke blocks the poll thread until the form has applied the values.
                Control.Invoke(new MethodInvoker(delegate
                {
                    Control.UpdateConstantFields(dict);
                }));
                break;

            // Free text from the device is shown as it is.
            case (byte)'!':
                Display("Message " + msg + "\n");
                break;

            // Same key=value parsing as '#' but with no leading date field.
            case (byte)'*':
                Dictionary<string, string> dict2 = new Dictionary<string, string>();

                // Same separators as '#'.
                string[] p2 = msg.Split(new char[] { ',' });

                foreach (string pair in p2)
                {
                    string[] kv = pair.Split(new char[] { '=' });
                    // Same exceptions as '#' for a missing '=' or a repeated key.
                    dict2.Add(kv[0], kv[1]);
                }

                Control.Invoke(new MethodInvoker(delegate
                {
                    Control.UpdateConstantFields(dict2);
                }));
                break;

            // GPS text: after showing it, the handler waits 1 s and then asks for the constants
            // again from this poll thread.
            case (byte)'$':
                Display("GPS: " + msg + "\n");
                // Blocks report polling for 1 s.
                Thread.Sleep(1000);
                // Set to 1 here and to -1 by reply 203.
                GPSFlag = 1;
                // Clears and writes outputBuffer from the poll thread.
                ProcessCommand(CommandType.Constants, null);

                break;

            // Numbered reply "num arg1 arg2 arg3", split on spaces. Values in tenths are shown
            // divided by 10: an arg1 of 125 shows as 12.5.
            case (byte)'@': // Reply message

                string arg1 = "";
                string arg2 = "";
                string arg3 = "";

                // Splitting on NUL as well means leftover terminators produce empty trailing
                // fields.
                string[] a = msg.Split(new char[] { ' ', '\0' });

                if (a.Length > 1)
                    arg1 = a[1];

                if (a.Length > 2)
                    arg2 = a[2];

                if (a.Length > 3)
                    arg3 = a[3];

                // A non-numeric code throws here, and workThread catches it.
                int num = Convert.ToInt32(a[0]);

                string description = "";

                // For code 301, arg2 selects the reason text; an unknown value leaves the text
                // empty.
                if (num == 301)
                {
                    // Int32.Parse throws if arg2 is missing or not a number.
                    switch (Int32.Parse(arg2))
                    {
                        case 0: description = "Service counter limit reached"; break;
                        case 1: description = "Driver failure"; break;
                        case 2: description = "Driver configuration failure"; break;
                        case 3: description = "Unable to reach noon position"; break;
                        case 4: description = "Unable to reach start position"; break;
                        case 5: description = "Position sensor disconnected"; break;
                        case 6: description = "Clock has stopped ticking"; break;
                        case 7: description = "Clock has invalid time/date"; break;
                        case 8: description = "Tracker has not rotated in 24 hours"; break;
                    }
                }

                // Codes appear in groups: 0–9 movement, 101–199 command results, 201–207 GPS and
                // location, 301–303 drive problems, 401–404 wind alarm and clock.
                switch (num)
                {
                    case 0:Display("Tracker started\n");break;
                    case 1: Display("Moving counter-clockwise to noon position\n");break;
                    case 2: Display("Moving clockwise to noon position\n"); break;
                    case 3: Display("Adjusting counter-clockwise\n");break;
                    case 4: Display("Movement request too small (less than 1 degree)\n");break;
                    // arg2 is the move and arg1 the target, both in tenths.
                    case 5:Display("Moving " + (Int32.Parse(arg2) / 10.0).ToString("N1") + " degrees to position " + (Int32.Parse(arg1) / 10.0).ToString("N1") + "\n");break;
                    case 6:Display("Moving " + (Int32.Parse(arg1) / 10.0).ToString() + " degrees to next position " + (Int32.Parse(arg2) / 10.0).ToString("N1") + " degrees\n");break;
                    // Codes 7 and 8 carry the sensor in tenths (arg1), the raw sensor (arg2) and
                    // the position (arg3).
                    case 7: Display("Movement completed (recalibrating, sensor: " + (Int32.Parse(arg1) / 10.0).ToString("N1") +" (" + arg2 + ")" + ", position: " + (Int32.Parse(arg3) / 10.0).ToString("N1") + ")\n"); break;
                    case 8: Display("Movement completed (sensor: " + (Int32.Parse(arg1) / 10.0).ToString("N1") + " (" + arg2 + ")" + ", position: " + (Int32.Parse(arg3) / 10.0).ToString("N1") + ")\n"); break;
                    case 9: Display("Movement completed (sensor: " + (Int32.Parse(arg1) / 10.0).ToString("N1") + ", position: " + (Int32.Parse(arg2) / 10.0).ToString("N1") + ")\n"); break;
                    case 101: Display("Wind alarm changed from " + arg1 + "m/s to " + arg2 + "m/s\n");break;
                    case 102: Display("Latitude changed from " + arg1 + " to " + arg2 + "\n"); break;
                    case 103: Display("Longitude changed from " + arg1 + " to " + arg2 + "\n"); break;
                    case 104: Display("Stopped\n");break;
                    case 105: Display("Resumed\n");break;
                    case 106: Display("Restarting\n");break;
                    case 107: Display("Bootload mode\n"); break;
                    case 199: Display("Unknown command\n"); break;
                    case 201:Display("GPS syncing...\n");break;
                    case 202: Display("Unable to detect GPS module\n");break;
                    case 203: Display("GPS sync failed. No satelite fix\n"); GPSFlag = -1; break;
                    case 204: Display("GPS sync done\n"); break;
                    case 205: Display("Interrupted\n");break;
                    case 206: Display("Latitude updated\n");break;
                    case 207: Display("Longitude updated\n");break;
                    // arg1 plus one gives the minutes shown, so 4 shows as 5.
                    case 301:Display("Unable to rotate. " + description + ". Retrying in " + (Int32.Parse(arg1) + 1).ToString() + " minutes.\n");break;
                    case 302:Display("Driver busy. Will stop and retry in 10 seconds...\n");break;
                    case 303:Display("Sending max pulses\n");break;
                    case 401:Display("Wind alarm confirmed. Turning away from the wind\n");break;
                    case 402:Display("Wind alarm! Checking to confirm\n");break;
                    // arg2 is in seconds and is shown as whole minutes plus one: 150 gives 150 /
                    // 60 + 1 = 3.
                    case 403:Display("Wind alarm! Wind speed is " + arg1 + "m/s." + ((arg2 != "0") ? " Delayed for " + (Int16.Parse(arg2)/60+1).ToString() + " minutes" : "") + "\n");break;
                    case 404:Display("Clock reset detected. Restarting...\n");break;
                
                    default:Display("Unknown message: " + num.ToString() + "\n");break;
                }


                break;

            // Single-letter acknowledgements; most of them trigger a fresh Constants request.
            default:
                {

                    // Set when the acknowledged change should be read back from the device.
                    bool constantsupdated = false;

                    // Letters are matched exactly, so case matters.
                    switch (type)
                    {
                        case (byte)'v': Display("Device has entered bootload mode\n"); break;
                        // 'u' is accepted and shows nothing.
                        case (byte)'u': break;
                        case (byte)'t': Display("Device has updated date and time\n"); constantsupdated = true; ; break;
                        case (byte)'g': Display("Device is GPS synchronizing\n"); break;
                        case (byte)'b': Display("Device has updated latitude\n"); constantsupdated = true; ; break;
                        case (byte)'c': Display("Device has updated longitude\n"); constantsupdated = true; ; break;
                        // 'm' refreshes the constants without showing a message.
                        case (byte)'m': constantsupdated = true; break;
                        case (byte)'r': Display("Device is restarting\n"); constantsupdated = true; ; break;
                        case (byte)'q': Display("Device is resuming\n"); constantsupdated = true; ; break;
                        case (byte)'s': Display("Device has stopped\n"); constantsupdated = true; ; break;
                        case (byte)'a': Display("Device has updated wind alarm\n"); constantsupdated = true; ; break;
                        case (byte)'d': Display("Device has updated moving interval\n"); constantsupdated = true; ; break;
                        case (byte)'e': Display("Device has updated position noon\n"); constantsupdated = true; ; break;
                        case (byte)'f': Display("Device has updated position morning\n"); constantsupdated = true; ; break;
                        case (byte)'h': Display("Device has updated position evening\n"); constantsupdated = true; ; break;
                        case (byte)'k': Display("Device has updated motor power\n"); constantsupdated = true; ; break;
                        case (byte)'l': Display("Device has updated motor speed\n"); constantsupdated = true; ; break;
                        case (byte)'j': Display("Device has updated gear ratio\n"); constantsupdated = true; ; break;
                        case (byte)'<': Display("Device has updated sensor margin\n"); constantsupdated = true; ; break;
                        case (byte)'z': Display("Device has updated sensor gap\n"); constantsupdated = true; ; break;
                        case (byte)'x': Display("Device has updated service time\n"); constantsupdated = true; ; break;
                        case (byte)'y': Display("Device has updated service count\n"); constantsupdated = true; ; break;
                        // Unknown types are shown with the type character and the text.
                        default:
                            // The type character is prepended again, since msg no longer starts
                            // with it after trimming.
                            Display(((char)type).ToString() + msg + "\n");
                            break;
                    }

                    // Sends Constants from the poll thread, which clears and overwrites
                    // outputBuffer.
                    if (constantsupdated)
                        ProcessCommand(CommandType.Constants, null);
                    break;
                }
        }

        // Reached for every type once a non-empty report has been handled.
        return true;
    }
}
