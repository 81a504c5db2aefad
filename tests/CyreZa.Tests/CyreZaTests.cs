/*
 * These xUnit tests drive one running CyreZa window from the test thread. WindowFixture starts it
 * on its own STA thread and waits until it is shown. Each test reads controls by name and clicks
 * buttons through Invoke. It then polls either the log text added since the test began or the
 * static CommunicationManager.state until the expected change shows up or a timeout fails the
 * test. Every test works on the same window and state. So tests that move the tracker first go to
 * a known position, and a test that swaps the USB object puts it back.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// CommunicationManager.Control and state are static: all tests share one window, closed at the end so that
// usbthread ends and the test host exits
public class WindowFixture : IDisposable
{
    /// <summary>
    /// Set on the UI thread before Shown fires. The constructor waits for Shown, so tests never see
    /// it null.
    /// </summary>
    public CyreZa Window;

    public WindowFixture()
    {
        ManualResetEvent shown = new ManualResetEvent(false);
        // Windows Forms needs a single-threaded apartment, so the form gets its own STA thread
        // rather than an xUnit worker thread.
        Thread ui = new Thread(() =>
        {
            Window = new CyreZa();
            Window.Shown += delegate { shown.Set(); };
            Application.Run(Window);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Blocks until the form is shown. By then its handle exists, which every later Invoke
        // needs.
        shown.WaitOne();
    }

    public void Dispose()
    {
        // Close runs on the UI thread. Closing the main form returns Application.Run, so the ui
        // thread ends.
        Window.Invoke(new MethodInvoker(Window.Close));
    }
}

/// <summary>
/// Every class in the "Window" collection shares one WindowFixture. xUnit runs the tests of one
/// collection one after another, not in parallel.
/// </summary>
[CollectionDefinition("Window")]
public class WindowCollection : ICollectionFixture<WindowFixture>
{
}

[Collection("Window")]
public class CyreZaTests
{
    private readonly CyreZa window;
    private readonly int logStart;

    public CyreZaTests(WindowFixture fixture)
    {
        window = fixture.Window;
        // xUnit builds a new instance for each test, so logStart is the log length at the start of
        // that test.
        logStart = Read("iDisplay").Length;
    }

    private Control Find(string name)
    {
        // Searches nested controls too. Indexing [0] throws if no control has that name.
        return window.Controls.Find(name, true)[0];
    }

    private T Read<T>(Func<T> read)
    {
        // Runs the delegate on the UI thread and returns its boxed result, cast back to T.
        return (T)window.Invoke(read);
    }

    private string Read(string name)
    {
        return Read(() => Find(name).Text);
    }

    private void Click(string button, string field = null, string text = null)
    {
        // Text and click go in one Invoke, so the click handler already sees the new field text.
        window.Invoke(new MethodInvoker(() =>
        {
            if (field != null)
                Find(field).Text = text;
            ((Button)Find(button)).PerformClick();
        }));
    }

    /// <summary>
    /// Polls every 100 ms. With the default 30 seconds that is about 300 checks before the assert
    /// fails.
    /// </summary>
    private static void WaitFor(Func<bool> done, int seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "Timed out");
            Thread.Sleep(100);
        }
    }

    private void WaitForLog(string text, int seconds = 30)
    {
        // Only text added after logStart counts, so a message logged by an earlier test cannot
        // satisfy the wait.
        WaitFor(() => Read("iDisplay").Substring(logStart).Contains(text), seconds);
    }

    private static void WaitForPosition(int position)
    {
        // Waits for the move to end as well as for the position, so the next command does not
        // start during a move.
        WaitFor(() => CommunicationManager.state.position == position && !CommunicationManager.state.running);
    }

    /// <summary>
    /// The field takes degrees and the state holds tenths: "-30.5" gives -305.
    /// </summary>
    private void GoTo(string degrees, int position)
    {
        Click("gotoButton", "gotoField", degrees);
        WaitForPosition(position);
    }

    [Fact]
    public void StartFindsTrackerReadsConstantsAndShowsSolarClock()
    {
        WaitFor(() => Read("solarLabel").StartsWith("Solar time"));
        Assert.Equal("Tracker connected", Read("connectionLabel"));
        // 3000 is the gear ratio the tracker reports at start.
        Assert.Equal("3000", Read("ratioField"));
        Assert.Equal("5", Read("movingIntervalField"));
        Assert.StartsWith("Tracker clock ", Read("clockLabel"));
    }

    [Fact]
    public void ReadConstantsFillsFieldsAndClock()
    {
        // Clearing first makes the wait prove a fresh read rather than values left from startup.
        window.Invoke(new MethodInvoker(() => Find("ratioField").Text = Find("clockLabel").Text = ""));
        Click("constantsButton");
        WaitFor(() => Read("ratioField") == "3000");
        Assert.StartsWith("Tracker clock ", Read("clockLabel"));
    }

    [Fact]
    public void MovesRightThenLeftAndRejectsOutOfRangeMovement()
    {
        // A right turn of 20 degrees from 0 gives 200 tenths. A left turn of 12.5 degrees then
        // gives 200 - 125 = 75.
        GoTo("0", 0);
        Click("rightButton", "movementField", "20");
        WaitForPosition(200);
        WaitForLog("Movement completed");
        Click("leftButton", "movementField", "12.5");
        WaitForPosition(75);

        // 180.1 degrees is refused before anything is sent.
        Click("leftButton", "movementField", "180.1");
        WaitForLog("Check movement field");
    }

    [Fact]
    public void GoesToPositionAndAdjustsToExactNoonWhenAlreadyThere()
    {
        GoTo("-30.5", -305);
        WaitForLog("Movement completed");

        foreach (string text in new[] { "abc", "5000" })
        {
            Click("gotoButton", "gotoField", text);
            // Checked right after the click with no wait, so the refusal must be logged within the
            // click handler.
            Assert.EndsWith("Check goto field. Valid range is -90.0 to +90.0 degrees", Read("iDisplay").TrimEnd());
        }

        // A second goto to the position already reached is expected to start the exact-noon
        // adjustment. That run may take up to 120 seconds.
        Click("gotoButton", "gotoField", "-30.5");
        WaitForLog("Moving to exact noon position");
        WaitForLog("Exact noon position reached", 120);
        Assert.InRange(CommunicationManager.state.sensor, 0, 3);
    }

    [Fact]
    public void StopsAndResumes()
    {
        Click("stopButton");
        WaitForLog("Device has stopped");
        // The stopped flag is polled separately, as it can change after the log line appears.
        WaitFor(() => CommunicationManager.state.stopped);
        Click("resumeButton");
        WaitForLog("Device is resuming");
        WaitFor(() => !CommunicationManager.state.stopped);
    }

    [Fact]
    public void WarnsWhenTrackerIsUnplugged()
    {
        // Swaps in a device built with ids 0 and 0 for the one in use. finally restores it, so
        // later tests keep a working connection.
        usbDemoDevice usb = window.manager.iUsb;
        window.manager.iUsb = new usbDemoDevice(0, 0);
        try
        {
            foreach (string button in new[] { "stopButton", "bootloadButton", "constantsButton" })
            {
                Click(button);
                Assert.EndsWith("Unable to send command, please check USB connection", Read("iDisplay").TrimEnd());
            }
        }
        finally
        {
            window.manager.iUsb = usb;
        }
    }

    [Fact]
    public void Restarts()
    {
        Click("restartButton");
        WaitForLog("Restarting device");
        WaitForLog("Tracker started");
    }

    [Fact]
    public void SwitchesToBootload()
    {
        Click("bootloadButton");
        WaitForLog("Device has entered bootload mode");
    }

    [Fact]
    public void SetsTrackerClockToSolarTime()
    {
        // Solar time is taken before the click. The new tracker clock must then lie within 10
        // seconds of it.
        DateTime solar = window.manager.solar;
        Click("dateTimeButton");
        WaitForLog("Device has updated date and time");
        // Substring(14) skips the 14 characters of "Tracker clock ".
        WaitFor(() => Math.Abs((DateTime.ParseExact(Read("clockLabel").Substring(14), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) - solar).TotalSeconds) < 10);
    }

    [Fact]
    public void SynchronizesWithGps()
    {
        Click("gpsSyncButton");
        WaitForLog("GPS: lat");
        WaitForLog("GPS sync done");
    }

    [Fact]
    public void SetsLatitudeAndKeepsItForTheNextStart()
    {
        // An empty latitude is refused.
        Click("latitudeButton", "latitudeField", "");
        WaitForLog("Check latitude field");

        Click("latitudeButton", "latitudeField", "51.25");
        WaitForLog("Latitude changed from");
        // After the reply the field shows three decimals: "51.25" becomes "51.250".
        WaitFor(() => Read("latitudeField") == "51.250");
        // Reads the saved settings file, which the next start loads.
        Assert.Equal(51.25, ((Settings)Serializer.GetFromFile()).latitude);
    }

    [Fact]
    public void SetsSensorMarginInTenthsAndChecksItsRange()
    {
        // A negative margin is refused. The accepted 2.5 is sent as 25 tenths.
        Click("sensorMarginButton", "sensorMarginField", "-1");
        WaitForLog("Check sensor margin field");

        Click("sensorMarginButton", "sensorMarginField", "2.5");
        WaitForLog("Device has updated sensor margin");
        WaitFor(() => CommunicationManager.state.sensormargin == 25);
        Assert.Equal("2.5", Read("sensorMarginField"));
    }

    [Fact]
    public void SensorCalibrationRunCompletes()
    {
        Click("testRunButton");
        Assert.Equal("Abort", Read("testRunButton"));
        // The calibration run may take up to ten minutes.
        WaitForLog("Sensor calibration completed", 600);
        WaitFor(() => Read("testRunButton") == "Test run");
    }

    [Fact]
    public void FactoryTestRunCompletes()
    {
        GoTo("0", 0);

        // Started as ProcessCommand starts it when Ctrl is held
        window.ToggleTesting(true);
        // Sets a private field and calls a private method by name. If either name is not found,
        // GetField or GetMethod returns null and the call throws.
        typeof(CommunicationManager).GetField("demorunning", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window.manager, true);
        typeof(CommunicationManager).GetMethod("DoFullTestRun", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window.manager, null);

        WaitForLog("Factory test run completed");
        Assert.Equal("Test run", Read("testRunButton"));
    }

    [Fact]
    public void DemoRunStartsAndAborts()
    {
        Click("demoRunButton");
        WaitForLog("Demo run initiated");
        Assert.Equal("Abort", Read("testRunButton"));
        // The demo button stays disabled while a run is under way and is enabled again after the
        // abort.
        Assert.False(Read(() => Find("demoRunButton").Enabled));
        WaitForLog("Run 0, Sensor value is");

        Click("testRunButton");
        WaitForLog("Aborting test run");
        Assert.Equal("Test run", Read("testRunButton"));
        Assert.True(Read(() => Find("demoRunButton").Enabled));
    }

    [Fact]
    public void SolarTimeRunsFourMinutesADegreeEastOfUtc()
    {
        window.Invoke(new MethodInvoker(() =>
        {
            double longitude = window.manager.settings.longitude;
            window.manager.settings.longitude = 15;
            // At 15 degrees east solar time runs 15 × 4 = 60 minutes ahead of UTC. The 17-minute
            // margin covers the equation of time, which stays within about a quarter of an hour.
            Assert.InRange((window.manager.SolarTime() - DateTime.UtcNow).TotalMinutes, 60 - 17, 60 + 17);
            window.manager.settings.longitude = double.NaN;
            // A NaN longitude yields DateTime.MinValue. The saved longitude is then restored.
            Assert.Equal(DateTime.MinValue, window.manager.SolarTime());
            window.manager.settings.longitude = longitude;
        }));
    }

    [Fact]
    public void SunAzimuthIsEastBeforeSolarNoonAndWestAfter()
    {
        window.Invoke(new MethodInvoker(() =>
        {
            // 10:00 and 14:00 solar time lie two hours either side of noon. A negative azimuth
            // means east and a positive one west.
            window.manager.solar = new DateTime(2026, 6, 21, 10, 0, 0);
            Assert.True(window.manager.CalcAzimut() < 0);
            window.manager.solar = new DateTime(2026, 6, 21, 14, 0, 0);
            Assert.True(window.manager.CalcAzimut() > 0);
        }));
    }
}
