/*
 * Turns on TLS 1.2 for .NET Framework clients by writing DWORD values in the local machine
 * registry and an AppContext switch into a program's config file, and undoes the registry part.
 * Install chooses from the cached .NET release number which values to set, and every write goes
 * through installCore, which first saves the old value under a prefixed backup name. RoolBack uses
 * those backups through roolBackCore to restore or delete the originals and then removes the
 * backups. Both stop at the first step that fails and return false.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Win32;

namespace RalneVan.SecurityPatch.Tls
{
    public static class Patch
    {
        private const string BACKUP_PREFIX = "FB-12814_";
        private const string NULL_VALUE = "Null";

        public static bool Install(out bool shouldUpdateDotNet)
        {
            // See also:
            // https://docs.microsoft.com/en-us/security/solving-tls1-problem#support-for-different-operating-systems-and-.net-framework-versions

            int releaseKey = DotNetProvider.GetReleaseKey();
            // The sentinels for a missing or unreadable release number are negative, so they count
            // as below both 4.5.2 and 4.6.
            shouldUpdateDotNet = releaseKey < DotNetProvider.Version452;

            using (var root = Registry.LocalMachine)
            {
                // SchUseStrongCrypto is written only for release numbers below Version460.
                if (releaseKey < DotNetProvider.Version460)
                {
                    if (!install_SchUseStrongCrypto(root)) return false;
                }

                // The two SCHANNEL values have their key created if missing, while the
                // strong-crypto key must already exist or Install returns false.
                if (!install_Tls12ClientDisabledByDefault(root)) return false;
                if (!install_Tls12ClientEnabled(root)) return false;
            }

            // The config file is patched only after every registry write succeeded; an I/O or XML
            // exception here propagates to the caller.
            patchPublisherExeConfig();

            return true;
        }

        private static bool install_SchUseStrongCrypto(RegistryKey root)
        {
            return installCore(root,
                               SchUseStrongCrypto.PATH,
                               SchUseStrongCrypto.NAME,
                               SchUseStrongCrypto.ENABLED);
        }

        private static bool install_Tls12ClientDisabledByDefault(RegistryKey root)
        {
            return installCore(root,
                               Tls12Client_DisabledByDefault.PATH,
                               Tls12Client_DisabledByDefault.NAME,
                               Tls12Client_DisabledByDefault.NOT_DISABLED,
                               shouldExists: false);
        }

        private static bool install_Tls12ClientEnabled(RegistryKey root)
        {
            return installCore(root,
                               Tls12Client_Enabled.PATH,
                               Tls12Client_Enabled.NAME,
                               Tls12Client_Enabled.ENABLED,
                               shouldExists: false);
        }

        private static bool installCore(RegistryKey root, string keyPath, string keyName, int dwordValue, bool shouldExists = true)
        {
            string backupKeyName = BACKUP_PREFIX + keyName;

            // shouldExists chooses between opening an existing key for writing, which gives null
            // when it is absent, and CreateSubKey, which creates the key path as needed.
            using (var key = shouldExists ? root.OpenSubKey(keyPath, true) : root.CreateSubKey(keyPath))
            {
                if (key == null) return false;

                // A backup is written only when none exists, so running Install twice keeps the
                // value from before the first run rather than the patched one.
                if (key.GetValue(backupKeyName) == null)
                {
                    object value = key.GetValue(keyName);
                    // The old value is kept as a string, and an absent value as the NULL_VALUE
                    // marker so rollback deletes instead of restoring.
                    key.SetValue(backupKeyName, value != null ? value.ToString() : NULL_VALUE, RegistryValueKind.String);
                }
                key.SetValue(keyName, dwordValue, RegistryValueKind.DWord);
            }

            return true;
        }

        private static bool patchPublisherExeConfig()
        {
            const string ROOT_DIRECTORY = "RalneVan";
            const string PROGRAM_SEARCH_PATTERN = "RalneVan Publisher *";
            const string CONFIG_FILE_NAME = "Publisher2.exe.config";

            // Only the 32-bit Program Files folder is searched; every matching direct subfolder
            // holding the config file is patched, and true means at least one was.
            var ralneVan_ProgramFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ROOT_DIRECTORY);
            if (!Directory.Exists(ralneVan_ProgramFolderPath)) return false;

            bool isPatched = false;
            var rootDirInfo = new DirectoryInfo(ralneVan_ProgramFolderPath);
            foreach (var programDirInfo in rootDirInfo.EnumerateDirectories(PROGRAM_SEARCH_PATTERN))
            {
                string configPath = Path.Combine(programDirInfo.FullName, CONFIG_FILE_NAME);
                if (File.Exists(configPath))
                {
                    patchPublisherExeConfig(configPath);
                    isPatched = true;
                }
            }
            return isPatched;
        }

        private static void patchPublisherExeConfig(string configPath)
        {
            var config = XDocument.Load(configPath);
            var runtimeElement = getOrAddElement(config.Root, PublisherConfig.RUNTIME);

            var switchesElement = getOrAddElement(runtimeElement, PublisherConfig.Switches.ROOT_NAME);
            var valueAttribute = switchesElement.Attribute(PublisherConfig.Switches.ATTRIBUTE_NAME);
            if (valueAttribute == null)
            {
                valueAttribute = new XAttribute(PublisherConfig.Switches.ATTRIBUTE_NAME, string.Empty);
                switchesElement.Add(valueAttribute);
            }

            // RemoveEmptyEntries drops pieces from doubled or trailing separators, so an empty or
            // newly added attribute yields an empty list.
            var switches = valueAttribute.Value.Split(new[] { PublisherConfig.Switches.SEPARATOR }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The switch is matched by its name prefix, so an existing setting such as one ending
            // in =true is found and replaced.
            int sch_strong_cryptoIndex = switches.FindIndex(opt => opt.StartsWith(PublisherConfig.Switches.SCH_USE_STRONG_CRYPTO_KEY));

            if (sch_strong_cryptoIndex != -1)
            {
                // When the exact setting is already present the method returns without saving,
                // leaving the file untouched.
                if (string.Equals(switches[sch_strong_cryptoIndex], PublisherConfig.Switches.SCH_USE_STRONG_CRYPTO_SETTING)) return;
                switches[sch_strong_cryptoIndex] = PublisherConfig.Switches.SCH_USE_STRONG_CRYPTO_SETTING;
            }
            else
            {
                switches.Add(PublisherConfig.Switches.SCH_USE_STRONG_CRYPTO_SETTING);
            }

            // For example "A;Switch.System.Net.DontEnableSchUseStrongCrypto=true" becomes
            // "A;Switch.System.Net.DontEnableSchUseStrongCrypto=false", and an empty value becomes
            // just the setting.
            valueAttribute.SetValue(string.Join(PublisherConfig.Switches.SEPARATOR, switches));

            config.Save(configPath);
        }

        private static XElement getOrAddElement(XElement rootElement, string innerElementName)
        {
            // Only the first direct child with that name is used; when there is none, an empty
            // element is appended and returned.
            var innerElement = rootElement.Element(innerElementName);
            if (innerElement == null)
            {
                innerElement = new XElement(innerElementName);
                rootElement.Add(innerElement);
            }
            return innerElement;
        }

        public static bool RoolBack()
        {
            // All three values are rolled back whatever the .NET release, each treating a missing
            // key or backup as success.
            using (var root = Registry.LocalMachine)
            {
                if (!roolBack_SchUseStrongCrypto(root)) return false;
                if (!roolBack_Tls12ClientDisabledByDefault(root)) return false;
                if (!roolBack_Tls12ClientEnabled(root)) return false;
            }

            return true;
        }

        private static bool roolBack_SchUseStrongCrypto(RegistryKey root)
        {
            return roolBackCore(root,
                                SchUseStrongCrypto.PATH,
                                SchUseStrongCrypto.NAME,
                                shouldExists: false);
        }

        private static bool roolBack_Tls12ClientDisabledByDefault(RegistryKey root)
        {
            return roolBackCore(root,
                                Tls12Client_DisabledByDefault.PATH,
                                Tls12Client_DisabledByDefault.NAME,
                                shouldExists: false);
        }

        private static bool roolBack_Tls12ClientEnabled(RegistryKey root)
        {
            return roolBackCore(root,
                                Tls12Client_Enabled.PATH,
                                Tls12Client_Enabled.NAME,
                                shouldExists: false);
        }

        private static bool roolBackCore(RegistryKey root, string keyPath, string keyName, bool shouldExists = true)
        {
            string backupKeyName = BACKUP_PREFIX + keyName;

            using (var key = root.OpenSubKey(keyPath, true))
            {
                // A missing key or backup returns !shouldExists; every caller passes false, so
                // both mean nothing to undo.
                if (key == null) return !shouldExists;

                object backupValue = key.GetValue(backupKeyName);
                if (backupValue == null) return !shouldExists;

                // The NULL_VALUE marker means the value did not exist before Install, so it is
                // deleted; otherwise the stored string is written back as a DWORD.
                if (object.Equals(backupValue, NULL_VALUE))
                {
                    key.DeleteValue(keyName, false);
                }
                else
                {
                    key.SetValue(keyName, backupValue, RegistryValueKind.DWord);
                }

                // Removing the backup lets a later Install take a fresh one.
                key.DeleteValue(backupKeyName, false);
            }

            return true;
        }

        private static class SchUseStrongCrypto
        {
            // See also:
            // https://docs.microsoft.com/en-us/security/solving-tls1-problem#support-for-different-operating-systems-and-.net-framework-versions

            private const string PATH_FOR_x64_OS = @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319";
            private const string PATH_FOR_x86_OS = @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319";

            /// <summary>
            /// The path follows the operating system's bitness, not the process's.
            /// </summary>
            public static string PATH => !Environment.Is64BitOperatingSystem ? PATH_FOR_x86_OS : PATH_FOR_x64_OS;

            public const string NAME = "SchUseStrongCrypto";
            public const int ENABLED = 1;
        }

        private static class Publisher
        {
            public const string ROOT_DIRECTORY = "RalneVan";
            public const string PROGRAM_SEARCH_PATTERN = "RalneVan Publisher *";
            public const string CONFIG_FILE_NAME = "Publisher2.exe.config";
        }
        private static class PublisherConfig
        {
            public const string RUNTIME = "runtime";

            public static class Switches
            {
                public const string ROOT_NAME = "AppContextSwitchOverrides";
                public const string ATTRIBUTE_NAME = "value";
                public const string SEPARATOR = ";";

                public const string SCH_USE_STRONG_CRYPTO_KEY = "Switch.System.Net.DontEnableSchUseStrongCrypto";
                public const string SCH_USE_STRONG_CRYPTO_SETTING = "Switch.System.Net.DontEnableSchUseStrongCrypto=false";
            }
        }
        private static class Tls12Client_DisabledByDefault
        {
            public const string PATH = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client";
            public const string NAME = "DisabledByDefault";
            public const int NOT_DISABLED = 0x00000000;
        }
        private static class Tls12Client_Enabled
        {
            public const string PATH = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client";
            public const string NAME = "Enabled";
            public const int ENABLED = 0x00000001;
        }
    }
}
