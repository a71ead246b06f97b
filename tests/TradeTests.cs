/*
 * Runs two-player trade scenarios in which the test process plays Alice through a Harness and Bob
 * is a separate dotnet process with his own directory, connected to Alice's listening port.
 * Commands reach Bob over standard input, and his output is collected from standard output. Every
 * wait advances frames on both sides so network messages get handled, and it only matches text
 * that appeared after the previous match. The tests then walk through invites, declines, offers,
 * locking, acceptance and each way a trade can end, checking chat messages, UI dumps and saved
 * blueprint files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PrefabHammer;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Alice runs here on a free port; Bob is a second start program linked to her, 3 m away.</summary>
    public sealed class Bob : IDisposable
    {
        private readonly Process m_process;
        /// <summary>
        /// Filled from the output reader's callback thread, so every access holds a lock on it.
        /// </summary>
        private readonly StringBuilder m_out = new StringBuilder();
        private readonly Harness m_alice;
        /// <summary>
        /// Offsets just past the last matched text in Bob's and Alice's output, so a repeated
        /// message has to be printed again to match.
        /// </summary>
        private int m_bobSeen, m_aliceSeen;
        /// <summary>
        /// A unique folder per instance, deleted with its contents on dispose.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ph-bob-" + Guid.NewGuid().ToString("N"));

        public Bob(Harness alice)
        {
            m_alice = alice;
            // Binding to port 0 makes the OS choose a free port; the listener is stopped so that
            // Alice can listen on that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Alice listens before Bob is launched with --connect to the same port.
            ZNet.instance.Listen(port);
            m_process = Process.Start(new ProcessStartInfo("dotnet", $"Example.dll --dir {Dir} --name Bob --connect {port}")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
            // Each line is appended with a newline; the final end-of-stream event has null data
            // and adds only an empty line.
            m_process.OutputDataReceived += (s, e) => { lock (m_out) m_out.Append(e.Data).Append('\n'); };
            m_process.BeginOutputReadLine();
            // Bob moves 3 m away, and the constructor returns only once Alice's players dump lists
            // Bob, so every test starts with both players connected.
            Run("walk 3 0 0");
            Alice("frames 1", "PLAYER Bob");
        }

        private string Output { get { lock (m_out) return m_out.ToString(); } }

        /// <summary>Sends Bob the lines, then runs frames on both sides until Bob shows the text after what was seen before (or for a few rounds).</summary>
        public void Run(string lines, string until = null)
        {
            foreach (string line in lines.Split('\n')) Send(line);
            // Each round asks Bob for a ui dump and advances Alice one frame, so Bob's output
            // keeps growing while both sides process messages.
            Wait(() => { Send("ui"); m_alice.Run("frames 1"); return Output; }, ref m_bobSeen, until);
        }

        /// <summary>Runs the line on Alice, then frames on both sides until Alice shows the text after what was seen before.</summary>
        public void Alice(string line, string until)
        {
            m_alice.Run(line);
            // The roles swap here: Bob advances a frame while Alice dumps players and ui, which is
            // the output her checks search.
            Wait(() => { Send("frames 1"); m_alice.Run("players", "ui"); return m_alice.Output; }, ref m_aliceSeen, until);
        }

        private void Send(string line)
        {
            try
            {
                // Writing after Bob's process exits throws IOException, which is ignored so a test
                // that made Bob quit can keep going.
                m_process.StandardInput.WriteLine(line);
            }
            catch (IOException)
            {
                // Bob has quit.
            }
        }

        /// <summary>
        /// Runs up to 400 rounds 25 ms apart, and only 9 when no text is awaited. For example, with
        /// seen at 0 and the text of length 10 found at 40, seen moves to 50.
        /// </summary>
        private static void Wait(Func<string> round, ref int seen, string until)
        {
            string output = "";
            for (int i = 0; i < 400; i++)
            {
                output = round();
                Thread.Sleep(25);
                if (until == null ? i == 8 : output.IndexOf(until, seen) >= 0) break;
            }
            if (until == null) return;
            // If the text never appeared in time, this fails the test and shows the unread part of
            // the output.
            Assert.Contains(until, output.Substring(seen));
            seen = output.IndexOf(until, seen) + until.Length;
        }

        /// <summary>Alice invites Bob from the manager's Trade Window tab and Bob accepts.</summary>
        public void StartTrade()
        {
            // The manager is opened with Shift+K only when it is closed.
            if (!PrefabHammerManagerUi.IsOpen) m_alice.Run("press LeftShift+K");
            m_alice.Run("click Trade Window", "click Invite to Trade");
            // Each step waits for its own message, so the trade is active on both sides before
            // StartTrade returns.
            Run("frames 1", "MSG Alice invited you to trade!");
            Run("click Accept Trade", "Trade started with Alice");
            Alice("frames 1", "MSG Trade request accepted!");
        }

        public void Dispose()
        {
            // The whole process tree is killed and awaited before Bob's folder is deleted.
            m_process.Kill(true);
            m_process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    public class TradeTests
    {
        [Fact]
        public void AWholeTradeMarksOwnedBlueprintsAndSavesTheOfferUnderAFreeName()
        {
            using var alice = new Harness("Alice");
            alice.SaveHut();
            // Alice saves a second piece named Wall from the wall at index 3, then closes the
            // manager.
            alice.Run("build wood_wall 30 0 30", "hover 3", "press K", "type Wall", "press Return", "click Close", "hover none");
            using var bob = new Bob(alice);
            // Bob saves his own Wall, so whatever Wall he receives needs a free name.
            bob.Run("build wood_floor 0 0 0\nbuild wood_wall 1 1 0 90\nhover 1\npress K\ntype Wall\npress Return\nclick Close\nhover none", "Saved custom piece: Wall!");
            bob.StartTrade();
            // Splitting the UI dump on the AddRow_ prefix leaves each row starting with its
            // blueprint name, so each row can be checked alone.
            string[] rows = alice.Run("click Add +", "ui").Split("AddRow_");
            Assert.Contains("[Already Owned]", Assert.Single(rows, row => row.StartsWith("Hut")));
            Assert.DoesNotContain("[Already Owned]", Assert.Single(rows, row => row.StartsWith("Wall")));
            // The second Add + offers Alice's Wall, and Lock Offer freezes her side; Bob has to
            // see it locked before locking his own.
            alice.Run("click Add +", "click Lock Offer");
            bob.Run("frames 1", "Partner Offer: <color=#55FF55>LOCKED");
            bob.Run("click Lock Offer");
            bob.Alice("frames 1", "Partner Offer: <color=#55FF55>LOCKED");
            alice.Run("click Accept Trade");
            // Since Bob already owns Wall, the received blueprint is registered as Wall (1) and
            // saved under that file name, with the same name written inside the file.
            bob.Run("click Accept Trade", "Registered custom piece: Wall (1)");
            bob.Run("frames 1", "MSG Trade completed successfully!");
            bob.Alice("frames 1", "MSG Trade completed successfully!");
            string saved = Path.Combine(bob.Dir, "BepInEx", "config", "PrefabHammer", "Blueprints", "Wall (1).json");
            Blueprint received = PrefabHammerPlugin.DeserializeBlueprint(File.ReadAllText(saved));
            Assert.Equal("Wall (1)", received.name);
            Assert.Equal("wood_wall", Assert.Single(received.components).prefabName);
        }

        [Fact]
        public void ADeclineStartsACooldownAndABusyPlayerRejectsInvites()
        {
            using var alice = new Harness("Alice");
            using var bob = new Bob(alice);
            alice.Run("press LeftShift+K", "click Trade Window", "click Invite to Trade");
            bob.Run("frames 1", "MSG Alice invited you to trade!");
            bob.Run("click Decline");
            bob.Alice("frames 1", "MSG Bob declined your trade request.");
            // A decline starts a cooldown on inviting Bob; the pattern allows 29 or 30 s since a
            // second may pass. After waiting 20 s the invite button is still hidden, and after 31
            // s in total it is back.
            Assert.Matches("Wait (29|30)s", alice.Run("press LeftShift+K", "click Trade Window", "ui"));
            Assert.DoesNotContain("Invite to Trade", alice.Run("wait 20", "click Refresh List", "ui"));
            Assert.Contains("Invite to Trade", alice.Run("wait 11", "click Refresh List", "ui"));

            // Both players now invite each other, and each refuses the other's invite as declined
            // while waiting on their own.
            bob.Run("press LeftShift+K\nclick Trade Window");
            alice.Run("click Invite to Trade");
            bob.Run("click Invite to Trade");
            bob.Run("frames 1", "MSG Alice declined your trade request.");
            bob.Alice("frames 1", "MSG Bob declined your trade request.");
        }

        [Fact]
        public void APayloadBeforeBothAcceptIsNotSaved()
        {
            using var alice = new Harness("Alice");
            alice.SaveHut();
            var invite = new ZPackage();
            invite.Write("Bob");
            // The invite and payload are passed straight to Alice's RPC handlers with sender 7,
            // and no acceptance ever happens, so no file may be written.
            PrefabHammerPlugin.RPC_PrefabHammer_TradeInvite(7, new ZPackage(invite.GetArray()));
            var payload = new ZPackage();
            // The payload is written in order: the int 1, the name, then the compressed serialized
            // blueprint.
            payload.Write(1);
            payload.Write("Gift");
            payload.Write(PrefabHammerPlugin.CompressString(PrefabHammerPlugin.SerializeBlueprint(PrefabHammerPlugin.m_loadedBlueprints["Hut"])));
            PrefabHammerPlugin.RPC_PrefabHammer_TradePayload(7, new ZPackage(payload.GetArray()));
            Assert.False(File.Exists(Path.Combine(alice.BlueprintsDir, "Gift.json")));
        }

        [Fact]
        public void ATradeIsCancelledByEachOfItsEndings()
        {
            using var alice = new Harness("Alice");
            using var bob = new Bob(alice);
            // Each block starts a fresh trade, ends it one way, and checks the message on the
            // other side.
            bob.StartTrade();
            alice.Run("click Cancel Trade");
            bob.Run("frames 1", "MSG Trade cancelled.");

            bob.StartTrade();
            alice.Run("click X");
            bob.Run("frames 1", "MSG Manager window closed.");

            bob.StartTrade();
            // Walking Bob to x = 25 takes him past the 20 m limit given in the message, and a
            // second of waiting lets Alice's check cancel the trade.
            bob.Run("walk 25 0 0");
            bob.Alice("wait 1", "MSG Trade partner moved too far away (>20m).");
            // Bob walks back into range for the next trade and also reports the distance
            // cancellation.
            bob.Run("walk 3 0 0", "MSG Trade partner moved too far away (>20m).");

            bob.StartTrade();
            alice.Run("set General Enabled false");
            bob.Run("frames 1", "MSG Trade cancelled: Mod disabled in configuration.");
            alice.Run("set General Enabled true");

            bob.StartTrade();
            // Combat is set directly on Alice's local player instead of through a command, and it
            // is cleared afterwards.
            Player.m_localPlayer.SetInCombat(true);
            bob.Alice("frames 1", "MSG Trade cancelled: You died or entered combat.");
            Player.m_localPlayer.SetInCombat(false);

            // An invite left unanswered for more than 30 s times out on both sides.
            alice.Run("press LeftShift+K", "click Trade Window", "click Invite to Trade");
            Assert.Contains("MSG Trade request timed out.", alice.Run("wait 31"));
            bob.Run("frames 1", "MSG Trade request timed out.");

            bob.StartTrade();
            // Bob's process quits mid-trade, and Alice reports the lost connection within four
            // seconds of waiting.
            bob.Run("quit");
            bob.Alice("wait 4", "MSG Lost connection to trade partner.");
        }
    }
}
