/*
 * Reads the .NET Framework 4.x release number once per process from the 32-bit view of the local
 * machine registry and turns it into a display name. GetReleaseKey returns the cached number,
 * which Patch compares with Version452 and Version460. GetVersion maps the same number onto
 * version names through thresholds checked in descending order. Two negative sentinels stand for a
 * missing value and a failed read, so both sort below every real release number.
 */
using System;

using Microsoft.Win32;

namespace RalneVan.SecurityPatch.Tls
{
    internal static class DotNetProvider
    {
        private const string PATH = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
        private const string KEY = "Release";

        public const int Version452 = 379893;
        public const int Version460 = 393295;

        private const int Version400 = -1;
        private const int VersionUnknown = -2;

        /// <summary>
        /// Lazy defers the registry read to the first GetReleaseKey call and reuses that result
        /// afterwards, so a registry change made while the program runs is not seen.
        /// </summary>
        private static readonly Lazy<int> m_DotNetReleaseKey = new Lazy<int>(getDotNetReleaseKey);

        public static int GetReleaseKey()
        {
            return m_DotNetReleaseKey.Value;
        }

        public static string GetVersion()
        {
            int releaseKey = GetReleaseKey();
            // The first threshold reached wins; for example 461000 fails 528040, 461808 and 461308
            // but passes 460798, giving ".NET 4.7".
            if (releaseKey >= 528040)
            {
                return ".NET 4.8";
            }
            if (releaseKey >= 461808)
            {
                return ".NET 4.7.2";
            }
            if (releaseKey >= 461308)
            {
                return ".NET 4.7.1";
            }
            if (releaseKey >= 460798)
            {
                return ".NET 4.7";
            }
            if (releaseKey >= 394802)
            {
                return ".NET 4.6.2";
            }
            if (releaseKey >= 394254)
            {
                return ".NET 4.6.1";
            }
            if (releaseKey >= Version460)
            {
                return ".NET 4.6";
            }
            if (releaseKey >= Version452)
            {
                return ".NET 4.5.2";
            }
            if (releaseKey >= 378675)
            {
                return ".NET 4.5.1";
            }
            if (releaseKey >= 378389)
            {
                return ".NET 4.5";
            }
            // A missing value (Version400) falls through to ".NET 4.0"; only a registry failure
            // (VersionUnknown) reports "Unknown".
            if (releaseKey == VersionUnknown)
            {
                return "Unknown";
            }
            return ".NET 4.0";
        }

        private static int getDotNetReleaseKey()
        {
            try
            {
                // The 32-bit view is requested explicitly, so the same key is read whatever the
                // bitness of the process.
                var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using (var v45 = key.OpenSubKey(PATH))
                {
                    object releaseKey = v45?.GetValue(KEY);
                    // A missing value returns the Version400 sentinel.
                    return releaseKey != null ? (int)releaseKey : Version400;
                }
            }
            catch
            {
                // Any failure (access denied, unexpected value type) becomes the VersionUnknown
                // sentinel.
                return VersionUnknown;
            }
        }
    }
}
