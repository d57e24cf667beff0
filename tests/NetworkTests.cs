// A dedicated server (or a host) with clients, each a start of its own: the config sync and "there is only one" across peers (jobs 6, 10, 18).
using System.Diagnostics;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts separate processes, each with its own game directory, on a fresh port so
    /// that tests do not collide.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// TestCommands lets the client run the console commands in Forge.
        /// </summary>
        private const string Testing = "[5. Testing]\nVerboseLogging = true\nTestCommands = true";

        /// <summary>
        /// Makes a Freyr's from a Legendary level-3 Vorpal at a level-3 blackforge, then prints the
        /// lock state.
        /// </summary>
        private static readonly string[] Forge =
        {
            "vorpal_give 3", "enchant SwordVorpal Legendary", "vorpal_mats freyr", "spawn Guck", "station blackforge 3", "craft SwordFreyrsVorpal", "wait 2", "vorpal_lock"
        };

        /// <summary>
        /// Runs the whole Forge sequence as a client and returns its output. Extra config lines go
        /// into that client's own game.
        /// </summary>
        private static string Client(int port, string options, params string[] config) =>
            Processes.Run("--game " + Processes.NewGame(config) + " --client --port " + port + options, Forge);

        /// <summary>
        /// Returns as soon as the server starts; the caller must kill it.
        /// </summary>
        private static Process Server(int port, string options) =>
            Processes.Launch("--game " + Processes.NewGame(Testing) + " --server --port " + port + options);

        [Fact]
        public void ClientsTakeTheServersConfigAndOnlyTheFirstForges()
        {
            int port = Processes.NextPort();
            using Process server = Server(port, " --epicloot");
            try
            {
                // This client's own Slash 100 with BalanceVersion 3 is not reset by migration. So
                // the 85.5 read after the sync message can only come from the server's config.
                string first = Client(port, " --epicloot", "[1. Vorpal Sword]", "Slash = 100", "[7. Balance]", "BalanceVersion = 3", Testing);
                string second = Client(port, " --epicloot", Testing);
                Assert.Contains("Applied server-synced config.", first);
                Assert.Contains("SwordVorpal L1: slash 85.5,", first.Substring(first.IndexOf("Applied server-synced config.")));
                Assert.Contains("Crafted Freyr's Vorpal Sword L1", first);
                // The second client's identical forge is refused, because the first client already
                // holds the world's serial.
                Assert.Contains("There is only one, and it is already in this world", second);
                Assert.Contains("server has mod=True, keys received=True, can judge=True. Carried: no Freyr's", second);
            }
            finally
            {
                // Killing the server in finally keeps a failed assertion from leaving it running.
                server.Kill();
            }
        }

        // A host that others join keeps its world running while its own player waits for input.
        [Fact]
        public void AHostWithAPortServesItsClients()
        {
            int port = Processes.NextPort();
            using Process host = Processes.Launch("--game " + Processes.NewGame(Testing) + " --port " + port);
            try
            {
                Assert.Contains("Applied server-synced config.", Client(port, "", Testing));
            }
            finally
            {
                host.Kill();
            }
        }

        [Fact]
        public void ServerWithoutThePluginRefusesTheForge()
        {
            int port = Processes.NextPort();
            using Process server = Server(port, " --no-plugins");
            try
            {
                string client = Client(port, "", Testing);
                // The client here runs without --epicloot, and a server with no plugins makes it
                // refuse the forge.
                Assert.Contains("EpicLoot not installed: integration skipped", client);
                Assert.Contains("This server doesn't run Freyr's Vorpal Sword", client);
            }
            finally
            {
                server.Kill();
            }
        }
    }
}
