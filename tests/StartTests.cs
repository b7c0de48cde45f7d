/*
 * Checks that the mod logs its load message, and that starting the host sets the display, connects
 * the fake devices, moves the view from keys and mouse, and opens and closes the pause menu.
 */
using System;
using UnityEngine;
using Xunit;

namespace TrueDesktopMod.Tests
{
    public class StartTests : Play
    {
        [Fact]
        public void OnInitializeMelonLogsThatTheModLoaded()
        {
            // The load message goes to the console, so the console is pointed at Log first.
            Console.SetOut(Log);
            new Core().OnInitializeMelon();
            Assert.Contains("[TrueDesktopMod] TrueDesktopMod loaded", Log.ToString());
        }

        [Fact]
        public void SceneStartConnectsAndTheMenuOpensAndCloses()
        {
            Start();
            string log = Log.ToString();
            Assert.Contains("Display: 1920x1080 fullscreen", log);
            Assert.Contains("Scene initialized: Sandbox Range", log);
            Assert.Contains("Connected to HMD + both controllers", log);
            Assert.Contains("Bypass: fake controllers ready", log);

            Assert.Contains("stick (0.00, 1.00)", Run("hold W", "frames 10", "state"));
            Assert.Contains("yaw 30.0", Run("release W", "mouse 5 0", "frames 1", "state"));
            string menu = Run("press Escape", "gui");
            Assert.Contains("02  //  SETTINGS", menu);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Contains("Mouse sensitivity", Run("click SETTINGS", "gui"));
            // One Escape from the settings page closes the whole menu, since the cursor locks
            // again.
            Run("press Escape");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }
    }
}
