/*
 * Checks the MelonPreferences file kept under the test's temp base folder: saving from the menu
 * writes it, values written by hand before Start are clamped, and reset brings a changed setting
 * back.
 */
using System.IO;
using Xunit;

namespace TrueDesktopMod.Tests
{
    public class ConfigTests : Play
    {
        string ConfigFile => Path.Combine(Base, "UserData", "MelonPreferences.cfg");

        [Fact]
        public void SaveWritesTheChangedSettingToTheFile()
        {
            Start();
            string gui = Run("press Escape", "click SETTINGS", "click WEAPON MODE", "click SAVE SETTINGS", "gui");
            Assert.Contains("Saved to UserData/MelonPreferences.cfg", gui);
            // One click on WEAPON MODE flips it, so false in the file means it starts true.
            Assert.Contains("WeaponMode = false", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void HandEditedValuesAreClampedOnLoad()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // The file is written before Start so the values are read at load: Fov 500 shows as
            // 120 and HudLayout 7 as FULL.
            File.WriteAllText(ConfigFile, "[TrueDesktopMod]\nFov = 500\nHudLayout = 7\n");
            Start();
            Assert.Contains("camera: fov 120.0", Run("frames 30", "state"));
            Assert.Contains("HUD LAYOUT:  FULL", Run("press Escape", "click SETTINGS", "click TUNING", "gui"));
        }

        [Fact]
        public void RestoreDefaultsPutsTheBindDefaultsBack()
        {
            Start();
            Run("press Escape", "click SETTINGS", "click TUNING", "click HUD LAYOUT");
            Assert.Contains("HUD LAYOUT:  FULL", Run("gui"));
            string gui = Run("click RESET DEFAULTS", "gui");
            Assert.Contains("Defaults restored", gui);
            Assert.Contains("HUD LAYOUT:  COMPACT", gui);
        }
    }
}
