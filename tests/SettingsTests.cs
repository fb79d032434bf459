/*
 * Checks that Settings.Load keeps valid values from the settings file and falls back to defaults
 * for bad ones, and that Pin.Make always gives four digits.
 */
using System;
using System.IO;
using Xunit;

namespace QuaneTix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Bad_values_keep_the_defaults_and_a_fresh_pin_is_made()
        {
            var dir = Path.Combine(Path.GetTempPath(), "quanetix-settings-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("SOLSAVIK_SLIDEREMOTE_DIR", dir);
            // Each of these values is rejected: "12a4" is not four digits, and port 1024 and mode
            // "laser" are refused. So the defaults 8796 and "arrow" hold, and a new PIN is made.
            File.WriteAllText(Path.Combine(Settings.Dir, "settings.txt"), "pin=12a4\nport=1024\nmode=laser\n");
            var s = Settings.Load();
            Assert.Matches("^[0-9]{4}$", s.PinCode);
            Assert.Equal(8796, s.Port);
            Assert.Equal("arrow", s.Mode);

            File.WriteAllText(Path.Combine(Settings.Dir, "settings.txt"), "pin=0007\nport=9000\nmode=page\n");
            s = Settings.Load();
            // Valid values are kept as written, including the PIN's leading zeros.
            Assert.Equal("0007 9000 page", s.PinCode + " " + s.Port + " " + s.Mode);
        }

        [Fact]
        public void Pin_keeps_leading_zeros()
        {
            // A hundred fixed seeds make the run repeatable; each PIN must still be four digits.
            for (int seed = 0; seed < 100; seed++)
                Assert.Matches("^[0-9]{4}$", Pin.Make(new Random(seed)));
        }
    }
}
