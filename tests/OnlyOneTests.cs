// "There is only one": serials, refusal, reverting, freeing, vorpal_lock and the server's rules (jobs 10, 18).
using System.Linq;
using System.Text.RegularExpressions;
using VorpalBlade;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Serials and reservations persist in the shared World between tests, so a test that leaves a
    /// grant pending must let it lapse before the next test forges.
    /// </summary>
    public class OnlyOneTests
    {
        // Each test starts in the one world, emptied.
        public OnlyOneTests() => World.Fresh();

        [Fact]
        public void ForgedSwordHoldsTheOnlySerialAndDuplicatesRevert()
        {
            // The forged sword's serial is the only one the world lists.
            string serial = OnlyOne.SerialOf(World.ForgeFreyr());
            Assert.Equal(new[] { serial }, OnlyOne.WorldSerials());
            Assert.Contains("World: 1 of 1 forged (" + serial + "), full.", World.Run("vorpal_lock"));
            Assert.Contains("There is only one, and it is already in this world", World.Run("vorpal_give 3", "enchant SwordVorpal Legendary", "vorpal_mats freyr", "craft SwordFreyrsVorpal"));

            // The serial-less Freyr's reverts within 2.5 s. What remains is the real Freyr's and
            // two level-3 Vorpals: one from the refused craft and one from the revert.
            World.Run("vorpal_give freyr", "wait 2.5");
            Assert.Equal(1, World.Count("SwordFreyrsVorpal"));
            Assert.Equal(serial, OnlyOne.SerialOf(World.Item("SwordFreyrsVorpal")));
            Assert.Equal(new[] { 3, 3 }, World.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "SwordVorpal").Select(i => i.m_quality));
        }

        // Fader's altar, the incinerator and the trash each give the serial back, so another can be forged.
        [Theory]
        [InlineData("offer")]
        [InlineData("burn")]
        [InlineData("trash")]
        public void DestroyingTheTrueSwordFreesItsSerial(string how)
        {
            World.ForgeFreyr();
            // The wait lets the destroy report reach the server before the serials are read.
            World.Run(how + " SwordFreyrsVorpal", "wait 0.5");
            Assert.Null(World.Item("SwordFreyrsVorpal"));
            Assert.Empty(OnlyOne.WorldSerials());
            Assert.NotNull(World.ForgeFreyr());
        }

        [Fact]
        public void LockResetMakesEverySwordADuplicate()
        {
            World.ForgeFreyr();
            Assert.Contains("(true)", World.Run("vorpal_lock"));
            // After the reset no serial is listed, so even the forged sword reverts to a level-3
            // Vorpal.
            Assert.Contains("Lock cleared.", World.Run("vorpal_lock reset", "wait 2.5"));
            Assert.Null(World.Item("SwordFreyrsVorpal"));
            Assert.Equal(3, World.Item("SwordVorpal").m_quality);
        }

        /// <summary>
        /// Writes the kind, then the serial, to the server's routed RPC. The 0.1 s wait lets the
        /// reply's log lines land inside the capture.
        /// </summary>
        private static string Send(string kind, string serial = "")
        {
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(serial);
            return World.Capture(() =>
            {
                ZRoutedRpc.instance.InvokeRoutedRPC("FreyrsVorpal_ToServer", pkg);
                Game.Wait(0.1f);
            });
        }

        /// <summary>
        /// Pulls the reservation id out of a grant message, giving an empty string if no grant was
        /// logged.
        /// </summary>
        private static string Granted(string output) => Regex.Match(output, "Server says 'grant' (\\w+)").Groups[1].Value;

        [Fact]
        public void ServerGrantsConfirmsCancelsLapsesAndFrees()
        {
            string first = Granted(Send("claim"));
            Assert.Contains("confirm_failed", Send("confirm", "bogus"));
            Assert.Contains("reservation " + first + " cancelled", Send("cancel", first));
            // A cancelled reservation's id is not handed out again.
            string second = Granted(Send("claim"));
            Assert.NotEqual(first, second);
            // An unconfirmed reservation lapses within 31 s, and this is reported on the next
            // message to the server.
            Game.Wait(31f);
            Assert.Contains("reservation " + second + " lapsed", Send("hello"));

            string third = Granted(Send("claim"));
            Assert.Contains("Server says 'confirmed' " + third, Send("confirm", third));
            Assert.Equal(new[] { third }, OnlyOne.WorldSerials());
            // Once one serial is confirmed, further claims are denied.
            Assert.Contains("Server says 'deny'", Send("claim"));
            Assert.Contains("offer_denied", Send("offer", "bogus"));
            Assert.Contains("was not one of this world's", Send("destroyed", "bogus"));
            // Only a serial the world holds is freed when its sword is reported destroyed.
            Send("destroyed", third);
            Assert.Empty(OnlyOne.WorldSerials());
            // The last grant went unused; it lapses before the next test forges.
            Game.Wait(31f);
        }
    }
}
