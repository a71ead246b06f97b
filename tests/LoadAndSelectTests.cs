/*
 * Checks start-up and the J selection key. Loading must write every setting to the config file,
 * make the blueprint folder, add a Harmony postfix to Hud.Awake and set a flag on the player's
 * ZDO. A selected piece's highlight shows as a change in the pieces dump, and deselecting must
 * restore that dump exactly.
 */
using System.IO;
using HarmonyLib;
using PrefabHammer;
using Xunit;

namespace Tests
{
    public class LoadAndSelectTests
    {
        [Fact]
        public void LoadWritesEverySettingMakesTheFolderAndPatchesTheHud()
        {
            using var h = new Harness();
            string cfg = File.ReadAllText(Path.Combine(h.ConfigDir, "com.prefabhammer.cfg"));
            string[] keys = { "Enabled", "SaveHotkey", "DefaultRadius", "BuildCategory", "SelectHotkey", "PlacementBatchSize", "MaxUndoHistory", "ManagerHotkey", "UndoHotkey",
                "RequirementsPositionX", "RequirementsPositionY", "RequirementsDragKey", "FreeBuildDropResources", "ShowPieceCheatStatus", "RequireHammerForHoverStatus" };
            foreach (string key in keys)
            {
                // The leading newline makes each key match the start of a line.
                Assert.Contains("\n" + key + " = ", cfg);
            }
            Assert.Contains("## Enable or disable the mod on the fly.", cfg);
            Assert.True(Directory.Exists(h.BlueprintsDir));
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Hud), "Awake"));
            Assert.Contains(patches.Postfixes, p => p.owner == "com.prefabhammer");
            // PrefabHammerMod is read with false as the default, so only a stored true passes.
            Assert.True(h.World.Player.GetComponent<ZNetView>().GetZDO().GetBool("PrefabHammerMod", false));
        }

        [Fact]
        public void JTogglesTheHoveredPieceWithItsHighlight()
        {
            using var h = new Harness();
            h.Run("build wood_wall 0 0 0", "build wood_wall 3 0 0", "hover 1");
            string before = h.Run("pieces");
            Assert.Contains("MSG Selected piece (total 1)", h.Run("press J"));
            Assert.NotEqual(before, h.Run("pieces"));
            Assert.Contains("MSG Deselected piece (total 0)", h.Run("press J"));
            Assert.Equal(before, h.Run("pieces"));
            Assert.Contains("MSG No piece hovered to select.", h.Run("hover none", "press J"));
        }

        [Fact]
        public void ClearingTheSelectionByEmptyAimOrUnequipRemovesHighlights()
        {
            using var h = new Harness();
            h.Run("build wood_wall 0 0 0", "hover 1");
            string before = h.Run("pieces");
            h.Run("press J");
            // With nothing hovered, J clears a non-empty selection; with an empty selection it
            // only reports that nothing is hovered.
            Assert.Contains("MSG Cleared selection.", h.Run("hover none", "press J"));
            Assert.Equal(before, h.Run("pieces"));
            // Unequipping the hammer also clears the selection and its highlight.
            h.Run("hover 1", "press J", "equip none");
            Assert.Empty(PrefabHammerPlugin.m_selectedPieces);
            Assert.Equal(before, h.Run("pieces"));
        }
    }
}
