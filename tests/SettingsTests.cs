/*
 * Checks that General and UI config entries change behaviour while running. Each test saves or
 * builds pieces through a Harness, flips a setting with the set command, and reads the resulting
 * UI dump, drop log, piece list or config file. Because a change applies without restarting, one
 * test can compare behaviour before and after it.
 */
using System.IO;
using PrefabHammer;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void HoverTextEndsWithTheCheatStatusWhileTheHammerIsHeld()
        {
            using var h = new Harness();
            h.SaveHut();
            // The Hut is placed once normally and once with nocost on, giving one Clean and one
            // FreeBuild copy; wait 1 lets each placement finish before the next command.
            h.Run("choose Hut", "place 10 0 0", "wait 1", "nocost on", "place 20 0 0", "wait 1", "pieces");
            Assert.Contains("HoverName \"Wood floor [Clean]\"", h.Run("hover 4", "ui"));
            Assert.Contains("HoverName \"Wood floor [FreeBuild]\"", h.Run("hover 6", "ui"));
            Assert.Contains("HoverName \"Wood floor [Clean]\"", h.Run("hover 1", "ui"));
            // Unequipping the hammer hides the tag while RequireHammerForHoverStatus is on.
            // Turning that off brings the tag back, and ShowPieceCheatStatus off hides it whatever
            // the hammer state.
            Assert.Contains("HoverName \"Wood floor\" ", h.Run("equip none", "ui"));
            Assert.Contains("HoverName \"Wood floor [Clean]\"", h.Run("set General RequireHammerForHoverStatus false", "ui"));
            Assert.Contains("HoverName \"Wood floor\" ", h.Run("set General ShowPieceCheatStatus false", "ui"));
        }

        [Fact]
        public void FreeBuildPiecesDropNothingUnlessTheSettingSaysSo()
        {
            using var h = new Harness();
            h.SaveHut();
            // nocost is switched off again before dismantling, so what drops depends on how each
            // piece was built, not on the current cheat state.
            h.Run("nocost on", "choose Hut", "place 10 0 0", "wait 1", "nocost off", "pieces");
            Assert.DoesNotContain("DROP", h.Run("dismantle 4", "drops"));
            // A free-built piece drops nothing until FreeBuildDropResources is on, and then its
            // wood is marked cheated. Both drops appear 0.5 above the piece: the placed wall at
            // (11, 1, 0) and the original floor at (0, 0, 0).
            Assert.Contains("DROP Wood 2 cheated (11.00, 1.50, 0.00)", h.Run("set General FreeBuildDropResources true", "dismantle 5", "drops"));
            Assert.Contains("DROP Wood 2 (0.00, 0.50, 0.00)", h.Run("dismantle 1", "drops"));
        }

        [Fact]
        public void RequirementsDisplayFollowsTheSettingsAndTheDrag()
        {
            using var h = new Harness();
            // The requirements panel starts at (0, -28), and setting RequirementsPositionX moves
            // it immediately.
            Assert.Contains("Requirements (0, -28)", h.Run("menu", "choose wood_wall", "ui"));
            Assert.Contains("Requirements (100, -28)", h.Run("set UI RequirementsPositionX 100", "ui"));
            // A drag without a modifier, or a LeftShift drag starting away from the panel, leaves
            // it in place. Only a LeftShift drag starting on the panel moves it, here by 50 right
            // and 20 down.
            Assert.Contains("Requirements (100, -28)", h.Run("drag None 100 -28 150 -48", "drag LeftShift 400 400 450 380", "ui"));
            Assert.Contains("Requirements (150, -48)", h.Run("drag LeftShift 100 -28 150 -48", "ui"));
            // The dragged position is written back into the plugin's config file.
            string cfg = File.ReadAllText(Path.Combine(h.ConfigDir, "com.prefabhammer.cfg"));
            Assert.Contains("RequirementsPositionX = 150\n", cfg);
            Assert.Contains("RequirementsPositionY = -48\n", cfg);
        }

        [Fact]
        public void DisablingTheModClosesClearsAndHidesItsParts()
        {
            using var h = new Harness();
            h.SaveHut();
            // Opening the menu, selecting piece 1 and opening the manager gives disabling a
            // window, a selection and the Prefab tab to undo.
            h.Run("menu", "hover 1", "press J", "press LeftShift+K");
            string ui = h.Run("set General Enabled false", "ui");
            Assert.False(PrefabHammerManagerUi.IsOpen);
            Assert.Empty(PrefabHammerPlugin.m_selectedPieces);
            Assert.DoesNotContain("PrefabTab", ui);
            Assert.Contains("PieceList (0, 0)", ui);
            // The players dump reports each player's mod state, and it follows the Enabled toggle
            // both ways.
            Assert.Contains("mod false", h.Run("players"));
            Assert.Contains("PrefabTab", h.Run("set General Enabled true", "ui"));
            Assert.Contains("mod true", h.Run("players"));
        }

        [Fact]
        public void OriginScanReportsAndCleanRemovesByDistance()
        {
            using var h = new Harness();
            h.SaveHut();
            UnityEngine.Object.Instantiate(PrefabHammerPlugin.m_customPrefabs[0], new UnityEngine.Vector3(12f, 0f, 0f), UnityEngine.Quaternion.identity);
            h.Run("build wood_wall 4 0 0", "build wood_wall 8 0 0", "build wood_wall 10 0 0", "dismantle 5");
            // The scan counts everything within radius 50 and reports separately the pieces
            // standing exactly on the origin. Clean then removes by distance, yet the wall at (8,
            // 0, 0) is still listed afterwards, and removed pieces drop nothing.
            Assert.Contains("MSG Origin Scan: Found 6 entities (1 at exact 0,0,0)", h.Run("inspect 50"));
            Assert.Contains("MSG Cleaned 5 origin entity/entities near (0,0,0).", h.Run("clean 50"));
            Assert.Contains("wood_wall (8.00, 0.00, 0.00)", h.Run("pieces"));
            Assert.DoesNotContain("DROP", h.Run("drops"));
        }

        [Fact]
        public void MovingDaySharesTheSelectionAndChestModsFeedTheBudget()
        {
            // Loading MovingDay and CraftFromContainers alongside the mod lets the test check that
            // the selection is shared and that chest contents count towards costs.
            using var h = new Harness(mods: "MovingDay,CraftFromContainers");
            h.SaveHut();
            // The two names point at one collection rather than a copy, so a J selection shows up
            // on the MovingDay side at once.
            Assert.Same(MovingDay.MovingDaySelection.m_selectedZDOIDs, PrefabHammerPlugin.m_movingDayZDOIDs);
            h.Run("hover 2", "press J", "hover none");
            Assert.Single(MovingDay.MovingDaySelection.m_selectedPieces);
            Assert.Single(MovingDay.MovingDaySelection.m_selectedZDOIDs);
            h.Run("press J", "build piece_chest_wood 0 0 3", "put 3 Wood 20");
            // Most of the player's own wood is removed and 10 cheated wood is given, so the
            // placement has to draw on the 20 wood in the chest, which the budget log reports as
            // clean.
            h.World.Player.GetInventory().RemoveItem("$item_wood", 78);
            string output = h.Run("give Wood 10 cheated", "choose Hut", "place 10 0 0", "wait 1", "pieces");
            Assert.Contains("[BUDGET] External chest #1 contributed 20 clean items.", output);
            Assert.Contains("wood_wall (11.00, 1.00, 0.00) rot 90 creator Builder colour", output);
        }
    }
}
