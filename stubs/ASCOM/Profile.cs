// Stand-in for the ASCOM Platform's ASCOM.Helper.Profile: stores each driver's values under
// HKCU\Software\ASCOM\<device type> Drivers\<driver id> with Microsoft.Win32.Registry (kept in
// files under Mono), so they outlast the object and the process.
using Microsoft.Win32;

namespace ASCOM.Helper
{
    public class Profile
    {
        public string DeviceTypeV { get; set; }

        private string DriverKey(string DriverID)
        {
            return @"Software\ASCOM\" + DeviceTypeV + @" Drivers\" + DriverID;
        }

        private string ValueKey(string DriverID, string SubKey)
        {
            return SubKey == "" ? DriverKey(DriverID) : DriverKey(DriverID) + @"\" + SubKey;
        }

        /// <summary>
        /// The driver's key holds its description as default value, which the Chooser lists.
        /// </summary>
        public void Register(string DriverID, string DescriptiveName)
        {
            WriteValue(DriverID, "", DescriptiveName, "");
        }

        public void Unregister(string DriverID)
        {
            Registry.CurrentUser.DeleteSubKeyTree(DriverKey(DriverID), false);
        }

        /// <summary>
        /// A value never written reads as "". Name "" is the driver's description.
        /// </summary>
        public string GetValue(string DriverID, string Name, string SubKey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ValueKey(DriverID, SubKey)))
            {
                return key == null ? "" : (string)key.GetValue(Name, "");
            }
        }

        public void WriteValue(string DriverID, string Name, string Value, string SubKey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ValueKey(DriverID, SubKey)))
            {
                key.SetValue(Name, Value);
            }
        }
    }
}
