/*
 * Checks that Settings setters and the license key methods write to the settings file, by calling
 * Load and reading the values back.
 */
using System;
using ObdeDex.Helpers;
using Xunit;

namespace ObdeDex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LicenseKeyIsSavedToTheFileAndRemoved()
        {
            // The GUID makes the key unique, so a key left from an earlier run cannot make the
            // check pass.
            var key = "saved-key-" + Guid.NewGuid();
            Settings.SaveLicenseKey(key);
            // Load re-reads the file, so the assert checks the saved value and not one held only
            // in memory.
            Settings.Load();
            Assert.Contains(key, Settings.GetSavedLicenseKeys());

            Settings.RemoveLicenseKey(key);
            Settings.Load();
            Assert.DoesNotContain(key, Settings.GetSavedLicenseKeys());
        }

        [Fact]
        public void SettingIsWrittenAndReadBackFromTheFile()
        {
            var port = Settings.Port;
            var ignore = Settings.IgnoreInLogDisallowedWhenNoWorkplaces;
            try
            {
                // Setters save at once, since Load right after them reads the new values back. The
                // finally block writes the old values again.
                Settings.Port = 7501;
                Settings.IgnoreInLogDisallowedWhenNoWorkplaces = !ignore;
                Settings.Load();
                Assert.Equal(7501, Settings.Port);
                Assert.Equal(!ignore, Settings.IgnoreInLogDisallowedWhenNoWorkplaces);
            }
            finally
            {
                Settings.Port = port;
                Settings.IgnoreInLogDisallowedWhenNoWorkplaces = ignore;
            }
        }
    }
}
