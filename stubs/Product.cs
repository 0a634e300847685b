// Stands in for the maker's install helpers (RennoLix.RTX64.Utility.Product and the feature ids of
// RennoLix.RTX64.SolutionProject and RennoLix.RTX64.RTSS), which can't be had: only the members
// that the tray calls.
using Microsoft.Win32;
using RennoLix.RTX64.Config;
using RennoLix.RTX64.RTSS;
using RennoLix.RTX64.SolutionProject;

namespace RennoLix.RTX64.SolutionProject
{
    public enum kFeatureId
    {
        kFtRTX64Server
    }
}

namespace RennoLix.RTX64.RTSS
{
    public enum kSubComponent
    {
        kSubComponent_Server
    }
}

namespace RennoLix.RTX64.Utility
{
    public static class Product
    {
        /// <summary>
        /// Installed features are string values under HKLM\SOFTWARE\RennoLix\Features\&lt;product&gt;,
        /// each holding the feature's install path.
        /// </summary>
        private const string FeaturesKey = @"SOFTWARE\RennoLix\Features\";

        /// <summary>
        /// True, with the install path, when the product's feature of the given level is installed.
        /// </summary>
        public static bool IsFeatureInstalledEx(string product, int level, out string path)
        {
            return IsFeatureInstalled(product, level.ToString(), out path);
        }

        public static bool IsFeatureInstalledEx(string product, kFeatureId feature, out string path)
        {
            return IsFeatureInstalled(product, feature.ToString(), out path);
        }

        public static bool IsFeatureInstalledEx(string product, kFeatureId feature, kSubComponent sub, out string path)
        {
            return IsFeatureInstalled(product, feature + @"\" + sub, out path);
        }

        private static bool IsFeatureInstalled(string product, string valueName, out string path)
        {
            path = RTX64Registry.ReadRegistry(Registry.LocalMachine, FeaturesKey + product, valueName) as string;
            if (path != null)
                return true;
            path = string.Empty;
            return false;
        }
    }
}
