/*
 * Tests saving built pieces as named custom pieces by driving a fresh Harness through scripted
 * commands (build, hover, press, type, click). Each test then checks the chat output, the
 * blueprint JSON written to the blueprints folder, or the plugin's registered piece table. A K
 * press or the /prefabsave chat command opens the name prompt, and Return or the Save Combo button
 * commits it, so the commands must come in that order.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PrefabHammer;
using Xunit;

namespace Tests
{
    public class SaveTests
    {
        [Fact]
        public void KThenANameSavesTheHoveredGroupAsACustomPiece()
        {
            using var h = new Harness();
            // Pieces are numbered in build order, so hover 1 targets the floor, yet the wall is
            // saved with it as part of the group.
            h.Run("build wood_floor 0 0 0", "build wood_wall 1 1 0 90", "hover 1");
            Assert.Contains("Saving targeted piece", h.Run("press K", "ui"));
            Assert.Contains("MSG Saved custom piece: Hut!", h.Run("type Hut", "press Return"));
            Assert.Contains("LibRow_Hut", h.Run("ui"));
            Blueprint bp = PrefabHammerPlugin.DeserializeBlueprint(File.ReadAllText(Path.Combine(h.BlueprintsDir, "Hut.json")));
            BlueprintComponent wall = bp.components.Single(c => c.prefabName == "wood_wall");
            // A 90 degree yaw is stored as a quaternion whose Y part is sin(45°) ≈ 0.7071, while
            // the position is kept exactly as built.
            Assert.Equal((1f, 1f, 0f, 0.7071f), (wall.posX, wall.posY, wall.posZ, wall.rotY));
            Piece custom = h.World.HammerTable.m_pieces.Single(p => p.name == "PrefabHammerPiece_Hut").GetComponent<Piece>();
            // The registered piece's first requirement is checked as 4 wood, and its category is
            // looked up through the table's parallel category and label lists.
            Assert.Equal(("$item_wood", 4), (custom.m_resources[0].m_resItem.m_itemData.m_shared.m_name, custom.m_resources[0].m_amount));
            Assert.Equal("Prefab", h.World.HammerTable.m_categoryLabels[h.World.HammerTable.m_categories.IndexOf(custom.m_category)]);
        }

        [Fact]
        public void WithASelectionOnlyTheSelectedPiecesAreSaved()
        {
            using var h = new Harness();
            // J adds the hovered wall to the selection, and hovering none before K shows that a
            // selection can be saved without a target; the unselected floor is left out.
            h.Run("build wood_floor 0 0 0", "build wood_wall 1 1 0 90", "hover 2", "press J", "hover none", "press K", "type Wall", "press Return");
            Assert.Equal(new[] { "wood_wall" }, PrefabHammerPlugin.m_loadedBlueprints["Wall"].components.Select(c => c.prefabName));
        }

        [Fact]
        public void LaterSavesKeepOnePrefabCategory()
        {
            using var h = new Harness();
            h.SaveHut("One");
            // The second save commits through the Save Combo button instead of Return, and both
            // paths must reuse the one Prefab category rather than add a second label.
            h.Run("hover 1", "press K", "type Two", "click Save Combo 2");
            PieceTable table = h.World.HammerTable;
            Assert.Single(table.m_categoryLabels, "Prefab");
            Piece.PieceCategory prefab = table.m_categories[table.m_categoryLabels.IndexOf("Prefab")];
            Assert.All(PrefabHammerPlugin.m_customPrefabs, p => Assert.Equal(prefab, p.GetComponent<Piece>().m_category));
            Assert.Equal(2, PrefabHammerPlugin.m_customPrefabs.Count);
        }

        [Fact]
        public void BlueprintNumbersDoNotDependOnTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German formatting writes 1.5 as "1,5", so the round trip only holds if serializing
            // ignores the thread culture; the finally block restores the culture for later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var bp = new Blueprint { name = "A", components = new[] { new BlueprintComponent { prefabName = "wood_wall", posX = 1.5f, rotW = 1f } } };
                Assert.Equal(1.5f, PrefabHammerPlugin.DeserializeBlueprint(PrefabHammerPlugin.SerializeBlueprint(bp)).components[0].posX);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AnEmptyNameOrNoTargetIsRefused()
        {
            using var h = new Harness();
            // With nothing hovered, K is refused before any prompt opens; Return on an empty name
            // is refused too, and neither path writes a file.
            Assert.Contains("MSG No piece hovered. Target a piece first.", h.Run("press K"));
            Assert.Contains("MSG Cannot save: name is empty.", h.Run("build wood_floor 0 0 0", "hover 1", "press K", "press Return"));
            Assert.Empty(Directory.GetFiles(h.BlueprintsDir));
        }

        [Fact]
        public void ChatCommandOpensTheSaveTabAndOtherLinesAreSent()
        {
            // SaveHotkey is unbound, so the later K press must leave the manager closed and only
            // the chat command opens the save tab.
            using var h = new Harness(config: "[Keybinds]\nSaveHotkey = None\n");
            Assert.Contains("MSG No piece hovered. Target a piece first.", h.Run("chat /prefabsave"));
            h.Run("build wood_floor 0 0 0", "hover 1", "press K");
            Assert.False(PrefabHammerManagerUi.IsOpen);
            string output = h.Run("chat /prefabsave", "type Hut", "press Return", "chat hello");
            // The command line itself is consumed instead of being broadcast, while an ordinary
            // line like hello still goes out under the player's name.
            Assert.DoesNotContain("CHAT Builder: /prefabsave", output);
            Assert.Contains("MSG Saved custom piece: Hut!", output);
            Assert.Contains("CHAT Builder: hello", output);
        }
    }
}
