/*
 * Clicks through the pause menu's BONELIB MENU pages and checks the gui text that each Run batch
 * alone prints. The paging test adds a 30-entry page to the library's root page through a static
 * field, and reads which entries are shown by pulling their numbers out of that text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Xunit;

namespace TrueDesktopMod.Tests
{
    public class BoneMenuTests : Play
    {
        [Fact]
        public void ThePauseMenuBrowsesAndChangesTheHelperLibrarysMenu()
        {
            Start();
            string root = Run("press Escape", "click BONELIB MENU", "gui");
            Assert.Contains("Example Settings  →", root);
            Assert.Contains("Infinite Ammo:  OFF", root);
            Assert.Contains("Show Tips:  ON", Run("click Example Settings", "gui"));
            Assert.Contains("Infinite Ammo:  ON", Run("click PARENT PAGE", "click Infinite Ammo", "gui"));
            // Each click names a button by the text it shows at that moment, so this script only
            // works if the label changes after every single step.
            Assert.Contains("Spawn Count: 5", Run("click Count: 1  ▶", "click Count: 2  ▶", "click Count: 3  ▶", "click Count: 4  ▶", "click Count: 5  ▶", "gui"));
            Assert.Contains("Spawn Count: 4", Run("click ◀  Spawn", "gui"));
            Assert.Contains("Time Scale: 0.25", Run("click ◀  Time", "click ◀  Time", "click ◀  Time", "click ◀  Time", "gui"));
            Assert.Contains("Time Scale: 0.5", Run("click Scale: 0.25  ▶", "gui"));
            Assert.Contains("Hello from BoneMenu", Run("click Say Hello"));
        }

        static readonly Page LongList = MakeLongList();
        static Page MakeLongList()
        {
            Page page = Menu.RootPage.CreatePage("Long List");
            for (int i = 1; i <= 30; i++) page.CreateFunction("Entry " + i, () => { });
            return page;
        }

        static int[] Shown(string gui) => Regex.Matches(gui, @"Entry (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        [Fact]
        public void NextAndPrevMoveAPageTheWheelThreeRowsAndBothStopAtTheEnds()
        {
            // Reading the field forces the static page to be built before the host starts.
            Assert.NotNull(LongList);
            Start();
            int[] first = Shown(Run("press Escape", "click BONELIB MENU", "click Long List", "gui"));
            int rows = first.Length;
            // The page must hold more rows than one wheel step moves, and fewer than the whole
            // list.
            Assert.True(rows > 3 && rows < 30);
            Assert.Equal(1, first[0]);
            Assert.Equal(rows + 1, Shown(Run("click NEXT", "gui"))[0]);
            // Worked for 8 visible rows: NEXT shows 9 first, and three more stop at 23 so the last
            // page ends at entry 30. PREV then gives 15, one wheel step down gives 18, and three
            // PREVs stop at 1.
            Assert.Equal(31 - rows, Shown(Run("click NEXT", "click NEXT", "click NEXT", "gui"))[0]);
            Assert.Equal(31 - 2 * rows, Shown(Run("click PREV", "gui"))[0]);
            Assert.Equal(34 - 2 * rows, Shown(Run("scroll -1", "frames 1", "gui"))[0]);
            Assert.Equal(1, Shown(Run("click PREV", "click PREV", "click PREV", "gui"))[0]);
        }
    }
}
