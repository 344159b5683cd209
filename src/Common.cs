namespace ASCOM.VALVORIX
{
    /// <summary>
    /// State shared by the driver, its setup dialog and the FastSetting window. The values are
    /// bytes because they go straight into byte fields of the register block.
    /// </summary>
    public static class Common
    {
        public static bool isFocusMode = false;
        // Raised by the FastSetting window; the next CCDTemperature poll saves the settings.
        public static bool FastSettingChanged = false;
        public static byte C_Gain = 0;
        public static byte C_Offset = 0;
        public static byte C_ReadoutSpeed = 0;
    }
}
