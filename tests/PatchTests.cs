using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Win32;
using Xunit;

// The registry is one for the whole machine, so no two tests may use it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalneVan.SecurityPatch.Tls.Tests
{
    /// <summary>
    /// Runs Patch on Mono's registry, which keeps HKEY_LOCAL_MACHINE under /etc/mono/registry; the
    /// keys a test creates are deleted again afterwards.
    /// </summary>
    public class PatchTests : IDisposable
    {
        #region Fields

        // Mono reports a 64-bit OS, so Patch uses the WOW6432Node path.
        private const string DOTNET_PATH = @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319";
        private const string TLS12_CLIENT_PATH = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client";

        private readonly string[] m_CreatedKeys;

        #endregion Fields

        public PatchTests()
        {
            m_CreatedKeys = new[] { firstMissingKey(DOTNET_PATH), firstMissingKey(TLS12_CLIENT_PATH) };
        }

        public void Dispose()
        {
            foreach (string path in m_CreatedKeys.Where(p => p != null))
            {
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
            }
        }

        [Fact]
        public void Install_WritesTls12ValuesAndKeepsTheFirstBackups()
        {
            prepareDotNet4Machine();

            Assert.True(Patch.Install(out bool shouldUpdateDotNet));
            Assert.True(shouldUpdateDotNet);
            Assert.True(Patch.Install(out _));

            using (var dotNet = Registry.LocalMachine.OpenSubKey(DOTNET_PATH))
            using (var client = Registry.LocalMachine.OpenSubKey(TLS12_CLIENT_PATH))
            {
                Assert.Equal(1, dotNet.GetValue("SchUseStrongCrypto"));
                Assert.Equal("Null", dotNet.GetValue("FB-12814_SchUseStrongCrypto"));
                Assert.Equal(0, client.GetValue("DisabledByDefault"));
                Assert.Equal("Null", client.GetValue("FB-12814_DisabledByDefault"));
                Assert.Equal(1, client.GetValue("Enabled"));
                Assert.Equal("0", client.GetValue("FB-12814_Enabled"));
            }
        }

        [Fact]
        public void Install_WithoutDotNet4Key_Fails()
        {
            Assert.False(Patch.Install(out _));
        }

        [Fact]
        public void Install_SetsStrongCryptoSwitchInPublisherConfig()
        {
            prepareDotNet4Machine();
            string oldDirectory = Environment.CurrentDirectory;
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string configDirectory = Path.Combine(tempDirectory, "RalneVan", "RalneVan Publisher 1");
            string configPath = Path.Combine(configDirectory, "Publisher2.exe.config");
            Directory.CreateDirectory(configDirectory);
            File.WriteAllText(configPath, "<configuration><runtime><AppContextSwitchOverrides value=\"Switch.Other=true;Switch.System.Net.DontEnableSchUseStrongCrypto=true\" /></runtime></configuration>");
            try
            {
                // Under Mono the Program Files (x86) folder is empty, so the search starts here.
                Environment.CurrentDirectory = tempDirectory;
                Assert.True(Patch.Install(out _));

                var switches = XDocument.Load(configPath).Root.Element("runtime").Element("AppContextSwitchOverrides");
                Assert.Equal("Switch.Other=true;Switch.System.Net.DontEnableSchUseStrongCrypto=false", switches.Attribute("value").Value);
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
                Directory.Delete(tempDirectory, true);
            }
        }

        [Fact]
        public void RoolBack_RestoresOldValuesAndRemovesBackups()
        {
            prepareDotNet4Machine();
            Assert.True(Patch.Install(out _));

            Assert.True(Patch.RoolBack());
            Assert.True(Patch.RoolBack());

            using (var dotNet = Registry.LocalMachine.OpenSubKey(DOTNET_PATH))
            using (var client = Registry.LocalMachine.OpenSubKey(TLS12_CLIENT_PATH))
            {
                Assert.Empty(dotNet.GetValueNames());
                Assert.Equal(new[] { "Enabled" }, client.GetValueNames());
                Assert.Equal(0, client.GetValue("Enabled"));
            }
        }

        /// <summary>
        /// As on Windows with .NET 4 and no Release value: the framework key exists, and TLS 1.2
        /// has an old Enabled value.
        /// </summary>
        private static void prepareDotNet4Machine()
        {
            Registry.LocalMachine.CreateSubKey(DOTNET_PATH).Dispose();
            using (var client = Registry.LocalMachine.CreateSubKey(TLS12_CLIENT_PATH))
            {
                client.SetValue("Enabled", 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Returns the outermost key of the path that is missing or empty, or null when none is, so
        /// that deleting it removes what the test wrote. Mono shows SOFTWARE as an empty key even
        /// where it has none.
        /// </summary>
        private static string firstMissingKey(string path)
        {
            string[] names = path.Split('\\');
            for (int i = 1; i <= names.Length; i++)
            {
                string keyPath = string.Join(@"\", names.Take(i));
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key == null || key.SubKeyCount + key.ValueCount == 0) return keyPath;
                }
            }
            return null;
        }
    }
}
