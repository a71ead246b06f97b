/*
 * Exercises the blueprint library and the undo history through the harness's text commands,
 * checking messages, the UI tree dump, the blueprint folder and the hammer's piece table. Each
 * test makes its own harness, disposed when the method ends, and most start from a saved Hut
 * blueprint. Library tests open the manager with LeftShift+K and press row buttons by label. Undo
 * tests place blueprints, undo them through the LeftShift+U list or UndoPlacement with a history
 * index, and then read back the drops and crates.
 */
using System.IO;
using System.Linq;
using PrefabHammer;
using Xunit;

namespace Tests
{
    public class LibraryUndoTests
    {
        [Fact]
        public void RenameMovesTheFileAndThePiece()
        {
            using var h = new Harness();
            h.SaveHut();
            Assert.Contains("LibRow_Hut", h.Run("press LeftShift+K", "ui"));
            Assert.Contains("MSG Blueprint renamed to 'Cabin'.", h.Run("click Rename", "type Cabin", "click Save"));
            Assert.Equal("Cabin", PrefabHammerPlugin.DeserializeBlueprint(File.ReadAllText(Path.Combine(h.BlueprintsDir, "Cabin.json"))).name);
            Assert.False(File.Exists(Path.Combine(h.BlueprintsDir, "Hut.json")));
            Assert.Contains(h.World.HammerTable.m_pieces, p => p.name == "PrefabHammerPiece_Cabin");
            Assert.Contains("LibRow_Cabin", h.Run("ui"));
            Assert.DoesNotContain("LibRow", h.Run("press LeftShift+K", "ui"));
        }

        [Fact]
        public void RenameRefusesBadOrTakenNamesAndKeepsTheSameName()
        {
            using var h = new Harness();
            h.SaveHut("Hut");
            // Saves a second blueprint, Wall, from hovered piece 2: K opens the name field and
            // Return saves it.
            h.Run("hover 2", "press K", "type Wall", "press Return");
            // The list order is not fixed, so the name is read back; 18 is the length of the
            // PrefabHammerPiece_ prefix, so PrefabHammerPiece_Hut gives Hut.
            string first = PrefabHammerPlugin.m_customPrefabs[0].name.Substring(18), other = first == "Hut" ? "Wall" : "Hut";
            Assert.Contains("MSG Invalid characters in name.", h.Run("click Rename", "type a/b", "click Save"));
            Assert.Contains("MSG A blueprint with that name already exists.", h.Run("type " + other, "click Save"));
            string output = h.Run("type " + first, "click Save", "ui");
            Assert.Contains("LibRow_" + first, output);
            // Saving under its own name is accepted and closes the field.
            Assert.DoesNotContain("InputField", output);
            Assert.Equal(new[] { "Hut.json", "Wall.json" }, Directory.GetFiles(h.BlueprintsDir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void DeleteAsksToConfirmAndArmsOneRowAtATime()
        {
            using var h = new Harness();
            h.SaveHut("Hut");
            h.Run("hover 2", "press K", "type Wall", "press Return");
            // Once the first row's button reads Confirm?, the second click lands on the next row's
            // Delete; a single Confirm? line shows that arming one row disarms the other.
            h.Run("click Delete", "click Delete");
            Assert.Single(h.Run("ui").Split('\n'), l => l.Contains("\"Confirm?\""));
            string second = PrefabHammerPlugin.m_customPrefabs[1].name.Substring(18);
            Assert.Contains("MSG Deleted custom prefab: " + second, h.Run("click Confirm?"));
            Assert.Single(Directory.GetFiles(h.BlueprintsDir));
            Assert.DoesNotContain(h.World.HammerTable.m_pieces, p => p.name == "PrefabHammerPiece_" + second);
        }

        [Fact]
        public void UndoRemovesTheNewestPlacementAndDropsItsResources()
        {
            using var h = new Harness();
            h.SaveHut();
            h.Run("choose Hut", "place 10 0 0", "wait 1", "place 20 0 0", "wait 1");
            string ui = h.Run("press LeftShift+U", "ui");
            Assert.Matches("UndoRow_1 [^\\n]*\\n *Label \"Hut \\(2 pieces, \\d+s ago\\)\"[\\s\\S]*UndoRow_0", ui);
            Assert.Contains("MSG Undid Hut (2 pieces removed)", h.Run("click Undo", "click Confirm?"));
            Assert.DoesNotContain("(20.00", h.Run("pieces"));
            string drops = h.Run("drops");
            // Each removed piece drops its wood half a unit above where it stood: the floor at
            // (20, 0, 0) and the wall at (21, 1, 0).
            Assert.Contains("DROP Wood 2 (20.00, 0.50, 0.00)", drops);
            Assert.Contains("DROP Wood 2 (21.00, 1.50, 0.00)", drops);
            Assert.DoesNotContain("UndoRow", h.Run("press LeftShift+U", "ui"));
        }

        [Fact]
        public void FreeBuildUndoDropsNothingAndChestsEmptyIntoCrates()
        {
            using var h = new Harness();
            h.Run("build piece_chest_wood 0 0 0", "hover 1", "press K", "type Box", "press Return", "click Close", "hover none");
            h.Run("nocost on", "choose Box", "place 10 0 0", "wait 1", "nocost off", "place 20 0 0", "wait 1");
            // Finds the chest's id in the pieces dump, where the first token is the id and the
            // third is the x part of the position.
            int chest = h.Run("pieces").Split('\n').Select(l => l.Split(' ')).Where(p => p.Length > 2 && p[2] == "(20.00,").Select(p => int.Parse(p[0])).Single();
            h.Run("put " + chest + " Wood 30", "give Stone 5", "put " + chest + " Stone 5");
            // Index 1 is the newest, paid placement at x 20, and index 0 is the free-build one at
            // x 10.
            PrefabHammerPlugin.UndoPlacement(1);
            PrefabHammerPlugin.UndoPlacement(0);
            h.Run("frames 1");
            string drops = h.Run("drops");
            // The paid chest refunds wood and its contents go into one crate at the same spot; the
            // free-build chest at x 10 drops nothing.
            Assert.Contains("DROP Wood 10 (20.00, 0.50, 0.00)", drops);
            Assert.Contains("CRATE CargoCrate(Clone) (20.00, 0.50, 0.00): Wood 30, Stone 5\n", drops);
            Assert.DoesNotContain("(10.00", drops);

            h.Run("place 30 0 0", "wait 1");
            // A placement that was paid for still drops nothing when the world's no-craft-cost key
            // is on at undo time.
            ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.NoCraftCost);
            PrefabHammerPlugin.UndoPlacement(0);
            Assert.DoesNotContain("(30.00", h.Run("frames 1", "drops"));
        }

        [Fact]
        public void HistoryKeepsMaxUndoHistoryRecords()
        {
            using var h = new Harness(config: "[Performance]\nMaxUndoHistory = 1\n");
            h.SaveHut();
            h.Run("choose Hut", "place 10 0 0", "wait 1", "place 20 0 0", "wait 1");
            // With a limit of one record, only the newest placement, the one at x 20, stays.
            Assert.Equal(new Vector(20f), new Vector(PrefabHammerPlugin.m_placementHistory.Single().pieces[0].transform.position.x));
        }

        private record Vector(float X);
    }
}
