/*
 * Checks the build menu's prefab tabs and the placement of saved blueprints through the harness.
 * Placement tests save or write a blueprint, choose it and place it at a position with an optional
 * turn. They wait for spawning to finish, then read the pieces dump for position, rotation,
 * creator and the cheated or freebuild flags, and read the inventory for the cost.
 */
using System.IO;
using System.Linq;
using PrefabHammer;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PlaceTests
    {
        [Fact]
        public void BuildMenuShowsThePrefabTabsAndFollowsTheHammer()
        {
            using var h = new Harness();
            h.SaveHut();
            string ui = h.Run("menu", "click Prefab", "ui");
            Assert.Contains("PrefabHammer_SecondTabRow (0, -30)\n        PrefabTab (0, 0)\n          Text \"Prefab\"", ui);
            Assert.Contains("PieceList (0, -35)\n      Piece \"Hut\"", ui);
            Assert.Contains("Text \"Prefabs\"", ui);
            Assert.Contains("Text \"Hut\"", h.Run("click Prefabs", "ui").Split("BuildUi")[1]);
            // Unequipping the hammer takes the blueprint pieces out of its table, and equipping it
            // puts them back.
            h.Run("menu", "equip none", "menu");
            Assert.DoesNotContain(h.World.HammerTable.m_pieces, p => p.name.StartsWith("PrefabHammerPiece_"));
            h.Run("menu", "equip hammer", "menu");
            Assert.Contains(h.World.HammerTable.m_pieces, p => p.name == "PrefabHammerPiece_Hut");
        }

        [Fact]
        public void SearchTermsAreBuiltForARequirementWithoutAnItem()
        {
            using var h = new Harness();
            var button = new GameObject("b").AddComponent<BuildUiPieceButton>();
            button.Piece = h.World.HammerTable.m_pieces[0].GetComponent<Piece>();
            // An empty requirement is put ahead of the real one and adds no search term.
            button.Piece.m_resources = new[] { new Piece.Requirement(), button.Piece.m_resources[0] };
            button.RefreshSearchTerm();
            Assert.Equal(new[] { "woodwall", "wood" }, button.SearchTerms);
        }

        [Fact]
        public void PlacingSpawnsTheSavedPiecesTurnedAndTakesTheCost()
        {
            using var h = new Harness();
            h.SaveHut();
            // A batch size of 1 spawns the two pieces in two steps, giving the 1/2 message. Turned
            // 90 degrees, the wall's offset (1, 1, 0) becomes (0, 1, -1), so it lands at (10, 1,
            // 4), and its own 90 turn adds up to 180.
            string output = h.Run("set Performance PlacementBatchSize 1", "choose Hut", "place 10 0 5 90", "wait 1", "pieces", "inventory");
            Assert.Contains("MSG Placing Hut... 1/2", output);
            Assert.Contains("MSG Placed Hut (2 pieces)", output);
            Assert.Contains("wood_floor (10.00, 0.00, 5.00) rot 90 creator Builder colour", output);
            Assert.Contains("wood_wall (10.00, 1.00, 4.00) rot 180 creator Builder colour", output);
            Assert.DoesNotContain("(Clone)", h.Run("pieces"));
            Assert.Contains("ITEM Wood 96", output);
            Assert.Single(PrefabHammerPlugin.m_placementHistory);
        }

        [Fact]
        public void PiecesBeyondTheCleanBudgetAreCheatedAndFreeBuildMarksAll()
        {
            using var h = new Harness();
            h.SaveHut();
            // Most of the clean wood is taken away, so it covers only the floor, and the wall is
            // paid from the wood given as cheated.
            h.World.Player.GetInventory().RemoveItem("$item_wood", 98);
            string output = h.Run("give Wood 10 cheated", "choose Hut", "place 10 0 0", "wait 1", "pieces");
            Assert.Contains("wood_floor (10.00, 0.00, 0.00) rot 0 creator Builder colour", output);
            Assert.Contains("wood_wall (11.00, 1.00, 0.00) rot 90 creator Builder cheated colour", output);
            // Free build marks every piece both cheated and freebuild.
            output = h.Run("nocost on", "place 20 0 0", "wait 1", "pieces");
            Assert.Contains("wood_floor (20.00, 0.00, 0.00) rot 0 creator Builder cheated freebuild", output);
            Assert.Contains("wood_wall (21.00, 1.00, 0.00) rot 90 creator Builder cheated freebuild", output);
        }

        [Fact]
        public void AComponentWithAMissingPrefabIsSkipped()
        {
            using var h = new Harness();
            var bp = new Blueprint { name = "Odd", description = "", components = new[]
            {
                new BlueprintComponent { prefabName = "no_such_piece", rotW = 1f },
                new BlueprintComponent { prefabName = "wood_floor", posX = 2f, rotW = 1f },
            } };
            File.WriteAllText(Path.Combine(h.BlueprintsDir, "Odd.json"), PrefabHammerPlugin.SerializeBlueprint(bp));
            string output = h.Run("wait 3", "choose Odd", "place 5 0 0", "wait 1", "pieces");
            Assert.Contains("ERROR [PrefabHammer] Spawner ERROR: Prefab 'no_such_piece' not found in ZNetScene!", output);
            // The floor's x offset of 2 puts it at 7 when placed at 5.
            Assert.Contains("wood_floor (7.00, 0.00, 0.00)", output);
        }
    }
}
