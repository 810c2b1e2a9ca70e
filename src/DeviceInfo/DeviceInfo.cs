/*
 * Reads a machine identifier once through WMI: the static Id field is filled at type
 * initialization with the ProcessorId of the first processor returned.
 */
using System.Management;

namespace DeviceInfo
{
    public sealed class DeviceInfo
    {
        public static readonly string Id = GetDeviceInfo();

        private static string GetDeviceInfo()
        {
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("Select ProcessorId From Win32_processor");
            ManagementObjectCollection mbsList = mbs.Get();
            string ProcessorId = "";
            foreach (ManagementObject mo in mbsList)
            {
                // A missing property becomes an empty string, and the break keeps only the first
                // processor's value.
                ProcessorId = mo["ProcessorId"]?.ToString() ?? "";
                break; 
            }
            return ProcessorId;
        }
    }
}
