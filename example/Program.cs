/*
 * Drives the plug-in from text commands. Main reads flag/value option pairs and builds a World
 * with optional networking. It then passes each standard-input line to Commands.Run until input
 * ends or a quit line arrives. Run dispatches a line to a world action or to a query that prints
 * what is shown, then always advances the engine by one frame so the plug-in reacts before the
 * next line. Pieces get fixed 1-based numbers in first-seen order, which later commands use to
 * refer back to them. Key presses, mouse drags and UI clicks are simulated by setting Input state
 * around EngineLoop.RunFrame calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GUIFramework;
using PrefabHammer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>The start program: builds the world, then runs the commands read from standard input.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dir = ".", name = "Builder", mods = null;
            int listen = 0, connect = 0;
            // Options are read in pairs, and the loop stops before a flag that has no value after
            // it, so a lone trailing "--dir" is ignored rather than rejected.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[i + 1]; break;
                    case "--name": name = args[i + 1]; break;
                    // int.Parse throws on a non-number, and Main has no catch, so a bad port ends
                    // the start.
                    case "--listen": listen = int.Parse(args[i + 1]); break;
                    case "--connect": connect = int.Parse(args[i + 1]); break;
                    case "--mods": mods = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            // --mods takes a comma list of assembly names, so "A,B" makes World load two
            // assemblies before the plug-in starts.
            var world = new World(dir, name, mods?.Split(','));
            // Zero, the default, skips both calls, so the process stays offline unless a port is
            // given.
            if (listen > 0) ZNet.instance.Listen(listen);
            if (connect > 0) ZNet.instance.Connect(connect);
            var commands = new Commands(world);
            string line;
            // Stops on end of input, where ReadLine gives null, or when Run returns false, which
            // only the quit command does.
            while ((line = Console.ReadLine()) != null && commands.Run(line)) { }
        }
    }

    /// <summary>The commands of the start program; each runs at least one frame and prints what the player would see.</summary>
    public class Commands
    {
        private readonly World m_world;
        /// <summary>
        /// A piece's printed number is its index here plus one. This class only ever adds entries,
        /// so numbers stay fixed even after a piece is dismantled.
        /// </summary>
        private readonly List<Piece> m_numbers = new List<Piece>();

        public Commands(World world) => m_world = world;

        private Player Player => m_world.Player;
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => v.ToString("F2");

        /// <summary>
        /// The first piece passed gets 1, the next 2, and a repeat gets its old number back. Both
        /// Contains and IndexOf scan the list, so each call is linear in the number of pieces seen.
        /// </summary>
        public int Number(Piece p)
        {
            if (!m_numbers.Contains(p)) m_numbers.Add(p);
            return m_numbers.IndexOf(p) + 1;
        }

        /// <summary>
        /// Inverse of Number. "0" or a number past the list throws ArgumentOutOfRangeException,
        /// which is an ArgumentException, so Run reports it instead of failing.
        /// </summary>
        public Piece PieceNumber(string n) => m_numbers[int.Parse(n) - 1];

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.RunFrame();
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Run(string line)
        {
            line = line.Trim();
            // Blank lines and # comments return before the trailing frame, so they do not advance
            // time.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            // Words are split on single or repeated spaces. rest keeps the text after the command
            // word with its inner spacing, so labels and chat text may contain spaces.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(a[0].Length).Trim();
            try
            {
                switch (a[0])
                {
                    case "quit": return false;
                    case "build":
                        // build prefab x y z [yaw] creates the prefab directly at that spot
                        // instead of going through the player; yaw defaults to 0. The new piece is
                        // numbered at once.
                        GameObject built = Object.Instantiate(ZNetScene.instance.GetPrefab(a[1]), new Vector3(F(a[2]), F(a[3]), F(a[4])), Quaternion.Euler(0f, a.Length > 5 ? F(a[5]) : 0f, 0f));
                        Console.WriteLine("PIECE " + Number(built.GetComponent<Piece>()));
                        break;
                    case "pieces": Pieces(); break;
                    // The literal "none" clears the hovered piece; anything else must be a piece
                    // number.
                    case "hover": Player.m_hoveringPiece = a[1] == "none" ? null : PieceNumber(a[1]); break;
                    // Any word other than "hammer" equips null.
                    case "equip": Player.EquipItem(a[1] == "hammer" ? m_world.Hammer : null); break;
                    case "press":
                        // press LeftShift+K holds the named keys for exactly one frame. Names are
                        // parsed case-insensitively, so "leftshift+k" also works. The held set is
                        // then cleared, so Run's trailing frame sees the keys released.
                        Input.SetHeld(a[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)));
                        EngineLoop.RunFrame();
                        Input.SetHeld(new KeyCode[0]);
                        break;
                    case "type": Type(rest); break;
                    // A trailing integer selects the k-th matching button. "click Save 2" clicks
                    // the second shown "Save", and "click Save" clicks the first. The number is
                    // checked only when there are more than two words, so "click 3" looks for a
                    // button labelled "3".
                    case "click": Click(a.Length > 2 && int.TryParse(a[a.Length - 1], out int k) ? rest.Substring(0, rest.LastIndexOf(' ')) : rest, a.Length > 2 && int.TryParse(a[a.Length - 1], out k) ? k : 1); break;
                    case "ui":
                        // Prints the tree of every active canvas; inactive canvases are left out
                        // entirely.
                        foreach (Canvas c in Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.gameObject.activeInHierarchy)) Tree(c.transform, "");
                        break;
                    case "chat":
                        Chat.instance.m_input.text = rest;
                        Chat.instance.SendInput();
                        break;
                    case "menu": Menu(); break;
                    case "choose": Choose(rest); break;
                    case "place":
                        // place x y z [yaw] places the piece last picked with choose; yaw defaults
                        // to 0.
                        Player.PlacePiece(Player.m_buildPieces.m_selectedPiece, new Vector3(F(a[1]), F(a[2]), F(a[3])), Quaternion.Euler(0f, a.Length > 4 ? F(a[4]) : 0f, 0f));
                        break;
                    case "dismantle": Player.RemovePiece(PieceNumber(a[1])); break;
                    case "drops": Drops(); break;
                    case "inventory":
                        foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems()) Console.WriteLine("ITEM " + ItemText(item));
                        break;
                    // give name count [cheated] marks the stack as cheated only when the fourth
                    // word is exactly "cheated".
                    case "give": m_world.Give(a[1], int.Parse(a[2]), a.Length > 3 && a[3] == "cheated"); break;
                    case "put": Put(PieceNumber(a[1]).GetComponentInChildren<Container>(), a[2], int.Parse(a[3])); break;
                    case "nocost": Player.SetNoPlacementCost(a[1] == "on"); break;
                    // set section key value takes as the value everything after the first
                    // occurrence of the key that follows the section name, so "set General Mode a
                    // b" stores "a b". An unknown section or key makes the indexer's First throw
                    // InvalidOperationException, which the catch below reports.
                    case "set": PrefabHammerPlugin.m_configFileInstance[a[1], a[2]].SetSerializedValue(line.Substring(line.IndexOf(a[2], line.IndexOf(a[1]) + a[1].Length) + a[2].Length).Trim()); break;
                    case "walk": Player.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3])); break;
                    case "players": Players(); break;
                    case "drag": Drag(a[1], F(a[2]), F(a[3]), F(a[4]), F(a[5])); break;
                    case "wait":
                        // wait seconds runs frames until game time has moved past the given span,
                        // so the number of frames depends on how far Time.time moves each frame.
                        float until = Time.time + F(a[1]);
                        while (Time.time < until) EngineLoop.RunFrame();
                        break;
                    case "frames": Frames(int.Parse(a[1])); break;
                    case "inspect": PrefabHammerPlugin.InspectWorldOrigin(F(a[1])); break;
                    case "clean": PrefabHammerPlugin.CleanWorldOrigin(F(a[1])); break;
                    // Unknown commands return before the trailing frame, so they leave the world
                    // untouched.
                    default: Console.WriteLine("Unknown command: " + a[0]); return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is NullReferenceException || e is InvalidOperationException)
            {
                Console.WriteLine("Cannot run '" + line + "': " + e.Message);
            }
            // Every handled command, whether it succeeded or failed, ends with one frame so the
            // plug-in's per-frame code sees the change before the next line is read.
            EngineLoop.RunFrame();
            return true;
        }

        /// <summary>
        /// Prints the localized name, the stack size and a cheated mark, for example "Wood 100" or
        /// "Stone 5 cheated".
        /// </summary>
        private static string ItemText(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name) + " " + item.m_stack + (item.m_cheated ? " cheated" : "");

        private void Pieces()
        {
            // Iterates over a copied snapshot of the piece list.
            foreach (Piece p in Piece.s_allPieces.ToList())
            {
                ZNetView view = p.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                GameObject prefab = zdo != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                // Creator 0 never matches a player, so an unowned piece, or one whose creator is
                // not loaded, prints its raw ID instead of a name.
                Player creator = Player.GetAllPlayers().FirstOrDefault(pl => pl.GetPlayerID() == p.GetCreator() && p.GetCreator() != 0);
                Renderer renderer = p.GetComponentInChildren<Renderer>();
                // Prints lines such as "1 wood_wall (1.00, 0.00, 2.00) rot 90 creator Builder
                // freebuild colour …". It uses the prefab name when the ZDO is known and the
                // object name otherwise.
                Console.WriteLine(Number(p) + " " + (prefab != null ? prefab.name : p.gameObject.name) + " " + V(p.transform.position) +
                    " rot " + p.transform.rotation.eulerAngles.y.ToString("F0", CultureInfo.InvariantCulture) +
                    " creator " + (creator != null ? creator.GetPlayerName() : p.GetCreator().ToString()) +
                    (zdo != null && zdo.GetBool(ZDOVars.s_cheated, false) ? " cheated" : "") +
                    (zdo != null && zdo.GetBool("PH_FreeBuild", false) ? " freebuild" : "") +
                    (renderer != null && renderer.sharedMaterials.Length > 0 ? " colour " + renderer.sharedMaterials[0].color : ""));
            }
        }

        /// <summary>
        /// Returns t and all its active descendants, depth-first. An inactive child cuts off its
        /// whole subtree, but t itself is always included.
        /// </summary>
        private static List<Transform> Shown(Transform t)
        {
            var all = new List<Transform> { t };
            foreach (Transform child in t)
            {
                if (child.gameObject.activeInHierarchy) all.AddRange(Shown(child));
            }
            return all;
        }

        private static IEnumerable<Transform> ShownUi() => Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.gameObject.activeInHierarchy).SelectMany(c => Shown(c.transform));

        /// <summary>
        /// Writes one line per active object, two spaces deeper per level. The line holds its text
        /// in quotes, "(disabled)" for a non-interactable button, and the anchored position for UI
        /// rects.
        /// </summary>
        private static void Tree(Transform t, string indent)
        {
            TMP_Text text = t.GetComponent<TMP_Text>();
            Button button = t.GetComponent<Button>();
            Console.WriteLine(indent + t.name + (text != null && text.text.Length > 0 ? " \"" + text.text + "\"" : "") +
                (button != null && !button.interactable ? " (disabled)" : "") + (t is RectTransform rt ? " " + rt.anchoredPosition.ToString("F0") : ""));
            foreach (Transform child in t)
            {
                if (child.gameObject.activeInHierarchy) Tree(child, indent + "  ");
            }
        }

        /// <summary>
        /// Uses the first TMP_Text on t or below it, which for a built button is its label. Gives
        /// null when there is none.
        /// </summary>
        private static string Label(Transform t)
        {
            TMP_Text text = t.GetComponentInChildren<TMP_Text>();
            return text != null ? text.text : null;
        }

        private static void Type(string text)
        {
            // Prefers the focused field if it is still active. Otherwise it takes the first input
            // field in the shown-UI order.
            TMP_InputField field = TMP_InputField.focused != null && TMP_InputField.focused.gameObject.activeInHierarchy ? TMP_InputField.focused
                : ShownUi().Select(t => t.GetComponent<TMP_InputField>()).FirstOrDefault(f => f != null);
            if (field == null)
            {
                Console.WriteLine("No input field is shown.");
                return;
            }
            // The field is activated before its text is set, as a player would click into it
            // before typing.
            field.ActivateInputField();
            field.text = text;
        }

        private static void Click(string label, int k)
        {
            // Candidates are interactable Buttons, or objects with a UIInputHandler, whose label
            // equals the text exactly. The k in a click command counts matches in ShownUi order.
            var targets = ShownUi().Where(t => (t.GetComponent<Button>() != null && t.GetComponent<Button>().interactable || t.GetComponent<UIInputHandler>() != null) && Label(t) == label).ToList();
            if (targets.Count < k)
            {
                Console.WriteLine("No button '" + label + "' (" + k + ") is shown.");
                return;
            }
            Transform target = targets[k - 1];
            UIInputHandler handler = target.GetComponent<UIInputHandler>();
            if (handler != null)
            {
                handler.m_onLeftDown?.Invoke(handler);
                handler.m_onLeftClick?.Invoke(handler);
                handler.m_onLeftUp?.Invoke(handler);
            }
            else
            {
                target.GetComponent<Button>().onClick.Invoke();
            }
        }

        private static void Menu()
        {
            GameObject window = Hud.instance.m_pieceSelectionWindow;
            // Uses the window's own active flag as the toggle, and keeps the build UI open or
            // closed together with the window.
            if (window.activeSelf)
            {
                window.SetActive(false);
                BuildUi.instance.CloseBuildMenu();
            }
            else
            {
                window.SetActive(true);
                BuildUi.instance.OpenBuildMenu();
            }
        }

        private void Choose(string name)
        {
            PieceTable table = Player.m_buildPieces;
            // Accepts the piece token such as "$piece_wood_wall", the prefab object name, or the
            // localized name. With no piece table, piece is null and the failure message prints.
            Piece piece = table?.m_availablePieces.FirstOrDefault(p => p.m_name == name || p.gameObject.name == name || Localization.instance.Localize(p.m_name) == name);
            // A piece that SetSelectedPiece refuses is reported the same way as one that was not
            // found.
            Console.WriteLine(piece != null && Player.SetSelectedPiece(piece) ? "CHOSEN " + piece.gameObject.name : "No available piece " + name);
        }

        private static void Drops()
        {
            foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy))
            {
                Console.WriteLine("DROP " + ItemText(drop.m_itemData) + " " + V(drop.transform.position));
            }
            // Only containers without a Piece count as crates, so built chests are not listed
            // here.
            foreach (Container crate in Resources.FindObjectsOfTypeAll<Container>().Where(c => c.gameObject.activeInHierarchy && c.GetComponent<Piece>() == null))
            {
                Console.WriteLine("CRATE " + crate.name + " " + V(crate.transform.position) + ": " + string.Join(", ", crate.GetInventory().GetAllItems().Select(ItemText)));
            }
        }

        private void Put(Container container, string itemName, int count)
        {
            Inventory inventory = Player.GetInventory();
            // Matches only non-cheated stacks by the shared name of the item's prefab. The first
            // such stack must hold the whole count by itself, because separate stacks are not
            // added together.
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => !i.m_cheated && ObjectDB.instance.GetItemPrefab(itemName).GetComponent<ItemDrop>().m_itemData.m_shared.m_name == i.m_shared.m_name);
            if (item == null || item.m_stack < count)
            {
                Console.WriteLine("Not enough clean " + itemName + ".");
                return;
            }
            // The copy carries the moved count into the container, while RemoveItem takes the same
            // count from the player by name.
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = count;
            inventory.RemoveItem(item.m_shared.m_name, count);
            container.GetInventory().AddItem(moved);
        }

        private static void Players()
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
                // The mod flag reads the PrefabHammerMod value on the player's ZDO and prints
                // false when it is absent.
                Console.WriteLine("PLAYER " + p.GetPlayerName() + " peer " + zdo.GetOwner() + " " + V(p.transform.position) + " mod " + zdo.GetBool("PrefabHammerMod", false).ToString().ToLowerInvariant());
            }
        }

        /// <summary>
        /// Holds Mouse0, plus a key unless the key is "None", for two frames: the first at the
        /// start point and the second at the end point. It then releases, and Run's trailing frame
        /// sees the release.
        /// </summary>
        private static void Drag(string key, float x1, float y1, float x2, float y2)
        {
            var held = new List<KeyCode> { KeyCode.Mouse0 };
            if (key != "None") held.Add((KeyCode)Enum.Parse(typeof(KeyCode), key, true));
            Input.SetHeld(held);
            Input.mousePosition = new Vector3(x1, y1, 0f);
            EngineLoop.RunFrame();
            Input.mousePosition = new Vector3(x2, y2, 0f);
            EngineLoop.RunFrame();
            Input.SetHeld(new KeyCode[0]);
        }
    }
}
