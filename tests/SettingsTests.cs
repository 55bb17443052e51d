/*
 * Writes settings into throwaway registry keys, loads them through the registry provider, and
 * checks the values that come out. This covers case-insensitive names, the separate proxy key,
 * fail-mode words and the cap on the wait time.
 */
using ADFS_Plugin.Settings;
using Microsoft.Win32;
using System;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Loads the settings from a test key of their own, holding the given value beside the
        /// credentials, and removes the key.
        /// </summary>
        private static ApplicationSettings Load(string name, object value)
        {
            // Each load gets its own key, so tests cannot see each other's values.
            var path = @"SOFTWARE\AdfsPluginTests\" + Guid.NewGuid().ToString("N");
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                // Token and key are always written, so IsAdapterConfigured can be true. The
                // upper-case SECRETKEY shows that names are matched whatever their case.
                key.SetValue("SystemToken", "token");
                key.SetValue("SECRETKEY", "secret");
                key.SetValue(name, value);
            }
            try
            {
                // Loading happens before the finally deletes the key, so the returned settings
                // must not read the registry afterwards.
                return new WindowsRegistryBasedSettingsProvider { BaseRegistryPath = path }.LoadSettings();
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(path);
            }
        }

        [Fact]
        public void SettingsAreReadFromTheRegistryWhateverTheCaseOfTheirNames()
        {
            var settings = Load("RublonApiServer", "http://127.0.0.1:8080");
            Assert.True(settings.IsAdapterConfigured());
            Assert.Equal("token", settings.SystemToken);
            Assert.Equal("secret", settings.SecretKey);
            Assert.Equal("http://127.0.0.1:8080", settings.ApiUrl);
            // A key that was never created gives unconfigured settings rather than an exception.
            Assert.False(new WindowsRegistryBasedSettingsProvider { BaseRegistryPath = @"SOFTWARE\AdfsPluginTests\None" }.LoadSettings().IsAdapterConfigured());
        }

        [Fact]
        public void ProxySettingsAreReadFromTheProxyKey()
        {
            // proxyRegistry is a static field shared by every provider, so it is swapped for a
            // test key here and restored in the finally.
            var proxyKey = WindowsRegistryBasedSettingsProvider.proxyRegistry;
            WindowsRegistryBasedSettingsProvider.proxyRegistry = @"SOFTWARE\AdfsPluginTests\Proxy" + Guid.NewGuid().ToString("N");
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(WindowsRegistryBasedSettingsProvider.proxyRegistry))
                {
                    key.SetValue("ProxyHost", "127.0.0.1");
                    key.SetValue("ProxyPort", 3128);
                }
                // ProxyMode comes from the main settings key, while host and port come from the
                // proxy key written above.
                var settings = Load("ProxyMode", 1);
                Assert.Equal("127.0.0.1", settings.ProxyHost);
                Assert.Equal(3128, settings.ProxyPort);
                Assert.Equal(1, settings.ProxyMode);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(WindowsRegistryBasedSettingsProvider.proxyRegistry);
                WindowsRegistryBasedSettingsProvider.proxyRegistry = proxyKey;
            }
        }

        [Theory]
        [InlineData("deny", true)]
        [InlineData("SECURE", true)]
        [InlineData("bypass", false)]
        [InlineData("safe", false)]
        [InlineData("other", false)]
        public void FailModeWordsDecideWhetherFailuresBlock(string failMode, bool blocks)
        {
            // Deny and secure block whatever their case; bypass, safe and any other word do not.
            Assert.Equal(blocks, Load("FailMode", failMode).BlockWhenAuthenticationFails);
        }

        [Theory]
        [InlineData("30", 30000)]
        [InlineData("3600", 600000)]
        [InlineData("0", 600000)]
        public void WaitTimeIsInSecondsAndAtMostTenMinutes(string seconds, int milliseconds)
        {
            // Seconds are multiplied by 1000 and capped at 600000. For example, 3600 gives
            // 3600000, which is capped to 600000; 0 also gives 600000.
            Assert.Equal(milliseconds, Load("maxRublonAuthWaitTime", seconds).MaxWaitTimeForRublonAuthenticationMs);
        }
    }
}
