/*
 * Checks the spawn menu opened with Tab and its category, subcategory and search filters, the
 * pallet-file fallback when the warehouse is empty, level and avatar loading, and the quick
 * commands page on C. Each test reads gui text or the host's state dump; start-up messages are
 * checked against the whole Log.
 */
using System.IO;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using TrueDesktopMod.Example;
using UnityEngine;
using Xunit;

namespace TrueDesktopMod.Tests
{
    public class SpawnTests : Play
    {
        [Fact]
        public void SpawnAtTheCrosshairThenUndoNewestFirst()
        {
            Start();
            // Looking down first aims the crosshair at the spot where the first M1911 appears,
            // (0.00, 0.30, 2.10).
            Run("mouse 0 -5", "frames 1", "press Tab");
            Assert.Contains("1-1 of 1", Run("click Guns", "type m19", "gui"));
            Run("click M1911", "click Guns", "click M1911", "press Escape");
            Assert.Contains("spawned: M1911 at (0.00, 0.30, 2.10), M1911 at", Run("state"));
            // Three Z presses undo the two spawns newest first, counting down what is left, and
            // the third finds nothing, after which the state list is empty.
            string log = Run("press Z", "press Z", "press Z");
            Assert.Contains("Undo spawn: M1911 (1 left)", log);
            Assert.Contains("Undo spawn: M1911 (0 left)", log);
            Assert.Contains("Undo spawn: nothing to undo", log);
            // Removing carriage returns lets the check hold whichever line ending the platform
            // writes.
            Assert.Contains("spawned: \n", Run("state").Replace("\r", ""));
        }

        [Fact]
        public void AnEmptyWarehouseFallsBackToThePalletFile()
        {
            string mods = Path.Combine(Base, "Mods");
            Directory.CreateDirectory(mods);
            // The sample pallet file is copied into the base Mods folder before Start, and
            // warehouse false leaves the host to find it by scanning.
            File.Copy(Path.Combine(Host.ExampleDir, "Mods", "SamplePallet", "sample.pallet.json"), Path.Combine(mods, "sample.pallet.json"));
            Start(warehouse: false);
            string gui = Run("press Tab", "gui");
            Assert.Contains("Catalog scan via pallet JSON (1 files, 1 parsed): 3 spawnables, 1 levels, 1 avatars", Log.ToString());
            Assert.Contains("Crowbar  ·  Sample Pallet", gui);
            Assert.Contains("Runner  ·  Sample Pallet", Run("press Escape", "press Escape", "click AVATARS", "gui"));
        }

        [Fact]
        public void CategorySubcategoryAndSearchNarrowTheList()
        {
            Start();
            Run("press Tab");
            Assert.Contains("1-2 of 2", Run("click NPCs", "gui"));
            string zombie = Run("click Zombie", "gui");
            Assert.Contains("Ford Zombie", zombie);
            Assert.DoesNotContain("Security Agent", zombie);
            Assert.Contains("0 items", Run("click All", "type zzz", "gui"));
            // Three backspaces remove the zzz search text, so the Other list shows its items
            // again.
            Assert.Contains("Rubber Duck", Run("click REFRESH", "click Other", "type \b\b\b", "gui"));
        }

        [Fact]
        public void LevelAndAvatarClicksLoadAndSwap()
        {
            Start();
            Run("press Escape", "click LEVEL SELECT", "click Rooftop", "frames 1");
            Assert.Contains("Scene initialized: Rooftop Course", Log.ToString());
            Assert.Contains("avatar Example.Core.Avatar.HeavyFrame", Run("press Escape", "click AVATARS", "click Heavy", "state"));
        }

        [Fact]
        public void QuickCommandsClearNpcsToggleTheirAiAndKeepHealthUp()
        {
            Start();
            Run("press C", "click NPC AI");
            // One NPC AI click disables every AIBrain; the second click turns the two back on.
            Assert.All(Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.From(typeof(AIBrain))), b => Assert.False(((Behaviour)b).enabled));
            Assert.Contains("NPC AI ON (2 NPC(s) changed)", Run("click NPC AI"));
            Assert.Contains("Cleared 2 NPC(s)", Run("click CLEAR ALL"));
            Assert.Contains("removed: NullBody Enemy, Ford Zombie", Run("state"));
            Run("click GOD MODE");
            var health = Host.Level.Rig.GetComponent<RigManager>().health;
            // With GOD MODE on, health dropped to 20 is back at 100 one frame later.
            health.curr_Health = 20f;
            Run("frames 1");
            Assert.Equal(100f, health.curr_Health);
        }
    }
}
