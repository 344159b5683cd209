/*
 * Exercises the VALVORIX Camera as a client would, through its properties, its methods and the
 * windows it opens. xUnit builds a new CameraTests for each test, so the constructor rewrites
 * every profile setting and resets the Common flags, and Dispose disconnects. Save and Saved reach
 * the same registry profile the driver uses. Frame sets binning and subframe, starts an exposure
 * and reads the image. Modal windows block the test thread, so Answer clicks them from a second
 * thread through Invoke.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ASCOM.Helper;
using ASCOM.Interface;
using ASCOM.VALVORIX;
using Xunit;

// The driver's state in Common is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each job through Camera as a client calls it, with the camera stand-in of stubs/native, whose
/// sensor pixel at column c, row r reads 2c + 8r.
/// </summary>
public class CameraTests : IDisposable
{
    /// <summary>
    /// RegisterThenUnregister reads the driver's description back from this key after
    /// RegisterASCOM, which shows that the driver stores its settings under the same id.
    /// </summary>
    const string Id = "ASCOM.VALVORIX.Camera";
    Camera camera = new Camera();

    /// <summary>
    /// Profile values stay in the registry across tests and runs, so each one a test may change is
    /// reset before the test.
    /// </summary>
    public CameraTests()
    {
        Save("Gain", "20");
        Save("Offset", "120");
        Save("TECProtect", "false");
        Save("CLAMP", "false");
        Save("ReadoutSpeed", "0");
        Save("EffectiveAreaOnly", "false");
        Save("ShowProgressBar", "false");
        Save("LimitBIN", "false");
        Save("SubFrameToFocusMode", "false");
        // Common's static fields outlive any Camera, so a previous test's focus mode or pending
        // save would otherwise carry over.
        Common.isFocusMode = false;
        Common.FastSettingChanged = false;
    }

    public void Dispose()
    {
        // Disconnecting also closes the FastSetting window, which ConnectWritesDefaults… shows
        // with FastSetting() turning null.
        camera.Connected = false;
    }

    static void Save(string name, string value)
    {
        new Profile { DeviceTypeV = "Camera" }.WriteValue(Id, name, value, "");
    }

    static string Saved(string name)
    {
        return new Profile { DeviceTypeV = "Camera" }.GetValue(Id, name, "");
    }

    // Mean of the b x b block of sensor pixels that binned pixel (x, y) covers.
    static int Binned(int x, int y, int b)
    {
        // The block covers columns bx to bx+b-1 and rows by to by+b-1, so its mean is
        // 2(bx+(b-1)/2)+8(by+(b-1)/2) = 2bx+8by+5(b-1). Example: b=2, (7,5) covers columns 14–15
        // and rows 10–11; 2·14.5+8·10.5 = 113 = 28+80+5.
        return 2 * b * x + 8 * b * y + 5 * (b - 1);
    }

    // What the camera stand-in's guide port last received.
    [DllImport("bioCCDDLL.dll")]
    static extern byte guiderLastCommand();

    static Focus FastSetting()
    {
        // Gives null when no FastSetting window is visible, and throws if more than one is.
        return Application.OpenForms.OfType<Focus>().SingleOrDefault(f => f.Visible);
    }

    // Waits on another thread for a window that `which` picks and works it as a user would, on
    // the window's own thread.
    static Thread Answer(Func<Form, bool> which, Action<Form> act)
    {
        Thread t = new Thread(() =>
        {
            Form f = null;
            // Polls every 20 ms for up to 500 tries, about 10 s. If no window appears, the thread
            // ends without acting.
            for (int i = 0; i < 500 && f == null; i++, Thread.Sleep(20))
                f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && which(x));
            // The test thread is sitting in the window's modal loop, which pumps messages, so the
            // Invoke runs there and a click closes the window.
            if (f != null) f.Invoke(new Action(() => act(f)));
        });
        t.Start();
        return t;
    }

    static Thread AnswerMessageBox()
    {
        // Matches message boxes by their class name and clicks the first button among their
        // controls.
        return Answer(f => f.GetType().Name == "MessageBoxForm", f => f.Controls.OfType<Button>().First().PerformClick());
    }

    int[,] Frame(short bin, int startX, int startY, int numX, int numY)
    {
        camera.BinX = bin;
        camera.BinY = bin;
        camera.StartX = startX;
        camera.StartY = startY;
        camera.NumX = numX;
        camera.NumY = numY;
        // ImageArray is read right after StartExposure, so these tests rely on that getter waiting
        // for the exposure to finish.
        camera.StartExposure(0.1, true);
        return (int[,])camera.ImageArray;
    }

    [Fact]
    public void RegisterThenUnregister()
    {
        Camera.RegisterASCOM(typeof(Camera));
        Assert.Equal("VALVORIX-ValtaNor", Saved(""));
        Camera.UnregisterASCOM(typeof(Camera));
        // Unregistering deletes the driver's whole key, so both the description and the settings
        // read back as "".
        Assert.Equal("", Saved(""));
        Assert.Equal("", Saved("Gain"));
    }

    [Fact]
    public void SetupDialogShowsAndSavesSettings()
    {
        // These are saved before connecting so that the connect loads them. ReadoutSpeed 2 shows
        // as the slow radio button.
        Save("Gain", "33");
        Save("ReadoutSpeed", "2");
        camera.Connected = true;
        string shown = "";
        Thread user = Answer(f => f is SetupDialogForm, f =>
        {
            SetupDialogForm d = (SetupDialogForm)f;
            // The expected string reads: label1 text, bar 33, label 33, slow speed checked, and
            // effective-area box disabled; after the bar is set to 40, the label shows 40 through
            // ValueChanged.
            shown = d.label1.Text + " " + d.trackBarGain.Value + " " + d.labelGainNum.Text + " " + d.radioButtonSlowSpeed.Checked + " " + d.checkBoxOnly.Enabled;
            d.trackBarGain.Value = 40;
            shown += " " + d.labelGainNum.Text;
            d.checkBoxTEC.Checked = true;
            d.radioButtonHighSpeed.Checked = true;
            d.buttonOK.PerformClick();
        });
        // Blocks until the answering thread clicks OK. The Join then checks that the thread
        // finished.
        camera.SetupDialog();
        Assert.True(user.Join(5000));
        // Connected, the settings read only at connect are locked; the firmware code is 0x21, 0, 4.
        Assert.Equal("Ver2.1 FW:2-1-4 33 33 True False 40", shown);
        Assert.Equal("40", Saved("Gain"));
        Assert.Equal("true", Saved("TECProtect"));
        // High speed is saved as 1, which matches the FastSetting button reading High Speed for
        // ReadoutSpeed 1.
        Assert.Equal("1", Saved("ReadoutSpeed"));
        Assert.Equal(40, Common.C_Gain);
        Assert.Equal(1, Common.C_ReadoutSpeed);
    }

    [Fact]
    public void ConnectWritesDefaultsLoadsSettingsAndShowsFastSetting()
    {
        // With the key removed, connecting writes default settings; the default gain 20 matches
        // what the constructor saves.
        Camera.UnregisterASCOM(typeof(Camera));
        camera.Connected = true;
        Assert.True(camera.Connected);
        Assert.Equal("20", Saved("Gain"));
        Assert.Equal("false", Saved("SubFrameToFocusMode"));
        Assert.NotNull(FastSetting());

        camera.Connected = false;
        Assert.False(camera.Connected);
        Assert.Null(FastSetting());
        Save("Gain", "42");
        Save("ReadoutSpeed", "1");
        camera.Connected = true;
        Assert.Equal(42, Common.C_Gain);
        Assert.Equal("High Speed", FastSetting().buttonSpeed.Text);
    }

    [Fact]
    public void ConnectFailsWithoutCamera()
    {
        Environment.SetEnvironmentVariable("VALVORIX_NO_CAMERA", "1");
        try
        {
            // With VALVORIX_NO_CAMERA set, connecting must throw and leave Connected false. The
            // finally clears the variable for the tests after this one.
            Assert.ThrowsAny<Exception>(() => camera.Connected = true);
            Assert.False(camera.Connected);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VALVORIX_NO_CAMERA", null);
        }
    }

    [Fact]
    public void FullFramesAtEachBinHoldTheSensorsValues()
    {
        camera.Connected = true;
        foreach (short b in new short[] { 1, 2, 4 })
        {
            // The sensor is 3328 x 4640, which bins 1, 2 and 4 divide evenly (at bin 4, 832 x
            // 1160). The far-corner check catches an off-by-one at the edge.
            int[,] image = Frame(b, 0, 0, 3328 / b, 4640 / b);
            Assert.Equal(3328 / b, image.GetLength(0));
            Assert.Equal(4640 / b, image.GetLength(1));
            Assert.Equal(Binned(7, 5, b), image[7, 5]);
            Assert.Equal(Binned(3328 / b - 1, 4640 / b - 1, b), image[3328 / b - 1, 4640 / b - 1]);
            Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
        }
        Assert.Equal(0.1, camera.LastExposureDuration);
        // A second read of the same exposure, through the other getter, gives the same image.
        Assert.Equal(Binned(7, 5, 4), ((int[,])camera.ImageArrayVariant)[7, 5]);
    }

    [Fact]
    public void SubframeOutsideFocusModeAndBin3AreRefused()
    {
        camera.Connected = true;
        Thread user = AnswerMessageBox();
        // The answer thread starts first because Frame blocks on the message box. A refused
        // subframe gives an image of all 1s.
        int[,] image = Frame(2, 10, 10, 100, 100);
        Assert.True(user.Join(5000));
        Assert.True(image.Cast<int>().All(v => v == 1));

        // BinY is still 2, so this asks for 3 x 2. The exposure is refused with a message, and the
        // camera stays idle.
        camera.BinX = 3;
        user = AnswerMessageBox();
        camera.StartExposure(0.1, true);
        Assert.True(user.Join(5000));
        Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
    }

    [Fact]
    public void EffectiveAreaOnlyShiftsTheFrameIntoTheSensor()
    {
        Save("EffectiveAreaOnly", "true");
        camera.Connected = true;
        Assert.Equal(3080, camera.CameraXSize);
        int[,] image = Frame(1, 0, 0, 3080, 4612);
        // The image origin is sensor pixel (54, 8), so the frame starts 54 columns and 8 rows into
        // the sensor.
        Assert.Equal(Binned(54, 8, 1), image[0, 0]);
    }

    [Fact]
    public void ProgressBarsFillDuringExposure()
    {
        Save("ShowProgressBar", "true");
        camera.Connected = true;
        Focus fs = FastSetting();
        // With ShowProgressBar the FastSetting window is 116 high. After the exposure, both bars
        // are full, and the download bar counted more than one step.
        Assert.Equal(116, fs.Height);
        Frame(4, 0, 0, 832, 1160);
        Assert.Equal(fs.progressBarExpTime.Maximum, fs.progressBarExpTime.Value);
        Assert.True(fs.progressBarDownload.Maximum > 1);
        Assert.Equal(fs.progressBarDownload.Maximum, fs.progressBarDownload.Value);
    }

    [Fact]
    public void FocusModeSubframeHoldsThatArea()
    {
        camera.Connected = true;
        FastSetting().buttonFocus.PerformClick();
        foreach (short b in new short[] { 1, 2, 4 })
        {
            int[,] image = Frame(b, 100, 400, 200, 120);
            Assert.Equal(200, image.GetLength(0));
            // Row 0 of a focus-mode frame reads 0.
            Assert.Equal(0, image[5, 0]);
            // The focus readout is binned 2 x 2; at bin 1 it is shown doubled.
            int expected = b == 1 ? Binned((100 + 5) / 2, (400 + 7) / 2, 2) : Binned(100 + 5, 400 + 7, b);
            Assert.Equal(expected, image[5, 7]);
        }
    }

    [Fact]
    public void SubFrameToFocusModeSwitchesByTheFrame()
    {
        Save("SubFrameToFocusMode", "true");
        camera.Connected = true;
        int[,] image = Frame(2, 50, 200, 100, 100);
        // A subframe at bin 2 turns focus mode on by itself, and pixel (10, 20) is binned pixel
        // (60, 220), that is, start plus index. The full frame after it turns focus mode off.
        Assert.True(Common.isFocusMode);
        Assert.Equal(Binned(60, 220, 2), image[10, 20]);
        Frame(2, 0, 0, 1664, 2320);
        Assert.False(Common.isFocusMode);

        // With EffectiveAreaOnly, the switched exposure takes focus mode's margins: 54 columns,
        // and 28 rows through SKIP_TOP.
        camera.Connected = false;
        Save("EffectiveAreaOnly", "true");
        camera.Connected = true;
        image = Frame(1, 100, 400, 200, 120);
        Assert.Equal(Binned((100 + 54 + 5) / 2, (400 + 28 + 7) / 2, 2), image[5, 7]);
    }

    [Fact]
    public void StopDeliversAnImageEarlyAndAbortDeliversNone()
    {
        camera.Connected = true;
        camera.BinX = 4;
        camera.BinY = 4;
        camera.NumX = 832;
        camera.NumY = 1160;
        Stopwatch clock = Stopwatch.StartNew();
        camera.StartExposure(20, true);
        Thread.Sleep(300);
        camera.StopExposure();
        int[,] image = (int[,])camera.ImageArray;
        // A 20 s exposure stopped after 300 ms must deliver its image well under 5 s.
        Assert.True(clock.ElapsedMilliseconds < 5000);
        Assert.Equal(Binned(7, 5, 4), image[7, 5]);

        camera.StartExposure(20, true);
        Thread.Sleep(300);
        camera.AbortExposure();
        Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
        Assert.False(camera.ImageReady);
        // Task.Wait returns false on timeout instead of throwing, so this passes only if
        // ImageArray throws within 5 s after an abort.
        Assert.ThrowsAny<Exception>(() => Task.Run(() => camera.ImageArray).Wait(5000));
    }

    [Fact]
    public void EverySecondPollDrivesTheCoolerAndSavesFastSettings()
    {
        Save("TECProtect", "true");
        camera.Connected = true;
        camera.SetCCDTemperature = -30;
        camera.CoolerOn = true;
        FastSetting().buttonSpeed.PerformClick();
        // The first poll saves the readout speed set by the click and clears the flag, and the
        // cooler reports 0. The second poll drives the cooler and lowers the temperature.
        double first = camera.CCDTemperature;
        Assert.Equal(0, camera.CoolerPower);
        Assert.Equal("1", Saved("ReadoutSpeed"));
        Assert.False(Common.FastSettingChanged);
        double second = camera.CCDTemperature;
        // TECProtect caps the cooler's PWM at 200 of 255.
        Assert.Equal(78, camera.CoolerPower);
        Assert.True(second < first);
    }

    [Fact]
    public void PulseGuideIsGuidingForItsDuration()
    {
        camera.Connected = true;
        // PulseGuide blocks for its duration, so it runs on its own thread. At 200 ms into 600 it
        // must report guiding, and after the Join it must not.
        Thread guide = new Thread(() => camera.PulseGuide(GuideDirections.guideNorth, 600));
        guide.Start();
        Thread.Sleep(200);
        Assert.True(camera.IsPulseGuiding);
        Assert.True(guide.Join(2000));
        Assert.False(camera.IsPulseGuiding);
        Assert.Equal(2, guiderLastCommand());
    }

    [Fact]
    public void FastSettingButtonsSwitchModeAndSpeed()
    {
        camera.Connected = true;
        Focus fs = FastSetting();
        // Each click of the focus button flips isFocusMode and the button text, and raises
        // FastSettingChanged for the next CCDTemperature poll to save.
        fs.buttonFocus.PerformClick();
        Assert.True(Common.isFocusMode);
        Assert.Equal("Focus Mode", fs.buttonFocus.Text);
        Assert.True(Common.FastSettingChanged);
        fs.buttonFocus.PerformClick();
        Assert.False(Common.isFocusMode);
        Assert.Equal("Normal Mode", fs.buttonFocus.Text);

        // The speed button toggles C_ReadoutSpeed between 1 (High Speed) and 0 (Low Speed).
        fs.buttonSpeed.PerformClick();
        Assert.Equal(1, Common.C_ReadoutSpeed);
        Assert.Equal("High Speed", fs.buttonSpeed.Text);
        fs.buttonSpeed.PerformClick();
        Assert.Equal(0, Common.C_ReadoutSpeed);
        Assert.Equal("Low Speed", fs.buttonSpeed.Text);
    }

    [Fact]
    public void DescriptionAndCapabilities()
    {
        // MaxADU throws before a connect. With LimitBIN, MaxBinX is 2, and MaxADU is 65535, the
        // largest 16-bit value.
        Assert.ThrowsAny<Exception>(() => camera.MaxADU);
        Save("LimitBIN", "true");
        camera.Connected = true;
        Assert.Equal("NORRETIA VALVORIX", camera.Description);
        Assert.Equal(3328, camera.CameraXSize);
        Assert.Equal(4640, camera.CameraYSize);
        Assert.Equal(5.12, camera.PixelSizeX);
        Assert.Equal(2, camera.MaxBinX);
        Assert.Equal(65535, camera.MaxADU);
        Assert.True(camera.CanPulseGuide && camera.CanStopExposure && camera.CanAbortExposure);
        Assert.False(camera.CanAsymmetricBin);
    }
}
