/*
 * Implements an ASCOM camera driver over native camera libraries declared in the nested Dll class,
 * with COM registration hooks that add it to the ASCOM Chooser and settings kept in the ASCOM
 * Profile under the driver ID. Setting Connected opens the device, fills missing profile keys with
 * defaults and loads them into fields and the shared Common values; SetupDialog edits the same
 * keys. StartExposure waits for idle and runs Exposure on a worker thread, which builds the CCDREG
 * block from binning, subframe and focus mode, sends it, waits out most of the exposure and reads
 * the frame into ImgData on a second thread. ImageArray and ImageArrayVariant wait for that read,
 * convert a copy through the native routines and cut the requested window into an int array.
 * CameraState and C_ImageReady are the state that the caller's thread and the worker hand off
 * through.
 */
using System;
using System.Runtime.InteropServices;
using ASCOM.Interface;
using ASCOM.Helper;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace ASCOM.VALVORIX
{

    /// <summary>
    /// COM-visible ICamera implementation. The Guid fixes its COM class identity, and
    /// ClassInterfaceType.None exposes only the interface members to COM clients, not an automatic
    /// class interface.
    /// </summary>
    [Guid("f735d587-dc67-4e08-bd92-cc722511dcab")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Camera : ICamera
    {
        #region Dll
        /// <summary>
        /// Native entry points plus C_ wrappers. Each wrapper pins a managed array with fixed for
        /// the length of one native call and passes its address, so the native side must not keep
        /// that pointer after returning, because the array may move once the fixed block ends.
        /// One-element arrays such as Total_P, PatchNumber, currentTemp and currentPWM act as out
        /// values that the native call fills.
        /// </summary>
        public class Dll
        {
            /// <summary>
            /// PulseGuide passes a direction code of 1, 2, 4 or 8 and the pulse length in
            /// milliseconds as a 16-bit value.
            /// </summary>
            [DllImport("bioCCDDLL.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern void setBioCCDGuider_INT(string devname,
                                            byte guideCommand,
                                            UInt16 guidePulse);

            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern byte checkCamera(string devname);

            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern byte closeCamera(string devname);

            /// <summary>
            /// Connected treats a return of 1 as a successful open; any other value ends in a
            /// failed connect and an exception.
            /// </summary>
            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern byte openCamera(string devname);

            /// <summary>
            /// Used by Download with the P_Size and Total_P[0] left by the last register send.
            /// Exposure reads Posi[0] from another thread as download progress while this call is
            /// still running.
            /// </summary>
            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe byte readUSB2B(string devname, uint P_size, uint Total_P, byte* ImgData, uint* Posi);

            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe byte readUSB2(string devname, uint P_size, uint Total_P, UInt16* ImgData);

            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void getCameraCode(string devname,
                                                byte* buffer);

            /// <summary>
            /// Takes the CCDREG block by value and fills Total_P and PatchNumber through the
            /// pointers. Total_P[0] then sets how much Download reads and the maximum of the
            /// download progress bar.
            /// </summary>
            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void sendRegisterNORRETIAOld(CCDREG reg,
                                                        uint P_Size,
                                                        uint* Total_P,
                                                        uint* PatchNumber);

            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern void beginVideo(string devname);

            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern void sendForceStop(string devname);

            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern void sendAbortCapture(string devname);

            /// <summary>
            /// The four conversion routines work in place on the raw read-out, one per binning plus
            /// one for focus mode. The image getters call them on a clone of ImgData and pass
            /// reg.TopSkipPix as PixShift.
            /// </summary>
            [DllImport("MELRODOR12DLL.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void ConvertMELRODOR12DataBIN11(byte* ImgData, uint PixShift);

            [DllImport("MELRODOR12DLL.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void ConvertMELRODOR12DataBIN22(byte* ImgData, uint PixShift);

            [DllImport("MELRODOR12DLL.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void ConvertMELRODOR12DataBIN44(byte* ImgData, uint PixShift);

            [DllImport("MELRODOR12DLL.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void ConvertMELRODOR12DataFocus(byte* ImgData, uint PixShift);

            /// <summary>
            /// Called by the image getters in focus mode only: at bin 1 with half the requested
            /// size and at bin 4 with double it.
            /// </summary>
            [DllImport("MELRODOR12DLL.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void ZoomOut2X(byte* ImgData, int x, int y);

            [DllImport("MELRODOR12DLL.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void ZoomIn2X(byte* ImgData, int x, int y);

            /// <summary>
            /// Takes the target temperature and a PWM ceiling and writes the measured temperature
            /// and the applied PWM through the two pointers; C_TempControl pins one-element arrays
            /// for them.
            /// </summary>
            [DllImport("QHYCAM.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern unsafe  void TempControl(string devname, double targetTemp, byte maxPWM, double* currentTemp, byte* currentPWM);

            public static unsafe void C_TempControl(string devname, double targetTemp, byte maxPWM, double[] currentTemp, byte[] currentPWM)
            { fixed (double* p1 = currentTemp) fixed (byte* p2 = currentPWM) TempControl(devname, targetTemp, maxPWM, p1, p2); }

            public static unsafe void C_getCameraCode(string devname,
                                                byte[] buffer)
            { fixed (byte* p = buffer) getCameraCode(devname, p); }

            public static unsafe void C_sendRegisterNORRETIAOld(CCDREG reg,
                                                        uint P_Size,
                                                        uint[] Total_P,
                                                        uint[] PatchNumber)
            { fixed (uint* p = Total_P) fixed (uint* pp = PatchNumber) sendRegisterNORRETIAOld(reg, P_Size, p, pp); }

            /// <summary>
            /// Posi stays pinned until readUSB2B returns, so progress the native call writes lands
            /// in the same array that Exposure polls.
            /// </summary>
            public static unsafe void C_readUSB2B(string devname, uint P_size, uint Total_P, byte[] ImgData, uint[] Posi)
            {
                fixed (byte* p = ImgData)
                fixed (uint* t = Posi)
                readUSB2B(devname, P_size, Total_P, p, t); 
            }
            public static unsafe void C_ConvertMELRODOR12DataBIN11(byte[] ImgData, uint PixShift)
            { fixed (byte* p = ImgData) ConvertMELRODOR12DataBIN11(p, PixShift); }

            public static unsafe void C_ConvertMELRODOR12DataBIN22(byte[] ImgData, uint PixShift)
            { fixed (byte* p = ImgData) ConvertMELRODOR12DataBIN22(p, PixShift); }

            public static unsafe void C_ConvertMELRODOR12DataBIN44(byte[] ImgData, uint PixShift)
            { fixed (byte* p = ImgData) ConvertMELRODOR12DataBIN44(p, PixShift); }

            public static unsafe void C_ConvertMELRODOR12DataFocus(byte[] ImgData, uint PixShift)
            { fixed (byte* p = ImgData) ConvertMELRODOR12DataFocus(p, PixShift); }

            public static unsafe void C_ZoomOut2X(byte[] ImgData, int x, int y)
            { fixed (byte* p = ImgData) ZoomOut2X(p, x, y); }

            public static unsafe void C_ZoomIn2X(byte[] ImgData, int x, int y)
            { fixed (byte* p = ImgData) ZoomIn2X(p, x, y); }
        }

        #endregion

        #region COM registration functions

        /// <summary>
        /// Register your driver with the ACOM Chooser
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            // Runs when the assembly is registered for COM and adds the driver ID and description
            // to the Chooser's camera list.
            RegUnregASCOM(true);
        }

        /// <summary>
        /// Unregister your driver with the ASCOM Chooser
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            // Runs when the assembly is unregistered for COM and removes the driver ID from the
            // camera list.
            RegUnregASCOM(false);
        }

        /// <summary>
        /// Register or unregister driver with the ASCOM Chooser
        /// </summary>
        /// <param name="bRegister">True to register, false to unregister</param>
        private static void RegUnregASCOM(bool bRegister)
        {
            // DeviceTypeV is set before Register or Unregister so that the entry is made under the
            // Camera device type.
            Profile P = new Profile();
            P.DeviceTypeV = "Camera";
            if (bRegister)
            {
                P.Register(s_csDriverID, s_csDriverDescription);
            }
            else
            {
                P.Unregister(s_csDriverID);
            }
            // Any exception from releasing the profile object is swallowed, so registration never
            // fails at this step.
            try
            {
                Marshal.ReleaseComObject(P);
            }
            catch (Exception) { }
            P = null;
        }
        #endregion

        #region NORRETIA Camera Constructor
        /// <summary>
        /// Fixed capabilities and sensor figures, each returned unchanged by the matching ICamera
        /// property; none changes at run time.
        /// </summary>
        private const bool C_CanAsymmetricBin = false;
        private const bool C_CanPulseGuide = true;
        private const bool C_CanSetCCDTemperature = true;
        private const bool C_CanGetCoolerPower = true;
        private const bool C_CanStopExposure = true;
        private const bool C_CanAbortExposure = true;
        private const double C_ElectronsPerADU = 0.5;
        private const double C_FullWellCapacity = 32000.0;
        private const bool C_HasShutter = false;
        private const int C_MaxADU = 65535;
        private const double C_PixelSizeX = 5.12;
        private const double C_PixelSizeY = 5.12;
        /// <summary>
        /// Fixed device name used for open, cooling, guide and stop calls. reg.devname is set to the
        /// same value in Exposure.
        /// </summary>
        private const string DevName = "VALVORIX-0";
        /// <summary>
        /// Packet size sent with the register block and reused by Download. Each of Exposure's four
        /// setup branches sets it to 3328 * 5 * 2 = 33,280 before the send.
        /// </summary>
        private uint P_Size;

        /// <summary>
        /// Gates most properties: while false, their getters and several setters throw instead of
        /// returning values.
        /// </summary>
        private bool C_Connected = false;
        private CameraStates C_CameraState = CameraStates.cameraIdle;
        private bool C_ImageReady = false;
        private bool C_isPulseGuiding = false;
        /// <summary>
        /// Shown in the setup dialog; stays "unknown" until a successful connect reads the camera
        /// code.
        /// </summary>
        string FirmwareVersion = "unknown";
        string ASCOMDriverVersion = "Ver2.1";
        
        /// <summary>
        /// Counts CCDTemperature reads; the hardware is queried only on even counts, so every other
        /// read returns the cached C_CCDTEMP.
        /// </summary>
        int temperaturePolls = 0;
        /// <summary>
        /// Set by Exposure when a subframe is asked for outside focus mode; the image getters then
        /// return a frame filled with 1s instead of pixel data. Each Exposure clears it at its
        /// start.
        /// </summary>
        bool isWrongFocus = false;
        /// <summary>
        /// Runs Exposure for the current exposure; AbortExposure aborts it.
        /// </summary>
        Thread thread;
        /// <summary>
        /// Runs Download, so that Exposure can poll Posi and update the progress bars while the
        /// read is in progress.
        /// </summary>
        Thread threadDownload;
        /// <summary>
        /// Read from the profile on connect; chooses which of the two wait loops Exposure runs.
        /// </summary>
        bool isShowProgressBar = false;
        /// <summary>
        /// Created with the Camera and shown or hidden by Connected. Its button texts, label and
        /// progress bars are written from the caller's thread and from the exposure thread, and
        /// Exposure reads buttonFocus.Text to decide on focus mode.
        /// </summary>
        Focus FS = new Focus();     

        /// <summary>
        /// Requested subframe size in binned pixels; the defaults equal the full unbinned sensor
        /// size of 3328 x 4640.
        /// </summary>
        private int C_NumX = 3328;
        private int C_NumY = 4640;
        private int C_StartX = 0;
        private int C_StartY = 0;
        /// <summary>
        /// Derived from StartX and StartY by ChangeStartValue, which adds the effective-area offset
        /// when EffectiveAreaOnly is set; the image getters copy their window from these values.
        /// </summary>
        private int C_StandardStartX = 0;
        private int C_StandardStartY = 0;
        private bool C_CoolerOn = false;
        private double C_TargetTemp = -10;
        private double C_CoolerPower = 0;
        private double C_HeatSinkTemperature = 40;
        /// <summary>
        /// Holds the last temperature read from the camera; 25 until the first hardware poll.
        /// </summary>
        private double C_CCDTEMP = 25;
        /// <summary>
        /// Full sensor size in unbinned pixels; connect switches it to 3080 x 4612 when
        /// EffectiveAreaOnly is set.
        /// </summary>
        private int C_CameraXSize = 3328;
        private int C_CameraYSize = 4640;
        private short C_BinX = 1;
        private short C_BinY = 1;
        private string C_LastError = "";
        private double C_LastExposureDuration = 0;
        private string C_LastExposureStartTime = "";
        private string C_Description = "NORRETIA VALVORIX";
        private byte C_MaxPWM = 255;
        /// <summary>
        /// Set on connect: 4 normally, 2 when LimitBIN is set in the profile.
        /// </summary>
        private short C_MaxBinX = 4;
        private short C_MaxBinY = 4;
        /// <summary>
        /// Copied into reg.CLAMP as 1 or 0 for each exposure.
        /// </summary>
        private bool C_Clamp = false;
        private bool C_ShowEffArea = false;
        /// <summary>
        /// When true, Exposure switches Common.isFocusMode on for subframes and off for full frames
        /// on its own.
        /// </summary>
        private bool C_SubFrameToFocusMode = false;

        // For Read image
        private uint[] Total_P = new uint[1];
        /// <summary>
        /// Total_P and PatchNumber are one-element out buffers filled by the register send.
        /// </summary>
        private uint[] PatchNumber = new uint[1];
        /// <summary>
        /// Raw read-out buffer written by Download and cloned by the image getters. At two bytes
        /// per pixel, as the getters read it, 3328 * 4680 * 2 = 31,150,080 bytes, within its
        /// 35,000,000.
        /// </summary>
        private byte[] ImgData = new byte[35000000];
        private UInt32[] Posi = new UInt32[1];
        /// <summary>
        /// Out buffers for TempControl: the measured temperature and the applied PWM from 0 to 255.
        /// </summary>
        private double[] currentTemp = new double[1];
        private byte[] currentPWM = new byte[1];
        /// <summary>
        /// Register block built by Exposure. The image getters read its TopSkipPix afterwards, so
        /// it must still describe the exposure whose data is in ImgData.
        /// </summary>
        CCDREG reg;
        /// <summary>
        /// Set by StopExposure to cut Exposure's wait short; Exposure clears it after the wait so
        /// it affects only one exposure.
        /// </summary>
        bool onForceStop = false;

        /// <summary>
        /// Does no hardware work; the camera is opened only when Connected is set to true.
        /// </summary>
        public Camera()
        {
            
        }

        /// <summary>
        /// Profile key under which every setting is stored, and the ID the Chooser registers.
        /// </summary>
        private static string s_csDriverID = "ASCOM.VALVORIX.Camera";

        private static string s_csDriverDescription = "VALVORIX-ValtaNor";
        #endregion


        #region ICamera Members
        /// <summary>
        /// The setter stores any value without a connection check. StartExposure rejects 3, and
        /// Exposure and ChangeStartValue act only on 1, 2 and 4.
        /// </summary>
        public short BinX
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_BinX;
            }
            set
            {
                C_BinX = value;
            }
        }

        /// <summary>
        /// Outside focus mode the image getters pick their line size and conversion from BinY; in
        /// focus mode they use BinX.
        /// </summary>
        public short BinY
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_BinY;
            }
            set
            {
                C_BinY = value;
            }
        }

        public double CCDTemperature
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");

                // Saves Gain, Offset and ReadoutSpeed from Common to the profile once after
                // FastSettingChanged is raised, then clears the flag. Only speeds 0 and 1 are
                // written here, so a speed of 2 leaves the stored value as it was.
                if (Common.FastSettingChanged)
                {
                    Profile P = new Profile();
                    P.DeviceTypeV = "Camera";
                    P.WriteValue(s_csDriverID, "Gain", Common.C_Gain.ToString(), "");
                    P.WriteValue(s_csDriverID, "Offset", Common.C_Offset.ToString(), "");
                    if (Common.C_ReadoutSpeed == 0)
                        P.WriteValue(s_csDriverID, "ReadoutSpeed", "0", "");
                    if (Common.C_ReadoutSpeed == 1)
                        P.WriteValue(s_csDriverID, "ReadoutSpeed", "1", "");
                    Common.FastSettingChanged = false;
                }
                // The first read after construction makes the count 1 and returns the initial 25;
                // the second reaches the camera.
                temperaturePolls++;
                if (temperaturePolls % 2 == 0)
                {
                    // While reading, waiting or downloading the camera is not queried and the last
                    // temperature and power are returned; exposing is allowed. Power example: PWM
                    // 128 gives 128 / 255 * 100 + 0.5 = 50.7, truncated to 50.
                    if (C_CameraState != CameraStates.cameraReading && C_CameraState != CameraStates.cameraWaiting && C_CameraState != CameraStates.cameraDownload)
                    {
                        // This is the only place the cooler is driven. With CoolerOn false a
                        // MaxPWM of 0 holds it off; MaxPWM is 200 when TECProtect is set.
                        Dll.C_TempControl(DevName, C_TargetTemp, C_CoolerOn ? C_MaxPWM : (byte)0, currentTemp, currentPWM);
                        // PWM 0..255 maps to percent, rounded to a whole percent.
                        C_CoolerPower = (int)(currentPWM[0] / 255.0 * 100.0 + 0.5);
                        C_CCDTEMP = currentTemp[0];
                    }
                }
                return C_CCDTEMP;
            }
        }

        /// <summary>
        /// Written by StartExposure on the caller's thread and by Exposure on the worker. It moves
        /// from exposing to reading and download back to back, then to idle.
        /// </summary>
        public CameraStates CameraState
        {
            get
            {
                return C_CameraState;
            }
        }

        public int CameraXSize
        {
            get
            {
                return C_CameraXSize;
            }
        }

        public int CameraYSize
        {
            get
            {
                return C_CameraYSize;
            }
        }

        public bool CanAbortExposure
        {
            get
            {
                return C_CanAbortExposure;
            }
        }

        public bool CanAsymmetricBin
        {
            get
            {
                return C_CanAsymmetricBin;
            }
        }

        public bool CanGetCoolerPower
        {
            get
            {
                return C_CanGetCoolerPower;
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                return C_CanPulseGuide;
            }
        }

        public bool CanSetCCDTemperature
        {
            get
            {
                return C_CanSetCCDTemperature;
            }
        }

        public bool CanStopExposure
        {
            get
            {
                return C_CanStopExposure;
            }
        }

        public bool Connected
        {
            get
            {
                return C_Connected;
            }
            set
            {
                // Every set, true or false, closes the camera first, so setting true while already
                // connected reopens it.
                Dll.closeCamera("");
                if (value == true)
                {
                    // On success everything below runs; on failure the camera is closed again and
                    // the setter throws with C_Connected false.
                    if (Dll.openCamera(DevName) == 1)
                    {
                        // Global Variables
                        C_Connected = true;
                        // FS is shown on connect and hidden on disconnect.
                        FS.Visible = true;
                        Profile P = new Profile();
                        P.DeviceTypeV = "Camera";

                        // Firmware version
                        byte[] cameraCode = new byte[10];
                        Dll.C_getCameraCode(DevName, cameraCode);
                        // Version reads as the high nibble, low nibble, then byte 2 of the camera
                        // code. For example, cameraCode[0] = 0x35 and cameraCode[2] = 7 give "3-5-7".
                        FirmwareVersion = (cameraCode[0] >> 4).ToString() + "-" + (cameraCode[0] & 0x0F).ToString() + "-" + cameraCode[2].ToString();

                        // First Camera setting
                         if (P.GetValue(s_csDriverID, "Gain", "") == "") P.WriteValue(s_csDriverID, "Gain", "20", "");
                         if (P.GetValue(s_csDriverID, "Offset", "") == "") P.WriteValue(s_csDriverID, "Offset", "120", "");
                         if (P.GetValue(s_csDriverID, "TECProtect", "") == "") P.WriteValue(s_csDriverID, "TECProtect", "false", "");
                         if (P.GetValue(s_csDriverID, "CLAMP", "") == "") P.WriteValue(s_csDriverID, "CLAMP", "false", "");
                         if (P.GetValue(s_csDriverID, "ReadoutSpeed", "") == "") P.WriteValue(s_csDriverID, "ReadoutSpeed", "0", "");
                         if (P.GetValue(s_csDriverID, "FocusMode", "") == "") P.WriteValue(s_csDriverID, "FocusMode", "false", "");
                         if (P.GetValue(s_csDriverID, "EffectiveAreaOnly", "") == "") P.WriteValue(s_csDriverID, "EffectiveAreaOnly", "false", "");
                         if (P.GetValue(s_csDriverID, "ShowProgressBar", "") == "") P.WriteValue(s_csDriverID, "ShowProgressBar", "false", "");
                         if (P.GetValue(s_csDriverID, "LimitBIN", "") == "") P.WriteValue(s_csDriverID, "LimitBIN", "false", "");
                         if (P.GetValue(s_csDriverID, "SubFrameToFocusMode", "") == "") P.WriteValue(s_csDriverID, "SubFrameToFocusMode", "false", "");

                        // Convert.ToByte needs whole numbers from 0 to 255 here; other stored text
                        // throws FormatException or OverflowException.
                        Common.C_Gain = Convert.ToByte(P.GetValue(s_csDriverID, "Gain", ""));
                        Common.C_Offset = Convert.ToByte(P.GetValue(s_csDriverID, "Offset", ""));
                        Common.C_ReadoutSpeed = Convert.ToByte(P.GetValue(s_csDriverID, "ReadoutSpeed", ""));

                        // Any speed other than 0, including 2, is shown as High Speed.
                        if (Common.C_ReadoutSpeed == 0)
                        {
                            FS.buttonSpeed.BackColor = Color.FromArgb(128, 255, 128);
                            FS.buttonSpeed.Text = "Normal Speed";
                        }
                        else
                        {
                            FS.buttonSpeed.BackColor = Color.FromArgb(255, 128, 128);
                            FS.buttonSpeed.Text = "High Speed";
                        }

                        // The button text follows Common.isFocusMode as it stands now; Exposure
                        // later compares this text with "Normal Mode" when deciding whether to
                        // switch focus mode itself.
                        if (!Common.isFocusMode)
                        {
                            FS.buttonFocus.Text = "Normal Mode";
                            FS.buttonFocus.BackColor = Color.FromArgb(128, 255, 128);
                        }
                        else
                        {
                            FS.buttonFocus.Text = "Focus Mode";
                            FS.buttonFocus.BackColor = Color.FromArgb(255, 128, 128);
                        }
                        // EffectiveAreaOnly, ShowProgressBar and LimitBIN are applied only here,
                        // and any stored text other than "false" counts as true. SetupDialog
                        // disables their boxes while connected, so a change needs a reconnect.
                        if (P.GetValue(s_csDriverID, "LimitBIN", "") == "false")
                        { C_MaxBinX = 4; C_MaxBinY = 4; }
                        else { C_MaxBinX = 2; C_MaxBinY = 2; }
                        if (P.GetValue(s_csDriverID, "TECProtect", "") == "false")
                            C_MaxPWM = 255;
                        else
                            C_MaxPWM = 200;
                        if (P.GetValue(s_csDriverID, "CLAMP", "") == "false")
                            C_Clamp = false;
                        else
                            C_Clamp = true;
                        // With the effective area on, the reported size shrinks to 3080 x 4612 and
                        // ChangeStartValue adds matching offsets so the window lands on that area.
                        if (P.GetValue(s_csDriverID, "EffectiveAreaOnly", "") == "false")
                        {
                            C_ShowEffArea = false;
                            C_CameraXSize = 3328;
                            C_CameraYSize = 4640;
                        }
                        else
                        {
                            C_ShowEffArea = true;
                            C_CameraXSize = 3080;
                            C_CameraYSize = 4612;
                        }
                        // FS grows from 95 to 116 high when the progress bars are enabled.
                        if (P.GetValue(s_csDriverID, "ShowProgressBar", "") == "false")
                        {
                            isShowProgressBar = false;
                            FS.Height = 95;
                        }
                        else
                        {
                            isShowProgressBar = true;
                            FS.Height = 116;
                        }
                        if (P.GetValue(s_csDriverID, "SubFrameToFocusMode", "") == "false")
                        {
                            C_SubFrameToFocusMode = false;
                        }
                        else
                        {
                            C_SubFrameToFocusMode = true;
                        }
                    }
                    else
                    {
                        Dll.closeCamera("");
                        C_Connected = false;
                        throw new Exception("The method or operation is not implemented.");
                    }
                }
                else
                {
                    Dll.closeCamera("");
                    C_Connected = false;
                    FS.Visible = false;
                }
            }
        }

        /// <summary>
        /// Only stored; the next even-numbered CCDTemperature read passes it on as a PWM ceiling of
        /// C_MaxPWM or 0.
        /// </summary>
        public bool CoolerOn
        {
            get
            {
                return C_CoolerOn;
            }
            set
            {
                C_CoolerOn = value;
            }
        }

        /// <summary>
        /// Last value computed by CCDTemperature; 0 until the first hardware poll.
        /// </summary>
        public double CoolerPower
        {
            get
            {
                return C_CoolerPower;
            }
        }

        public string Description
        {
            get
            {
                return C_Description;
            }
        }

        public double ElectronsPerADU
        {
            get
            {
                return C_ElectronsPerADU;
            }
        }

        public double FullWellCapacity
        {
            get
            {
                return C_FullWellCapacity;
            }
        }

        public bool HasShutter
        {
            get
            {
                return C_HasShutter;
            }
        }

        public double HeatSinkTemperature
        {
            get
            {
                return C_HeatSinkTemperature;
            }
        }

        public object ImageArray
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                // An idle camera with no image ready has had no exposure, or it was aborted.
                while (C_ImageReady == false && C_CameraState != CameraStates.cameraIdle) Thread.Sleep(20);
                if (!C_ImageReady) throw new Exception("No image is ready.");
                // Converts a copy, so the raw read-out stays for the next read of this exposure.
                byte[] ImgData = (byte[])this.ImgData.Clone();
                int LineSize = 0;
                // Outside focus mode the line size, in pixels per converted line, is 3328 at bin
                // 1, halved at bin 2 and quartered at bin 4, matching the conversion routine
                // chosen.
                if (C_BinY == 1 && !Common.isFocusMode)
                {
                    Dll.C_ConvertMELRODOR12DataBIN11(ImgData, reg.TopSkipPix); LineSize = 3328;
                }
                else if (C_BinY == 2 && !Common.isFocusMode)
                {
                    Dll.C_ConvertMELRODOR12DataBIN22(ImgData, reg.TopSkipPix); LineSize = 1664;
                }
                else if (C_BinY == 4 && !Common.isFocusMode)
                {
                    Dll.C_ConvertMELRODOR12DataBIN44(ImgData, reg.TopSkipPix); LineSize = 832;
                }
                else if (Common.isFocusMode)
                {
                    // Focus-mode data uses its own conversion. The line size then follows BinX,
                    // and bins 1 and 4 also pass through the zoom routines.
                    Dll.C_ConvertMELRODOR12DataFocus(ImgData, reg.TopSkipPix);
                    if (C_BinX == 1 )
                    {
                        LineSize = 3328;
                        Dll.C_ZoomOut2X(ImgData, C_NumX / 2, C_NumY / 2);
                    }
                    else if (C_BinX == 2)
                    {
                        LineSize = 1664;
                    }
                    else if (C_BinX == 4)
                    {
                        LineSize = 832;
                        Dll.C_ZoomIn2X(ImgData, C_NumX * 2, C_NumY * 2);
                    }
                }
                // Indexed [x, y], so the first dimension is NumX.
                int[,] b = new int[C_NumX, C_NumY];

                // Transfer data
                unsafe
                {
                    // posi1 is a byte offset, two bytes per pixel. It skips displayStartY whole
                    // lines, then per row skips displayStartX pixels, copies NumX and skips the
                    // rest, so each row advances LineSize * 2 bytes. Example at bin 2 with the
                    // effective area: 28 * 2 + 1540 * 2 + (1664 - 28 - 1540) * 2 = 56 + 3080 + 192
                    // = 3328.
                    int posi1 = 0;
                    int displayStartX = C_StandardStartX, displayStartY;
                    // In focus mode Exposure has already passed the start row to the camera as
                    // SKIP_TOP, so no lines are skipped here.
                    if (Common.isFocusMode)
                        displayStartY = 0;
                    else
                        displayStartY = C_StandardStartY;

                    for (int i = 0; i < displayStartY; i++)
                        posi1 += LineSize * 2;

                    for (int i = 0; i < C_NumY; i++)
                    {
                        posi1 += displayStartX * 2;
                        for (int j = 0; j < C_NumX; j++)
                        {
                            // Pixels are little-endian: bytes 0x10 and 0x02 give 16 + 2 * 256 =
                            // 528.
                            b[j, i] = ImgData[posi1] + ImgData[posi1 + 1] * 256;
                            posi1 += 2;
                        }
                        posi1 += (LineSize - displayStartX - C_NumX) * 2;
                    }

                    // Zeroes the top two and bottom two rows and the first and last columns of a
                    // focus frame; this needs NumY of at least 2, or a row index goes negative.
                    if (Common.isFocusMode)
                    {
                        for (int i = 0; i < C_NumX; i++)
                        {
                            b[i, 0] = 0;
                            b[i, 1] = 0;
                            b[i, C_NumY - 1] = 0;
                            b[i, C_NumY - 2] = 0;
                        }
                        for (int i = 0; i < C_NumY; i++)
                        {
                            b[0, i] = 0;
                            b[C_NumX - 1, i] = 0;
                        }
                    }

                }

                // Wrong settings
                if (isWrongFocus)
                {
                    // Overwrites the converted data with 1 in every pixel, so a rejected subframe
                    // still yields an array of the requested size.
                    for (int i = 0; i < C_NumX; i++)
                        for (int j = 0; j < C_NumY; j++)
                            b[i, j] = 1;
                }

                return b;
            }

        }

        /// <summary>
        /// Same conversion and copy as ImageArray. Both convert a copy of ImgData, so either can be
        /// read any number of times for one exposure.
        /// </summary>
        public object ImageArrayVariant
        {
            get
            {
                #region getting data
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                // An idle camera with no image ready has had no exposure, or it was aborted.
                while (C_ImageReady == false && C_CameraState != CameraStates.cameraIdle) Thread.Sleep(20);
                if (!C_ImageReady) throw new Exception("No image is ready.");
                // Converts a copy, so the raw read-out stays for the next read of this exposure.
                byte[] ImgData = (byte[])this.ImgData.Clone();
                int LineSize = 0;
                if (C_BinY == 1 && !Common.isFocusMode)
                {
                    Dll.C_ConvertMELRODOR12DataBIN11(ImgData, reg.TopSkipPix); LineSize = 3328;
                }
                else if (C_BinY == 2 && !Common.isFocusMode)
                {
                    Dll.C_ConvertMELRODOR12DataBIN22(ImgData, reg.TopSkipPix); LineSize = 1664;
                }
                else if (C_BinY == 4 && !Common.isFocusMode)
                {
                    Dll.C_ConvertMELRODOR12DataBIN44(ImgData, reg.TopSkipPix); LineSize = 832;
                }
                else if (Common.isFocusMode)
                {
                    Dll.C_ConvertMELRODOR12DataFocus(ImgData, reg.TopSkipPix);
                    if (C_BinX == 1)
                    {
                        LineSize = 3328;
                        Dll.C_ZoomOut2X(ImgData, C_NumX / 2, C_NumY / 2);
                    }
                    else if (C_BinX == 2)
                    {
                        LineSize = 1664;
                    }
                    else if (C_BinX == 4)
                    {
                        LineSize = 832;
                        Dll.C_ZoomIn2X(ImgData, C_NumX * 2, C_NumY * 2);
                    }
                }
                int[,] b = new int[C_NumX, C_NumY];

                // Transfer data
                unsafe
                {
                    int posi1 = 0;

                    int displayStartX = C_StandardStartX, displayStartY;
                    if (Common.isFocusMode)
                        displayStartY = 0;
                    else
                        displayStartY = C_StandardStartY;

                    for (int i = 0; i < displayStartY; i++)
                        posi1 += LineSize * 2;

                    for (int i = 0; i < C_NumY; i++)
                    {
                        posi1 += displayStartX * 2;
                        for (int j = 0; j < C_NumX; j++)
                        {
                            b[j, i] = ImgData[posi1] + ImgData[posi1 + 1] * 256;
                            posi1 += 2;
                        }
                        posi1 += (LineSize - displayStartX - C_NumX) * 2;
                    }

                    if (Common.isFocusMode)
                    {
                        for (int i = 0; i < C_NumX; i++)
                        {
                            b[i, 0] = 0;
                            b[i, 1] = 0;
                            b[i, C_NumY - 1] = 0;
                            b[i, C_NumY - 2] = 0;
                        }
                        for (int i = 0; i < C_NumY; i++)
                        {
                            b[0, i] = 0;
                            b[C_NumX - 1, i] = 0;
                        }
                    }
                }

                // Wrong settings
                if (isWrongFocus)
                {
                    for (int i = 0; i < C_NumX; i++)
                        for (int j = 0; j < C_NumY; j++)
                            b[i, j] = 1;
                }

                return b; 
                #endregion
            }

        }

        /// <summary>
        /// False from StartExposure until Exposure ends; also true after a rejected subframe, with
        /// isWrongFocus set.
        /// </summary>
        public bool ImageReady
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_ImageReady;
            }
        }

        /// <summary>
        /// True only while PulseGuide is blocked in its wait, so only a caller on another thread
        /// can see it true.
        /// </summary>
        public bool IsPulseGuiding
        {
            get
            {
                return C_isPulseGuiding;
            }
        }

        public string LastError
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_LastError;
            }
        }

        public double LastExposureDuration
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_LastExposureDuration;
            }
        }

        public string LastExposureStartTime
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_LastExposureStartTime;
            }
        }

        public int MaxADU
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_MaxADU;
            }
        }

        public short MaxBinX
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_MaxBinX;
            }
        }

        public short MaxBinY
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_MaxBinY;
            }
        }

        /// <summary>
        /// In binned pixels. Exposure compares it with CameraXSize divided by the bin to tell a
        /// full frame from a subframe: at bin 2 without the effective area a full frame is 3328 / 2
        /// = 1664.
        /// </summary>
        public int NumX
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_NumX;
            }
            set
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                C_NumX = value;
            }
        }

        public int NumY
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_NumY;
            }
            set
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                C_NumY = value;
            }
        }

        public double PixelSizeX
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_PixelSizeX;
            }
        }

        public double PixelSizeY
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_PixelSizeY;
            }
        }
        /// <summary>
        /// Blocks for Duration milliseconds after starting the pulse, with IsPulseGuiding true for
        /// that time. Codes: east 1, north 2, south 4, west 8; any other direction sends nothing
        /// but still waits.
        /// </summary>
        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            UInt16 msec = (UInt16)Duration;
            C_isPulseGuiding = true;
            if (Direction == GuideDirections.guideNorth)
                Dll.setBioCCDGuider_INT(DevName, 2, msec);
            if (Direction == GuideDirections.guideSouth)
                Dll.setBioCCDGuider_INT(DevName, 4, msec);
            if (Direction == GuideDirections.guideEast)
                Dll.setBioCCDGuider_INT(DevName, 1, msec);
            if (Direction == GuideDirections.guideWest)
                Dll.setBioCCDGuider_INT(DevName, 8, msec);
            //THIS IS A SYNCRONOUS METHOD, simulate it with a Wait.
            System.Threading.Thread.Sleep(Duration);
            C_isPulseGuiding = false;
        }

        /// <summary>
        /// Only stored; applied on the next hardware poll in CCDTemperature, and only while
        /// CoolerOn is true.
        /// </summary>
        public double SetCCDTemperature
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_TargetTemp;
            }
            set
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                C_TargetTemp = value;
            }
            
        }

        public void SetupDialog()
        {
            Profile P = new Profile();
            P.DeviceTypeV = "Camera";
            SetupDialogForm F = new SetupDialogForm();
            if (P.GetValue(s_csDriverID, "Gain", "") == "") P.WriteValue(s_csDriverID, "Gain", "0", "");
            if (P.GetValue(s_csDriverID, "Offset", "") == "") P.WriteValue(s_csDriverID, "Offset", "125", "");
            if (P.GetValue(s_csDriverID, "TECProtect", "") == "") P.WriteValue(s_csDriverID, "TECProtect", "false", "");
            if (P.GetValue(s_csDriverID, "CLAMP", "") == "") P.WriteValue(s_csDriverID, "CLAMP", "false", "");
            if (P.GetValue(s_csDriverID, "ReadoutSpeed", "") == "") P.WriteValue(s_csDriverID, "ReadoutSpeed", "0", "");
            if (P.GetValue(s_csDriverID, "FocusMode", "") == "") P.WriteValue(s_csDriverID, "FocusMode", "false", "");
            if (P.GetValue(s_csDriverID, "EffectiveAreaOnly", "") == "") P.WriteValue(s_csDriverID, "EffectiveAreaOnly", "false", "");
            if (P.GetValue(s_csDriverID, "ShowProgressBar", "") == "") P.WriteValue(s_csDriverID, "ShowProgressBar", "false", "");
             if (P.GetValue(s_csDriverID, "LimitBIN", "") == "") P.WriteValue(s_csDriverID, "LimitBIN", "false", "");
             if (P.GetValue(s_csDriverID, "SubFrameToFocusMode", "") == "") P.WriteValue(s_csDriverID, "SubFrameToFocusMode", "false", "");

            // A TrackBar throws ArgumentOutOfRangeException if the stored number is outside its
            // Minimum to Maximum range.
            F.trackBarGain.Value = Convert.ToByte(P.GetValue(s_csDriverID, "Gain", ""));
            F.trackBarOffset.Value = Convert.ToByte(P.GetValue(s_csDriverID, "Offset", ""));
            if (P.GetValue(s_csDriverID, "TECProtect", "") == "false")
                F.checkBoxTEC.Checked = false;
            else
                F.checkBoxTEC.Checked = true;
            if (P.GetValue(s_csDriverID, "CLAMP", "") == "false")
                F.checkBoxClamp.Checked = false;
            else
                F.checkBoxClamp.Checked = true;
            // Stored speeds 0, 1 and 2 each check one radio button; any other text leaves all
            // three as the form built them.
            if (P.GetValue(s_csDriverID, "ReadoutSpeed", "") == "1")
                F.radioButtonHighSpeed.Checked = true;
            if (P.GetValue(s_csDriverID, "ReadoutSpeed", "") == "0")
                F.radioButtonNormalSpeed.Checked = true;
            if (P.GetValue(s_csDriverID, "ReadoutSpeed", "") == "2")
                F.radioButtonSlowSpeed.Checked = true;
            if (P.GetValue(s_csDriverID, "EffectiveAreaOnly", "") == "false")
                F.checkBoxOnly.Checked = false;
            else
                F.checkBoxOnly.Checked = true;
            if (P.GetValue(s_csDriverID, "ShowProgressBar", "") == "false")
                F.checkShowBar.Checked = false;
            else
                F.checkShowBar.Checked = true;
            if (P.GetValue(s_csDriverID, "LimitBIN", "") == "false")
                F.checkLimitBIN.Checked = false;
            else
                F.checkLimitBIN.Checked = true;
            if (P.GetValue(s_csDriverID, "SubFrameToFocusMode", "") == "false")
                F.checkSubFrameToFocusMode.Checked = false;
            else
                F.checkSubFrameToFocusMode.Checked = true;

            F.labelGainNum.Text = P.GetValue(s_csDriverID, "Gain", "");
            F.labelOffsetNum.Text = P.GetValue(s_csDriverID, "Offset", "");
            // These three boxes are editable only while disconnected, because their values are
            // read only when connecting.
            if (!C_Connected) F.checkBoxOnly.Enabled = true;
            else F.checkBoxOnly.Enabled = false;
            if (!C_Connected) F.checkShowBar.Enabled = true;
            else F.checkShowBar.Enabled = false;
            if (!C_Connected) F.checkLimitBIN.Enabled = true;
            else F.checkLimitBIN.Enabled = false;
            F.label1.Text = ASCOMDriverVersion + " FW:" + FirmwareVersion;
            // Values are written back only when the dialog is closed with OK.
            if (F.ShowDialog() != DialogResult.OK)
            {
                F.Dispose();
                return;
            }
            // Trackbar values are written as decimal text, matching the Convert.ToByte reads
            // below.
            P.WriteValue(s_csDriverID, "Gain", F.trackBarGain.Value.ToString(), "");
            P.WriteValue(s_csDriverID, "Offset", F.trackBarOffset.Value.ToString(), "");
            if (!F.checkBoxTEC.Checked)
                P.WriteValue(s_csDriverID, "TECProtect", "false", "");
            else
                P.WriteValue(s_csDriverID, "TECProtect", "true", "");
            if (!F.checkBoxClamp.Checked)
                P.WriteValue(s_csDriverID, "CLAMP", "false", "");
            else
                P.WriteValue(s_csDriverID, "CLAMP", "true", "");
            if (!F.checkBoxOnly.Checked)
                P.WriteValue(s_csDriverID, "EffectiveAreaOnly", "false", "");
            else
                P.WriteValue(s_csDriverID, "EffectiveAreaOnly", "true", "");
            if (!F.checkShowBar.Checked)
                P.WriteValue(s_csDriverID, "ShowProgressBar", "false", "");
            else
                P.WriteValue(s_csDriverID, "ShowProgressBar", "true", "");
            if (!F.checkLimitBIN.Checked)
                P.WriteValue(s_csDriverID, "LimitBIN", "false", "");
            else
                P.WriteValue(s_csDriverID, "LimitBIN", "true", "");
            if (!F.checkSubFrameToFocusMode.Checked)
                P.WriteValue(s_csDriverID, "SubFrameToFocusMode", "false", "");
            else
                P.WriteValue(s_csDriverID, "SubFrameToFocusMode", "true", "");
            // If no radio button is checked, ReadoutSpeed keeps its stored value.
            if (F.radioButtonHighSpeed.Checked) P.WriteValue(s_csDriverID, "ReadoutSpeed", "1", "");
            if (F.radioButtonNormalSpeed.Checked) P.WriteValue(s_csDriverID, "ReadoutSpeed", "0", "");
            if (F.radioButtonSlowSpeed.Checked) P.WriteValue(s_csDriverID, "ReadoutSpeed", "2", "");
            F.Dispose();

            // Applies the saved Gain, Offset, speed, TEC limit, clamp and subframe-to-focus
            // setting at once, so the next exposure uses them without reconnecting; effective
            // area, progress bar and bin limit wait for the next connect.
            Common.C_Gain = Convert.ToByte(P.GetValue(s_csDriverID, "Gain", ""));
            Common.C_Offset = Convert.ToByte(P.GetValue(s_csDriverID, "Offset", ""));
            Common.C_ReadoutSpeed = Convert.ToByte(P.GetValue(s_csDriverID, "ReadoutSpeed", ""));

            if (P.GetValue(s_csDriverID, "TECProtect", "") == "false")
                C_MaxPWM = 255;
            else
                C_MaxPWM = 200;
            if (P.GetValue(s_csDriverID, "CLAMP", "") == "false")
                C_Clamp = false;
            else
                C_Clamp = true;
            if (P.GetValue(s_csDriverID, "SubFrameToFocusMode", "") == "false")
                C_SubFrameToFocusMode = false;
            else
                C_SubFrameToFocusMode = true;

            if (Common.C_ReadoutSpeed == 0)
            {
                FS.buttonSpeed.BackColor = Color.FromArgb(128, 255, 128);
                FS.buttonSpeed.Text = "Normal Speed";
            }
            else
            {
                FS.buttonSpeed.BackColor = Color.FromArgb(255, 128, 128);
                FS.buttonSpeed.Text = "High Speed";
            }

            if (!Common.isFocusMode)
            {
                FS.buttonFocus.Text = "Normal Mode";
                FS.buttonFocus.BackColor = Color.FromArgb(128, 255, 128);
            }
            else
            {
                FS.buttonFocus.Text = "Focus Mode";
                FS.buttonFocus.BackColor = Color.FromArgb(255, 128, 128);
            }
        }

        /// <summary>
        /// Does nothing while disconnected. Duration is in seconds and becomes whole milliseconds,
        /// so 2.5 s gives 2500. Bin 3 shows a message and starts nothing, leaving CameraState and
        /// ImageReady as they were.
        /// </summary>
        public void StartExposure(double Duration, bool Light)
        {
            if (C_Connected)
            {
                int milliseconds = (int)(Duration * 1000.0);
                if (C_BinX == 3)
                {
                    MessageBox.Show("Not Support!");
                }
                else
                {
                    // Blocks the caller, polling every 10 ms, until any earlier exposure is idle;
                    // then clears ImageReady and marks the camera exposing before the worker
                    // starts, so callers see the new state at once.
                    while (C_CameraState != CameraStates.cameraIdle) { Thread.Sleep(10); }
                    C_ImageReady = false;
                    C_CameraState = CameraStates.cameraExposing;
                    thread = new Thread(() => Exposure(milliseconds));
                    thread.Start();
                    // Holds the requested seconds, not a measured time.
                    C_LastExposureDuration = Duration;
                }
            }
        }

        /// <summary>
        /// Adds the effective-area offset to the caller's start for bins 1, 2 and 4; in focus mode
        /// only X is shifted here, the row offset going to SKIP_TOP in Exposure as + 7. Example at
        /// bin 1, outside focus mode, StartX and StartY 0: the window starts at 54, 8, and 54 +
        /// 3080 = 3134 columns fit the 3328-pixel line.
        /// </summary>
        public void ChangeStartValue(int Binning)
        {
            if (C_ShowEffArea && !Common.isFocusMode)
            {
                if (Binning == 1)
                {
                    C_StandardStartX = C_StartX + 54;
                    C_StandardStartY = C_StartY + 8;
                }
                else if (Binning == 2)
                {
                    // At bin 2: 28 + 1540 = 1568 of 1664 columns and 14 + 2306 = 2320 rows.
                    C_StandardStartX = C_StartX + 28;
                    C_StandardStartY = C_StartY + 14;
                }
                else if (Binning == 4)
                {
                    // At bin 4: 14 + 770 = 784 of 832 columns and 8 + 1153 = 1161 rows.
                    C_StandardStartX = C_StartX + 14;
                    C_StandardStartY = C_StartY + 8;
                }
            }
            else if (C_ShowEffArea && Common.isFocusMode)
            {
                if (Binning == 1)
                {
                    C_StandardStartX = C_StartX + 54;
                    C_StandardStartY = C_StartY;
                }
                else if (Binning == 2)
                {
                    C_StandardStartX = C_StartX + 28;
                    C_StandardStartY = C_StartY;
                }
                else if (Binning == 4)
                {
                    C_StandardStartX = C_StartX + 14;
                    C_StandardStartY = C_StartY;
                }
            }
            else
            {
                C_StandardStartX = C_StartX;
                C_StandardStartY = C_StartY;
            }
        }

        /// <summary>
        /// Runs on threadDownload and uses reg.devname, P_Size and Total_P[0] from the register
        /// send in Exposure, so it must run only after that send.
        /// </summary>
        public void Download()
        {
            Dll.C_readUSB2B(reg.devname, P_Size, Total_P[0], ImgData, Posi);
        }
        /// <summary>
        /// Runs on the thread StartExposure starts, with Duration in milliseconds. Gain and Offset
        /// come from Common at this point, so changes made in SetupDialog apply from the next
        /// exposure; FS.label4 shows the gain used.
        /// </summary>
        public void Exposure(int Duration)
        {
            // Initial
            reg.devname = DevName;
            reg.Gain = Common.C_Gain;
            FS.label4.Text = reg.Gain.ToString();
            reg.Offset = Common.C_Offset;
            reg.Exptime = (uint)Duration;
            isWrongFocus = false;
            // With SubFrameToFocusMode set and the button showing Normal Mode, a subframe at bins
            // 1/1, 2/2 or 4/4 turns focus mode on and a full frame turns it off. The button text
            // is not changed here, so the check repeats on every exposure and follows each new
            // frame size.
            if (C_SubFrameToFocusMode)
            {
                if (FS.buttonFocus.Text == "Normal Mode")
                {
                    if (C_BinX == 1 && C_BinY == 1)
                    {
                        if (C_StartX != 0 || C_StartY != 0 || C_NumX != C_CameraXSize || C_NumY != C_CameraYSize)
                            Common.isFocusMode = true;
                        else
                            Common.isFocusMode = false;
                    }
                    else if (C_BinX == 2 && C_BinY == 2)
                    {
                        if (C_StartX != 0 || C_StartY != 0 || C_NumX != C_CameraXSize / 2 || C_NumY != C_CameraYSize / 2)
                            Common.isFocusMode = true;
                        else
                            Common.isFocusMode = false;
                    }
                    else if (C_BinX == 4 && C_BinY == 4)
                    {
                        if (C_StartX != 0 || C_StartY != 0 || C_NumX != C_CameraXSize / 4 || C_NumY != C_CameraYSize / 4)
                            Common.isFocusMode = true;
                        else
                            Common.isFocusMode = false;
                    }
                }
            }
            // After the switch above, so the offsets are those of the mode this exposure runs in.
            ChangeStartValue(C_BinX);

            // A subframe outside focus mode is refused: the user is told, ImageReady is raised so
            // the getters return the all-1 frame, and the worker returns without touching the
            // camera.
            if (C_BinX == 1 && C_BinY == 1 && !Common.isFocusMode)
            {
                if (C_StartX != 0 || C_StartY != 0 || C_NumX != C_CameraXSize || C_NumY != C_CameraYSize)
                {
                    MessageBox.Show("Not support the mode,please click Begin Focus button");
                    isWrongFocus = true;
                    C_ImageReady = true;
                    C_CameraState = CameraStates.cameraIdle;
                    return;
                }
                // Full-frame read at bin 1 is 4680 lines of 3328; bins 2 and 4 set VerticalSize to
                // 2340 and 1170 while LineSize stays 3328 and HBIN stays 1.
                reg.LineSize = 3328;
                reg.VerticalSize = 4680;
                reg.SKIP_TOP = 0;
                reg.SKIP_BOTTOM = 0;
                reg.HBIN = 1;
                reg.VBIN = 1;
                P_Size = 3328 * 5 * 2;
                reg.TopSkipPix = 1190;
            }
            else if (C_BinX == 2 && C_BinY == 2 && !Common.isFocusMode)
            {
                if (C_StartX != 0 || C_StartY != 0 || C_NumX != C_CameraXSize/2 || C_NumY != C_CameraYSize / 2)
                {
                    MessageBox.Show("Not support subframe mode,please use Focus Mode");
                    isWrongFocus = true;
                    C_ImageReady = true;
                    C_CameraState = CameraStates.cameraIdle;
                    return;
                }
                reg.LineSize = 3328;
                reg.VerticalSize = 2340;
                reg.SKIP_TOP = 0;
                reg.SKIP_BOTTOM = 0;
                reg.HBIN = 1;
                reg.VBIN = 2;
                P_Size = 3328 * 5 * 2;
                reg.TopSkipPix = 1190;
            }
            else if (C_BinX == 4 && !Common.isFocusMode)
            {
                if (C_StartX != 0 || C_StartY != 0 || C_NumX != C_CameraXSize / 4 || C_NumY != C_CameraYSize / 4)
                {
                    MessageBox.Show("Not support subframe mode,please use Focus Mode");
                    isWrongFocus = true;
                    C_ImageReady = true;
                    C_CameraState = CameraStates.cameraIdle;
                    return;
                }
                reg.LineSize = 3328;
                reg.VerticalSize = 1170;
                reg.SKIP_TOP = 0;
                reg.SKIP_BOTTOM = 0;
                reg.HBIN = 1;
                reg.VBIN = 4;
                P_Size = 3328 * 5 * 2;
                reg.TopSkipPix = 1190;
            }
            else if (Common.isFocusMode)
            {
                // Focus mode reads only the requested rows. In each branch below VerticalSize +
                // SKIP_TOP + SKIP_BOTTOM equals 1170, the bin-4 line count, so NumY and the start
                // row are divided by 4 at bin 1 and by 2 at bin 2. Example at bin 1 without the
                // effective area, NumY 800 and StartY 400: VerticalSize 200, SKIP_TOP 100,
                // SKIP_BOTTOM 870.
                reg.HBIN = 1; reg.VBIN = 99;
                reg.LineSize = 3328;
                reg.TopSkipPix = 1190;
                P_Size = 3328 * 5 * 2;
                // With the effective area 7 more lines are skipped at the top; in the same example
                // SKIP_TOP becomes 107 and SKIP_BOTTOM 863.
                if (C_ShowEffArea)
                {
                    if (C_BinX == 1)
                    {
                        reg.VerticalSize = (ushort)(C_NumY / 4);
                        reg.SKIP_TOP = (ushort)(C_StandardStartY / 4 + 7);
                        reg.SKIP_BOTTOM = (ushort)(1170 - reg.VerticalSize - reg.SKIP_TOP);
                    }
                    else if (C_BinX == 2)
                    {
                        reg.VerticalSize = (ushort)(C_NumY / 2);
                        reg.SKIP_TOP = (ushort)(C_StandardStartY / 2 + 7);
                        reg.SKIP_BOTTOM = (ushort)(1170 - reg.VerticalSize - reg.SKIP_TOP);
                    }
                    else if (C_BinX == 4)
                    {
                        reg.VerticalSize = (ushort)C_NumY;
                        reg.SKIP_TOP = (ushort)(C_StandardStartY  + 7);
                        reg.SKIP_BOTTOM = (ushort)(1170 - reg.VerticalSize - reg.SKIP_TOP);
                    }
                }
                else
                {
                    if (C_BinX == 1)
                    {
                        reg.VerticalSize = (ushort)(C_NumY / 4);
                        reg.SKIP_TOP = (ushort)(C_StandardStartY / 4 );
                        reg.SKIP_BOTTOM = (ushort)(1170 - reg.VerticalSize - reg.SKIP_TOP);
                    }
                    else if (C_BinX == 2)
                    {
                        reg.VerticalSize = (ushort)(C_NumY / 2);
                        reg.SKIP_TOP = (ushort)(C_StandardStartY / 2);
                        reg.SKIP_BOTTOM = (ushort)(1170 - reg.VerticalSize - reg.SKIP_TOP);
                    }
                    else if (C_BinX == 4)
                    {
                        reg.VerticalSize = (ushort)C_NumY;
                        reg.SKIP_TOP = (ushort)(C_StandardStartY );
                        reg.SKIP_BOTTOM = (ushort)(1170 - reg.VerticalSize - reg.SKIP_TOP);
                    }
                }
            }

            // The fields from here on are the same for every exposure apart from DownloadSpeed and
            // CLAMP.
            reg.AMPVOLTAGE = 1;
            if (Common.isFocusMode)
                reg.DownloadSpeed = 1;  //focus mode must use slow download speed
            else
                reg.DownloadSpeed = Common.C_ReadoutSpeed;
            reg.LiveVideo_BeginLine = 0;
            reg.AnitInterlace = 0;
            reg.MultiFieldBIN = 0;
            reg.TgateMode = 0;
            reg.ShortExposure = 0;
            reg.VSUB = 0;
            reg.TransferBIT = 0;
            reg.TopSkipNull = 30;
            reg.MechanicalShutterMode = 0;
            reg.DownloadCloseTEC = 0;
            reg.SDRAM_MAXSIZE = 100;
            reg.ClockADJ = 0;
            reg.ShortExposure = 0;
            reg.ADCSEL = 0;
            reg.Trig = 0;
            if (C_Clamp) reg.CLAMP = 1; else reg.CLAMP = 0;
            reg.MotorHeating = 1;
            reg.WindowHeater = 1;

            // Exposure
            Dll.C_sendRegisterNORRETIAOld(reg, P_Size, Total_P, PatchNumber);
            Dll.beginVideo(reg.devname);
            C_CameraState = CameraStates.cameraExposing;
            // Two waits with the same timing; the second also drives the progress bars on FS.
            if (!isShowProgressBar)
            {
                C_CameraState = CameraStates.cameraExposing;
                DateTime startTime = DateTime.Now;
                int dTime = 0;
                // Exptime is unsigned, so the > 4000 test keeps Exptime - 4000 from wrapping to a
                // huge wait. Exposures of 4000 ms or less go straight to download; 10000 ms waits
                // 6000 ms first. StopExposure ends the wait within one 10 ms sleep.
                if (reg.Exptime > 4000)
                {
                    while (dTime < reg.Exptime - 4000 && !onForceStop)
                    {
                        Thread.Sleep(10);
                        dTime = (int)((DateTime.Now.Ticks - startTime.Ticks) / TimeSpan.TicksPerMillisecond);
                    }
                }
                onForceStop = false;
                // Reading is set and at once replaced by download, so observers normally see only
                // cameraDownload.
                C_CameraState = CameraStates.cameraReading;
                C_CameraState = CameraStates.cameraDownload;
                threadDownload = new Thread(() => Download());
                threadDownload.Start();
                Posi[0] = 0;
                // Busy-waits until the download thread ends.
                while (threadDownload.ThreadState == ThreadState.Running)
                {
                    Thread.Sleep(20);
                }
            }
            else
            {
                C_CameraState = CameraStates.cameraExposing;
                FS.progressBarExpTime.Maximum = 1;
                FS.progressBarExpTime.Value = 0;
                DateTime startTime = DateTime.Now;
                int dTime = 0;
                FS.progressBarExpTime.Maximum = 1;
                FS.progressBarExpTime.Value = 0;
                if (reg.Exptime > 4000)
                {
                    // The exposure bar spans the whole Exptime, but the loop stops Exptime - 4000
                    // ms in, after which the bar jumps to full.
                    if (reg.Exptime != 0) FS.progressBarExpTime.Maximum = (int)reg.Exptime;
                    while (dTime < reg.Exptime - 4000 && !onForceStop)
                    {
                        Thread.Sleep(10);
                        // The value shown is the previous pass's dTime, which is below Exptime -
                        // 4000 and so below Maximum, keeping ProgressBar.Value from throwing
                        // ArgumentOutOfRangeException.
                        FS.progressBarExpTime.Value = dTime;
                        dTime = (int)((DateTime.Now.Ticks - startTime.Ticks) / TimeSpan.TicksPerMillisecond);
                    }
                }
                FS.progressBarExpTime.Value = FS.progressBarExpTime.Maximum;
                onForceStop = false;
                C_CameraState = CameraStates.cameraReading;
                C_CameraState = CameraStates.cameraDownload;
                threadDownload = new Thread(() => Download());
                threadDownload.Start();
                FS.progressBarDownload.Value = 0;
                // The download bar's maximum comes from Total_P[0] filled by the register send;
                // zero keeps the previous maximum.
                if (Total_P[0] != 0) FS.progressBarDownload.Maximum = (int)Total_P[0];
                Posi[0] = 0;
                while (threadDownload.ThreadState == ThreadState.Running)
                {
                    int posit = (int)Posi[0];
                    // Only positions strictly between 0 and Maximum are shown, keeping Value
                    // inside the bar's range.
                    if (posit > 0 && posit < FS.progressBarDownload.Maximum) FS.progressBarDownload.Value = posit;
                    Thread.Sleep(10);
                }
                FS.progressBarDownload.Value = FS.progressBarDownload.Maximum;
            }
            // C_ImageReady is raised before the return to idle unblocks the next StartExposure,
            // so that StartExposure's clearing of it comes last.
            C_ImageReady = true;
            C_CameraState = CameraStates.cameraIdle;
        }

        /// <summary>
        /// In binned pixels like NumX; Exposure treats any nonzero StartX or StartY as a subframe.
        /// </summary>
        public int StartX
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_StartX;
            }
            set
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                C_StartX = value;
            }
        }

        public int StartY
        {
            get
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                return C_StartY;
            }
            set
            {
                if (!C_Connected) throw new Exception("The method or operation is not implemented.");
                C_StartY = value;
            }
        }

        public void StopExposure()
        {
            // Acts only while exposing. The flag ends Exposure's wait early, after which the
            // download still runs, so the image still becomes ready.
            if (C_CameraState == CameraStates.cameraExposing)
            {
                onForceStop = true;
                Dll.sendForceStop(DevName);
            }
        }

        public void AbortExposure()
        {
            // Acts only in the exposing state; once Exposure has moved to download the call does
            // nothing.
            if (C_CameraState == CameraStates.cameraExposing)
            {
                Dll.sendAbortCapture(DevName);
                // Thread.Abort stops Exposure mid-way, so C_ImageReady is never set for this
                // exposure. A reader waiting in ImageArray fails once the camera is idle.
                thread.Abort();
                C_CameraState = CameraStates.cameraIdle;
            }
        }
        #endregion

        #region CCD REG Structure
        /// <summary>
        /// Register block passed by value to sendRegisterNORRETIAOld. Field order and types must
        /// match what the native call expects, so do not reorder or retype fields.
        /// </summary>
        public struct CCDREG
        {
            public string devname;
            public byte Gain; // Gain
            public byte Offset; // Offset
            public uint Exptime; // Exposure Time (the unit is ms)
            public byte HBIN; // HBIN (always 1)
            public byte VBIN; // VBIN
            /// <summary>
            /// Set to 3328 in every setup branch of Exposure.
            /// </summary>
            public ushort LineSize; // every line size
            /// <summary>
            /// 4680, 2340 or 1170 for full frames; the NumY-derived row count in focus mode.
            /// </summary>
            public ushort VerticalSize; // vertical
            public ushort SKIP_TOP; // skip
            public ushort SKIP_BOTTOM; // skip
            public ushort LiveVideo_BeginLine; // livevideo begin line
            public ushort AnitInterlace; // antilnterlace
            public byte MultiFieldBIN; // multifield bin
            public byte AMPVOLTAGE; // amp voltage
            public byte DownloadSpeed; // download speed setting
            public byte TgateMode;

            public byte ShortExposure; // Short Exposure(only 8300)
            public byte VSUB;
            public byte CLAMP;
            public byte TransferBIT;
            public byte TopSkipNull;
            /// <summary>
            /// Also passed as PixShift to the conversion routines; every branch of Exposure sets it
            /// to 1190.
            /// </summary>
            public ushort TopSkipPix; // pixel bias
            public byte MechanicalShutterMode;
            public byte DownloadCloseTEC;
            public byte SDRAM_MAXSIZE; // SDRAM buffer
            public ushort ClockADJ; // clock frequency x(MHz)
            public byte Trig;
            public byte MotorHeating; // motor heating
            public byte WindowHeater; // window heating
            public byte ADCSEL;
        }
        #endregion
    }
}
