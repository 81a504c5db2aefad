/*
 * Builds a Windows Forms window with a left column of status labels, command buttons and value
 * boxes, and a read-only text box filling the right side. Each button press goes to the
 * CommunicationManager as a command type, with the text of its field if it has one.
 * UpdateConstantFields takes a dictionary of tracker values and writes it, by reflection, into the
 * static fields of CommunicationManager.state. It then refills the matching boxes, rebuilds the
 * status line, and saves a new latitude or longitude to the settings file. A one-second timer
 * shows the solar time and sun azimuth worked out by the manager. The layout relies on call order,
 * because x and y are a shared cursor: labels come first, and each field is added before its
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

public class CyreZa : Form
{
    public RichTextBox iDisplay = new RichTextBox();
    /// <summary>
    /// Created in the constructor with this form passed in, and given its settings from the file
    /// right after.
    /// </summary>
    public CommunicationManager manager;

    private Label connectionLabel, clockLabel, statusLabel, solarLabel;
    private Button testRunButton, demoRunButton;
    private Timer solarTimer = new Timer();
    /// <summary>
    /// Maps a value key to its text box. Only fields added with a non-null key are stored here, and
    /// Dictionary.Add throws if the same key is added twice.
    /// </summary>
    private Dictionary<string, TextBox> fields = new Dictionary<string, TextBox>();
    /// <summary>
    /// Keys whose raw values count tenths: a raw 25 is shown as 2.5.
    /// </summary>
    private string[] tenths = { "interval", "sensormargin", "sensorgap" };
    /// <summary>
    /// Each name must be a static field of CommunicationManager.state, because UpdateConstantFields
    /// reads these by reflection to build the status line.
    /// </summary>
    private string[] flags = { "running", "stopped", "servicemode", "alarm_active", "daytime", "gps_sync_active", "gps_sync_failed", "unable_to_move" };
    private int x = 490, y = -12; // where the next control goes; the first button finds its row full

    public CyreZa()
    {
        Text = "Cyreza Communicator";
        ClientSize = new Size(1000, 650);

        // Each label moves y down 22, so the four labels land at y 10, 32, 54 and 76.
        connectionLabel = AddLabel("connectionLabel");
        clockLabel = AddLabel("clockLabel");
        statusLabel = AddLabel("statusLabel");
        solarLabel = AddLabel("solarLabel");

        // Buttons fill rows of three, with x at 10, 165 and 320. A fourth at 475 would end past
        // 490, so it wraps to a new row 28 lower.
        AddButton("stopButton", "Stop", CommandType.Stop, null);
        AddButton("resumeButton", "Resume", CommandType.Resume, null);
        AddButton("restartButton", "Restart", CommandType.Restart, null);
        AddButton("bootloadButton", "Bootload", CommandType.Bootload, null);
        AddButton("constantsButton", "Read constants", CommandType.Constants, null);
        AddButton("dateTimeButton", "Set date and time", CommandType.DateTime, null);
        AddButton("gpsSyncButton", "GPS sync", CommandType.GPSsync, null);
        testRunButton = AddButton("testRunButton", "Test run", CommandType.TestRun, null);
        demoRunButton = AddButton("demoRunButton", "Demo run", CommandType.DemoRun, null);

        // Left and Right share this box and send its text as the degrees. Like the Go to box it
        // has no key, so tracker values never fill it.
        TextBox movementField = AddField("movementField", null);
        AddButton("leftButton", "Left (degrees)", CommandType.Left, movementField);
        AddButton("rightButton", "Right (degrees)", CommandType.Right, movementField);
        AddButton("gotoButton", "Go to (degrees)", CommandType.Goto, AddField("gotoField", null));
        AddButton("latitudeButton", "Latitude (degrees)", CommandType.Latitude, AddField("latitudeField", "latitude"));
        AddButton("longitudeButton", "Longitude (degrees)", CommandType.Longitude, AddField("longitudeField", "longitude"));
        AddButton("windAlarmButton", "Wind alarm (m/s)", CommandType.WindAlarm, AddField("windAlarmField", "alarm"));
        AddButton("movingIntervalButton", "Moving interval (degrees)", CommandType.MovingInterval, AddField("movingIntervalField", "interval"));
        AddButton("powerButton", "Motor power", CommandType.Power, AddField("powerField", "power"));
        AddButton("speedButton", "Motor speed", CommandType.Speed, AddField("speedField", "speed"));
        AddButton("ratioButton", "Gear ratio", CommandType.Ratio, AddField("ratioField", "gearratio"));
        AddButton("positionNoonButton", "Position noon", CommandType.PositionNoon, AddField("positionNoonField", "noon"));
        AddButton("positionMorningButton", "Position morning", CommandType.PositionMorning, AddField("positionMorningField", "morning"));
        AddButton("positionEveningButton", "Position evening", CommandType.PositionEvening, AddField("positionEveningField", "evening"));
        AddButton("sensorMarginButton", "Sensor margin (degrees)", CommandType.SensorMargin, AddField("sensorMarginField", "sensormargin"));
        AddButton("sensorGapButton", "Sensor gap (degrees)", CommandType.SensorGap, AddField("sensorGapField", "sensorgap"));
        AddButton("serviceTimeoutButton", "Service timeout (min)", CommandType.ServiceTimeout, AddField("serviceTimeoutField", "servicetime"));
        AddButton("serviceCountButton", "Service count", CommandType.ServiceCount, AddField("serviceCountField", "servicecount"));

        iDisplay.Name = "iDisplay";
        iDisplay.ReadOnly = true;
        iDisplay.Location = new Point(500, 10);
        iDisplay.Size = new Size(490, 630);
        iDisplay.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(iDisplay);

        // The manager and its settings must exist before the timer's first tick, which asks the
        // manager for solar time and azimuth.
        manager = new CommunicationManager(this);
        manager.settings = (Settings)Serializer.GetFromFile() ?? new Settings();

        // The port is opened only once the window is shown, after every control has been made.
        Shown += delegate { manager.OpenPort(false); };

        // The solar clock, which the date and time command sends, runs on this timer
        solarTimer.Interval = 1000;
        solarTimer.Tick += delegate
        {
            solarLabel.Text = "Solar time " + manager.SolarTime().ToString("HH:mm:ss") + ", sun azimuth " + manager.CalcAzimut().ToString("N1") + " degrees";
        };
        solarTimer.Start();
    }

    private Label AddLabel(string name)
    {
        // The compound assignment moves the shared cursor down before the label is placed.
        Label label = new Label { Name = name, Location = new Point(10, y += 22), Size = new Size(480, 20) };
        Controls.Add(label);
        return label;
    }

    // A field starts a new row; its buttons follow it
    private TextBox AddField(string name, string key)
    {
        // The box sits 2 pixels below its row's buttons. Afterwards x is 95, so its buttons follow
        // at 95 and then 250.
        x = 10;
        y += 28;
        TextBox field = new TextBox { Name = name, Location = new Point(x, y + 2), Width = 80 };
        Controls.Add(field);
        if (key != null)
            fields.Add(key, field);
        x += 85;
        return field;
    }

    // The button sends its command with the field's text, or with none when it has no field
    private Button AddButton(string name, string text, CommandType type, TextBox field)
    {
        if (x + 150 > 490)
        {
            x = 10;
            y += 28;
        }

        Button button = new Button { Name = name, Text = text, Location = new Point(x, y), Size = new Size(150, 25) };
        // The handler reads field.Text when the button is clicked, not when it is made, so the
        // current contents are sent.
        button.Click += delegate { manager.ProcessCommand(type, (field == null) ? null : new string[] { field.Text }); };
        Controls.Add(button);
        x += 155;
        return button;
    }

    public void usbEvent_receiver(object sender, EventArgs e)
    {
        connectionLabel.Text = manager.iUsb.isDeviceAttached ? "Tracker connected" : "Tracker not found";

        // Constants are requested as soon as the device is attached.
        if (manager.iUsb.isDeviceAttached)
            manager.ProcessCommand(CommandType.Constants, null);
    }

    public void UpdateConstantFields(Dictionary<string, string> dict)
    {
        foreach (KeyValuePair<string, string> kv in dict)
        {
            // Only public static fields of state match here. Keys without a matching field are
            // skipped, but they can still fill a text box below.
            FieldInfo field = typeof(CommunicationManager.state).GetField(kv.Key);
            if (field != null)
                field.SetValue(null, (field.FieldType == typeof(bool)) ? (object)(kv.Value == "1") : Convert.ChangeType(kv.Value, field.FieldType, CultureInfo.InvariantCulture));

            if (fields.TryGetValue(kv.Key, out TextBox box))
                box.Text = (Array.IndexOf(tenths, kv.Key) < 0) ? kv.Value : (int.Parse(kv.Value) / 10.0).ToString(CultureInfo.InvariantCulture);
        }

        if (dict.TryGetValue("date", out string date))
            clockLabel.Text = "Tracker clock " + date;

        // Position and sensor also count tenths: a raw position of 1234 shows as 123.4.
        string status = "Position " + (CommunicationManager.state.position / 10.0).ToString("N1") + ", sensor " + (CommunicationManager.state.sensor / 10.0).ToString("N1") + " (" + CommunicationManager.state.rsensor + ")";
        foreach (string flag in flags)
        {
            // A true bool converts to 1, so both bool flags and integer flags set to 1 are listed.
            if (Convert.ToInt32(typeof(CommunicationManager.state).GetField(flag).GetValue(null)) == 1)
                status += ", " + flag;
        }
        statusLabel.Text = status;

        // The tracker's place drives the solar clock, and is kept for the next start
        if (dict.TryGetValue("latitude", out string latitude))
            manager.settings.latitude = double.Parse(latitude, CultureInfo.InvariantCulture);
        if (dict.TryGetValue("longitude", out string longitude))
            manager.settings.longitude = double.Parse(longitude, CultureInfo.InvariantCulture);
        // TryGetValue leaves a missing key's out string null, so the file is written only when the
        // dictionary held a latitude or a longitude.
        if (latitude != null || longitude != null)
            Serializer.SaveToFile(manager.settings);
    }

    public void ToggleTesting(bool testing)
    {
        // When called off the UI thread, it runs itself again on the UI thread through Invoke,
        // which waits for that run, and then returns.
        if (InvokeRequired)
        {
            Invoke(new MethodInvoker(() => ToggleTesting(testing)));
            return;
        }

        // While a test runs, the test button reads Abort and the demo button is disabled.
        testRunButton.Text = testing ? "Abort" : "Test run";
        demoRunButton.Enabled = !testing;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The manager's USB thread is aborted before the base class does its own close handling.
        manager.usbthread.Abort();
        base.OnFormClosed(e);
    }
}
