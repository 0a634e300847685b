// Stands in for the maker's library RennoLix.RTX64.Config, which can't be had: only the member that
// the programs call.
using Microsoft.Win32;

namespace RennoLix.RTX64.Config
{
    public static class RTX64Registry
    {
        /// <summary>
        /// Reads a value under root\subKey. Returns null when the key or the value is missing.
        /// </summary>
        public static object ReadRegistry(RegistryKey root, string subKey, string valueName)
        {
            using (var key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName);
            }
        }
    }
}
