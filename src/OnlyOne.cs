/*
 * Caps how many Freyr's Vorpal Swords a world may hold by keeping their serials in one
 * comma-separated global key, which only the server rewrites. A Freyr craft click is stopped in
 * the DoCrafting prefix. BeginForge sends a "claim" RPC, the server reserves a pending serial and
 * answers "grant", and Tick then reruns the craft. FinishForge stamps the serial into the sword
 * and sends "confirm", and the server appends it to the key. Altar offerings, incinerators and
 * trash drags report a serial so the server drops it. Tick reverts any held sword whose serial is
 * not current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace VorpalBlade
{
    // "There is only one."
    //
    // * A world holds at most Max Freyr's Vorpal Swords, counted by the
    //   serials carried in a global key. Forging claims a serial through the
    //   server; the serial is stamped into the item's m_customData. Fader's
    //   altar offering destroys the sword and gives the claim back.
    // * A sword whose serial is not current in this world is turned back
    //   into a Vorpal Sword L3 on the next periodic check, and under EpicLoot
    //   an enchanted one is re-rolled.
    //
    internal static class OnlyOne
    {
        /// <summary>
        /// Global key that holds the serial list; WriteSerials sets it as the key name, a space,
        /// then the comma-joined serials.
        /// </summary>
        internal const string KeyName = "freyrsvorpal_serial";
        /// <summary>
        /// Key in the item's m_customData that carries its serial; Revert leaves it out of the data
        /// copied onto the plain Vorpal Sword.
        /// </summary>
        internal const string SerialData = "valheim.freyrsvorpalsword.serial";
        internal const string FaderPrefab = "Fader";
        /// <summary>
        /// Both names must match on every peer: clients call RpcToServer through Send, and the
        /// server answers on RpcToClient through Reply.
        /// </summary>
        const string RpcToServer = "FreyrsVorpal_ToServer";
        const string RpcToClient = "FreyrsVorpal_ToClient";
        /// <summary>
        /// The client's grant window is shorter than the server's reservation. A grant received at
        /// t=100 may be used until 125, and the server keeps serial X pending until about 130, so a
        /// late forge still finds its reservation.
        /// </summary>
        const float PendingSeconds = 30f;
        const float GrantSeconds = 25f;
        /// <summary>
        /// Seconds between Tick's inventory scans; the resume step in Tick runs every frame
        /// regardless.
        /// </summary>
        const float CheckEvery = 2f;

        /// <summary>
        /// Set by the RPC_GlobalKeys postfix; CanJudge waits for it so a client does not read an
        /// empty serial list before the keys arrive and revert every sword.
        /// </summary>
        internal static bool KeysReceived;
        /// <summary>
        /// Set only when the server answers "hello", which it does only if it runs this code.
        /// </summary>
        internal static bool ServerHasMod;

        /// <summary>
        /// Consumed by BeginForge, which moves it into _forging; Tick clears it once _grantedUntil
        /// has passed.
        /// </summary>
        static string _granted;      // server said: you may forge serial X
        static float _grantedUntil;
        static string _forging;      // the player's current forge uses serial X
        /// <summary>
        /// Lets IsCurrent honor a freshly stamped sword until the server's confirm and the updated
        /// key reach this client.
        /// </summary>
        static string _localPending; // stamped, not yet confirmed with the server
        /// <summary>
        /// _offerSerial and _offerBowl live from BeginOffer until the server answers "offered" or
        /// "offer_denied".
        /// </summary>
        static string _offerSerial;  // offering request out to the server
        static OfferingBowl _offerBowl;
        /// <summary>
        /// Time.time at which Tick may next scan the inventory.
        /// </summary>
        static float _nextCheck;

        /// <summary>
        /// Runs from RegisterRpcs on every ZNet.Awake, so grants, reservations and pending stamps
        /// from a previous world never leak into the next one.
        /// </summary>
        internal static void ResetSession()
        {
            // Both flags start false again, so a client cannot judge in the new world until it has
            // fresh keys and a fresh hello.
            KeysReceived = false;
            ServerHasMod = false;
            _granted = null;
            _forging = null;
            _localPending = null;
            _offerSerial = null;
            _offerBowl = null;
            _pending = null;
            _resume = false;
        }

        internal static void RegisterRpcs()
        {
            ResetSession();
            // Every peer registers both handlers; OnServer does nothing on a peer that is not the
            // server.
            ZRoutedRpc.instance.Register<ZPackage>(RpcToServer, OnServer);
            ZRoutedRpc.instance.Register<ZPackage>(RpcToClient, OnClient);
            Diag.Log("There should be only one: RPCs registered (server=" + IsServer + ").");
        }

        // The quota: maximum number of Freyr's Vorpal Swords in a world.
        internal static int Max => Math.Max(1, Plugin.MaxInWorld?.Value ?? 1);

        /// <summary>
        /// Returns a new list on every call, so callers may add to it or remove from it before
        /// passing it to WriteSerials. Example: raw "a1, ,b2,a1" yields [a1, b2]. An absent or
        /// empty key, or no ZoneSystem, gives an empty list.
        /// </summary>
        internal static List<string> WorldSerials()
        {
            string raw;
            if (ZoneSystem.instance == null ||
                !ZoneSystem.instance.GetGlobalKey(KeyName, out raw) ||
                string.IsNullOrEmpty(raw)) return new List<string>();
            return raw.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// Text used only in log lines, "none" when the list is empty.
        /// </summary>
        internal static string Describe(List<string> serials) =>
            serials.Count == 0 ? "none" : string.Join(", ", serials);

        /// <summary>
        /// An empty list removes the key entirely instead of storing an empty value. Only OnServer
        /// calls this, so only the server writes the key.
        /// </summary>
        static void WriteSerials(List<string> serials)
        {
            if (serials.Count == 0) ZoneSystem.instance.RemoveGlobalKey(KeyName);
            else ZoneSystem.instance.SetGlobalKey(KeyName + " " + string.Join(",", serials));
        }

        /// <summary>
        /// Wording depends on Max: with Max 1 it reads "There is only one…", and with Max 3 it
        /// reads "All 3 Freyr's Vorpal Swords…".
        /// </summary>
        internal static string FullMessage() =>
            Max == 1 ? "There is only one, and it is already in this world"
                     : "All " + Max + " Freyr's Vorpal Swords are already in this world";

        /// <summary>
        /// Returns null for a null item, missing custom data, an absent entry or an empty serial,
        /// so callers only ever test for null.
        /// </summary>
        internal static string SerialOf(ItemDrop.ItemData item)
        {
            string serial;
            return item?.m_customData != null && item.m_customData.TryGetValue(SerialData, out serial) &&
                   !string.IsNullOrEmpty(serial) ? serial : null;
        }

        static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // Whether a sword may still be honored: it was stamped this session,
        // or its serial is on the world key.
        internal static bool IsCurrent(ItemDrop.ItemData item)
        {
            // An unstamped sword is never current, so Tick reverts any Freyr sword without a
            // serial.
            string serial = SerialOf(item);
            if (serial == null) return false;
            // A serial is honored if it matches the one stamped this session and still
            // unconfirmed, or if it is on the world key. Example: stamped "ab12" counts before the
            // server has added it.
            return serial == _localPending || WorldSerials().Contains(serial);
        }

        // Only a host and clients on a server with the mod may judge.
        internal static bool CanJudge =>
            ZoneSystem.instance != null && ZNet.instance != null && (IsServer || (KeysReceived && ServerHasMod));

        /// <summary>
        /// Compares the count of distinct serials on the key with the clamped quota, so with Max 2
        /// and two serials stored, further forges are refused.
        /// </summary>
        internal static bool Taken => WorldSerials().Count >= Max;

        /// <summary>
        /// Starting at -100 makes Time.time - _claimSentAt at least 100, so the first claim is
        /// never throttled; "deny" and "grant" reset it to this value.
        /// </summary>
        static float _claimSentAt = -100f;

        // ---- forging ----

        // Whether a fresh forge may proceed right now.
        internal static string ForgeBlockedReason()
        {
            // Checks run in order: no world, then a server without the mod (the host always
            // passes), then a full quota. The result is null when the forge may go on.
            if (ZNet.instance == null || ZoneSystem.instance == null) return "Not in a world";
            if (!IsServer && !ServerHasMod) return "This server doesn't run Freyr's Vorpal Sword";
            if (Taken) return FullMessage();
            return null;
        }

        // Start of a Freyr's forge. Returns true if the vanilla craft should
        // run on (a serial is granted), false if this click is being
        // resumed later or refused.
        internal static bool BeginForge(Player player)
        {
            // A refusal shows the reason and returns false, so the DoCrafting prefix skips the
            // vanilla craft.
            string blocked = ForgeBlockedReason();
            if (blocked != null)
            {
                player.Message(MessageHud.MessageType.Center, blocked);
                Diag.Log("Forge refused: " + blocked);
                return false;
            }
            // A grant that has not expired is consumed. It moves to _forging for FinishForge to
            // stamp, and is cleared so the next click has to claim again.
            if (_granted != null && Time.time < _grantedUntil)
            {
                _forging = _granted;
                _granted = null;
                return true;
            }
            // Claims are throttled to one per 5 seconds. A click at t=10 sends a claim; a click at
            // t=12 is swallowed; at t=15.1 a new claim goes out if no answer has come.
            if (Time.time - _claimSentAt < 5f) return false;   // a claim is in flight
            _granted = null;
            _claimSentAt = Time.time;
            // The answer arrives in OnClient. A grant sets _resume, and Tick then reruns
            // DoCrafting, which comes back here and takes the branch above.
            Send("claim");
            Diag.Log("Forge: asked the server for a Freyr's Vorpal Sword (" + WorldSerials().Count + " of " + Max + " in this world).");
            return false;
        }

        // The forge finished: stamp the claimed serial into the new sword, or
        // report the cancel if it produced none.
        internal static void FinishForge(ItemDrop.ItemData created)
        {
            // _forging is cleared before anything else, so a serial is stamped at most once. When
            // no Freyr forge is under way, nothing happens.
            string serial = _forging;
            _forging = null;
            if (serial == null) return;
            // With no item produced, the reservation is released at once instead of lapsing on the
            // server after PendingSeconds.
            if (created == null) { Send("cancel", serial); Diag.Log("Forge: no sword made; reservation " + serial + " released."); return; }
            created.m_customData[SerialData] = serial;
            // Set before the confirm goes out, so Tick's next scan already treats this sword as
            // current.
            _localPending = serial;
            Send("confirm", serial);
            Diag.Log("Forge: Freyr's Vorpal Sword stamped with serial " + serial + "; confirming with the server.");
        }

        // ---- Fader's altar ----

        internal static bool IsFaderAltar(OfferingBowl bowl)
        {
            // An altar is recognized by the name of the boss prefab it summons.
            return bowl != null && bowl.m_bossPrefab != null && bowl.m_bossPrefab.name == FaderPrefab;
        }

        /// <summary>
        /// Nothing is removed here. The sword leaves the inventory only in FinishOffer, once the
        /// server has struck its serial.
        /// </summary>
        internal static void BeginOffer(Player player, OfferingBowl bowl, ItemDrop.ItemData item)
        {
            // Without a judging server there is no key to check, so the offer is refused outright.
            if (!CanJudge)
            {
                player.Message(MessageHud.MessageType.Center, "The altar doesn't answer (server doesn't run Freyr's Vorpal Sword)");
                return;
            }
            // A local check of the world key or the pending stamp; the server checks the key again
            // when it handles "offer".
            if (!IsCurrent(item))
            {
                player.Message(MessageHud.MessageType.Center, "This is not a true Freyr's Vorpal Sword of this world");
                return;
            }
            _offerSerial = SerialOf(item);
            _offerBowl = bowl;
            Send("offer", _offerSerial);
            Diag.Log("Offering Freyr's Vorpal Sword " + _offerSerial + " at Fader's altar.");
        }

        // ---- destruction ----

        internal static void ReportDestroyed(ItemDrop.ItemData item, string how)
        {
            // Always logs. A sword with no serial holds no claim, so nothing is sent for it.
            string serial = SerialOf(item);
            Plugin.Log.LogInfo("[Vorpal] Freyr's Vorpal Sword (serial " + (serial ?? "none") + ") destroyed: " + how + ".");
            if (serial != null) Send("destroyed", serial);
        }

        // ---- periodic check ----

        internal static void Tick(Player player)
        {
            // The resume step runs before the CheckEvery throttle, so a craft continues on the
            // first frame after the grant arrives.
            if (_resume)
            {
                _resume = false;
                // When the crafting panel is closed or has changed, the grant stays valid for
                // GrantSeconds and the player is told to press Craft again.
                if (!ResumeCraft(player))
                    player.Message(MessageHud.MessageType.Center, "The Black forge is ready: press Craft again");
            }
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            // Clients wait for keys and the hello reply, so nothing is reverted during a login or
            // on a server without the mod.
            if (!CanJudge) return;
            if (_granted != null && Time.time >= _grantedUntil) _granted = null;
            // ToList takes a snapshot first, because Revert removes and adds items in the same
            // inventory.
            foreach (var item in player.GetInventory().GetAllItems().Where(i => Diag.IsFreyr(i) && !IsCurrent(i)).ToList())
                Revert(player, item);
        }

        // ---- reverting ----

        internal static void Revert(Player player, ItemDrop.ItemData item)
        {
            // Any failure is logged and the sword is left as it was, so the next scan tries again.
            try
            {
                var inv = player.GetInventory();
                // Grid position, label, serial and custom data are all captured before the item is
                // removed from the inventory.
                Vector2i spot = item.m_gridPos;
                string label = Diag.Label(item);
                string serial = SerialOf(item);
                // Copies all custom data except the serial and the keys Forging.IsBookkeeping
                // marks, so the reverted sword keeps its other data but carries no claim.
                var carry = item.m_customData == null ? new Dictionary<string, string>()
                    : item.m_customData.Where(kv => kv.Key != SerialData && !Forging.IsBookkeeping(kv.Key))
                          .ToDictionary(kv => kv.Key, kv => kv.Value);

                // unequip, remove, and forge a plain Vorpal back into the same spot
                if (item.m_equipped) player.UnequipItem(item);
                inv.RemoveItem(item);
                // Adds one SwordVorpal at quality 3, variant 0, with the original crafter's ID and
                // name, into the freed grid slot.
                var vorpal = inv.AddItem("SwordVorpal", 1, 3, 0, item.m_crafterID, item.m_crafterName, spot);
                if (vorpal != null)
                {
                    vorpal.m_customData = carry;
                    // Under EpicLoot, a sword still carrying Freyr's own legendary is rolled again
                    // at the same rarity.
                    if (EpicLootIntegration.Active) EpicLootIntegration.AfterRevert(vorpal);
                }
                player.Message(MessageHud.MessageType.Center, "There is only one Freyr's Vorpal Sword. Yours was an echo: it is a Vorpal Sword again.");
                Plugin.Log.LogInfo("[Vorpal] Duplicate " + label + " (serial " + (serial ?? "none") +
                    ", world " + Describe(WorldSerials()) + ") reverted to SwordVorpal L3.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Vorpal] Reverting a duplicate failed: " + e);
            }
        }

        // ---- messages ----

        internal static void SendHello()
        {
            // The host judges on its own and needs no hello; a client sends it once its local
            // player spawns.
            if (!IsServer) Send("hello");
        }

        // kind, serial
        static void Send(string kind, string serial = "")
        {
            // Writes exactly two strings, with null turned into an empty string, so the two
            // ReadString calls in OnServer stay aligned. The RPC is addressed to the server.
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(serial ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcToServer, pkg);
        }

        // kind, serial, message
        static void Reply(long peer, string kind, string serial, string msg)
        {
            // Writes kind, serial and message in the order OnClient reads them, and addresses only
            // the peer that asked.
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(serial ?? "");
            pkg.Write(msg ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcToClient, pkg);
        }

        // ---- server side: serials are handed out here only ----

        // A claim reserved on the server but not yet confirmed: it lapses if
        // nobody confirms within PendingSeconds, so an abandoned forge cannot
        // hold a serial forever.
        static string _pending;
        /// <summary>
        /// _pendingPeer owns the reservation, and only that peer may confirm or cancel it;
        /// _pendingUntil is when it lapses.
        /// </summary>
        static long _pendingPeer;
        static float _pendingUntil;

        static void OnServer(long sender, ZPackage pkg)
        {
            // Every peer registers this handler, but only the server acts on it.
            if (!IsServer) return;
            try
            {
                string kind = pkg.ReadString();
                string serial = pkg.ReadString();
                // There is no timer: an expired reservation is dropped lazily when the next
                // message arrives, before it is handled.
                if (_pending != null && Time.time >= _pendingUntil)
                {
                    Plugin.Log.LogInfo("[Vorpal] Server: reservation " + _pending + " lapsed (never confirmed).");
                    _pending = null;
                }
                // A fresh copy of the key. Cases that change the key edit this list and then write
                // it back with WriteSerials.
                var serials = WorldSerials();
                switch (kind)
                {
                    case "hello":
                        Reply(sender, "hello", "", "");
                        break;

                    case "claim":
                        // A full world is refused before reservations are considered.
                        if (serials.Count >= Max) { Reply(sender, "deny", "", FullMessage()); break; }
                        // Only one reservation exists at a time, so a second peer is refused while
                        // the first is still forging.
                        if (_pending != null && _pendingPeer != sender) { Reply(sender, "deny", "", "Someone else is forging one right now"); break; }
                        // A repeated claim from the same peer keeps the same serial and extends
                        // its deadline. The serial is the first 16 of a GUID's 32 hex digits.
                        if (_pending == null) _pending = Guid.NewGuid().ToString("N").Substring(0, 16);
                        _pendingPeer = sender;
                        _pendingUntil = Time.time + PendingSeconds;
                        Reply(sender, "grant", _pending, "");
                        Plugin.Log.LogInfo("[Vorpal] Server: Freyr's Vorpal Sword reserved for peer " + sender + " (serial " + _pending + "; " + serials.Count + " of " + Max + " exist).");
                        break;

                    case "confirm":
                        // A confirm is accepted only from the reservation's owner, for its serial,
                        // while there is still room under Max.
                        if (_pending == serial && _pendingPeer == sender && serials.Count < Max)
                        {
                            _pending = null;
                            serials.Add(serial);
                            WriteSerials(serials);
                            Reply(sender, "confirmed", serial, "");
                            Plugin.Log.LogInfo("[Vorpal] Server: Freyr's Vorpal Sword forged by peer " + sender + ", serial " + serial + ". " + serials.Count + " of " + Max + " now exist: " + Describe(serials) + ".");
                        }
                        else if (serials.Contains(serial))
                            Reply(sender, "confirmed", serial, ""); // our own reply was lost
                        else
                        {
                            // The client only clears its pending stamp on this reply, so its sword
                            // stops being current and is reverted on the next scan.
                            Reply(sender, "confirm_failed", serial, "");
                            Plugin.Log.LogWarning("[Vorpal] Server: confirm " + serial + " from " + sender + " didn't match (pending " + (_pending ?? "none") + ", world " + Describe(serials) + ", max " + Max + ").");
                        }
                        break;

                    case "cancel":
                        // A cancel from any peer other than the owner, or with any other serial,
                        // is ignored.
                        if (_pending == serial && _pendingPeer == sender)
                        {
                            _pending = null;
                            Plugin.Log.LogInfo("[Vorpal] Server: reservation " + serial + " cancelled.");
                        }
                        break;

                    case "offer":
                        // Fader's altar accepts a sword only if it is this
                        // world's: an echo from another world is refused.
                        if (serials.Remove(serial))
                        {
                            WriteSerials(serials);
                            Reply(sender, "offered", serial, "");
                            Plugin.Log.LogInfo("[Vorpal] Server: Freyr's Vorpal Sword " + serial + " offered at Fader's altar by peer " + sender + ". It can be forged again.");
                        }
                        else
                            Reply(sender, "offer_denied", serial, "This is not a true Freyr's Vorpal Sword of this world");
                        break;

                    case "destroyed":
                        // No reply is sent, because the reporting client has already lost the
                        // sword.
                        if (serials.Remove(serial))
                        {
                            WriteSerials(serials);
                            Plugin.Log.LogInfo("[Vorpal] Server: Freyr's Vorpal Sword " + serial + " was destroyed (reported by peer " + sender + "). " + serials.Count + " of " + Max + " remain; one can be forged again.");
                        }
                        else
                            Diag.Log("Server: destroyed sword " + serial + " was not one of this world's (" + Describe(serials) + "); nothing to free.");
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] Server RPC: " + e); }
        }

        // ---- client side ----

        static void OnClient(long sender, ZPackage pkg)
        {
            try
            {
                // Reads three strings in the order Reply writes them; a malformed package throws
                // and is only logged.
                string kind = pkg.ReadString();
                string serial = pkg.ReadString();
                string message = pkg.ReadString();
                var player = Player.m_localPlayer;
                Diag.Log("Server says '" + kind + "' " + serial + " " + message);
                switch (kind)
                {
                    case "hello":
                        // Together with KeysReceived, this lets the client start judging through
                        // CanJudge.
                        ServerHasMod = true;
                        break;
                    case "deny":
                        // The throttle is lifted, so the player's next click sends a new claim
                        // immediately.
                        _claimSentAt = -100f;
                        if (player != null) player.Message(MessageHud.MessageType.Center, message);
                        break;
                    case "grant":
                        // The grant is stored with its GrantSeconds window, and _resume asks Tick
                        // to rerun the craft.
                        _claimSentAt = -100f;
                        _granted = serial;
                        _grantedUntil = Time.time + GrantSeconds;
                        _resume = true;
                        break;
                    case "confirmed":
                    case "confirm_failed":
                        // A reply is applied only if it matches the stamp this client still holds.
                        if (_localPending == serial) _localPending = null;
                        break;
                    case "offered":
                        FinishOffer(player, serial);
                        break;
                    case "offer_denied":
                        // Clearing the offer state leaves the sword with the player.
                        _offerSerial = null;
                        _offerBowl = null;
                        if (player != null) player.Message(MessageHud.MessageType.Center, message);
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] Client RPC: " + e); }
        }

        // A Freyr's forge that was waiting for the server's grant.
        static bool _resume;

        // Resume a Freyr's forge whose craft was deferred to the server grant.
        // Returns false if the crafting panel is gone.
        static bool ResumeCraft(Player player)
        {
            // The craft resumes only if the crafting panel is still open on the Freyr recipe as a
            // fresh craft, not as an upgrade.
            var gui = InventoryGui.instance;
            if (player == null || gui == null || !InventoryGui.IsVisible()) return false;
            var trav = Traverse.Create(gui);
            if (!Costs.IsFreyrRecipe(trav.Field<Recipe>("m_craftRecipe").Value) ||
                trav.Field<ItemDrop.ItemData>("m_craftUpgradeItem").Value != null) return false;
            Diag.Log("Forge: server granted serial " + _granted + "; forging now.");
            // Calls DoCrafting by reflection. The call passes through OnlyOneForgePatch again, and
            // BeginForge now finds the fresh grant and lets the craft run.
            AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { player });
            return true;
        }

        /// <summary>
        /// The offer state is cleared first, so each "offered" reply is handled only once.
        /// </summary>
        static void FinishOffer(Player player, string serial)
        {
            var bowl = _offerBowl;
            _offerSerial = null;
            _offerBowl = null;
            if (player == null) return;
            // The sword is found by its serial, not by reference, since the inventory may have
            // changed while the request was out.
            var item = player.GetInventory().GetAllItems().FirstOrDefault(i => Diag.IsFreyr(i) && SerialOf(i) == serial);
            if (item != null)
            {
                if (item.m_equipped) player.UnequipItem(item);
                player.GetInventory().RemoveItem(item);
            }
            if (bowl != null)
                bowl.m_fuelAddedEffects.Create(bowl.transform.position, bowl.transform.rotation, null, 1f);
            player.Message(MessageHud.MessageType.Center, "Freyr's Vorpal Sword returns to the fire. It may be forged again.");
        }
    }

    // ---- wiring ----

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class OnlyOneRpcPatch
    {
        /// <summary>
        /// Registration runs on every ZNet.Awake, once per session, and also resets the session
        /// state; a failure is logged, not thrown.
        /// </summary>
        static void Postfix()
        {
            try { OnlyOne.RegisterRpcs(); }
            catch (Exception e) { Plugin.Log.LogError("[Vorpal] Registering 'only one' RPCs failed: " + e); }
        }
    }

    // First global keys in a session: judgment waits for them (CanJudge).
    [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
    internal static class OnlyOneKeysPatch
    {
        /// <summary>
        /// Set on the first key sync of a session and never cleared until ResetSession.
        /// </summary>
        static void Postfix() => OnlyOne.KeysReceived = true;
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class OnlyOneHelloPatch
    {
        static void Postfix(Player __instance)
        {
            // OnSpawned runs for every player instance as it enters the world:
            // the hello belongs to the local player only.
            if (__instance == Player.m_localPlayer) OnlyOne.SendHello();
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class OnlyOneTickPatch
    {
        /// <summary>
        /// Only the local player's Update runs the check; an exception is logged by message only.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { OnlyOne.Tick(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] Only-one check: " + e.Message); }
        }
    }

    // The Freyr's forge: a forge in a world that already has its full count
    // is stopped first; otherwise the server is asked for a serial before
    // the vanilla craft runs.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class OnlyOneForgePatch
    {
        /// <summary>
        /// Runs first among prefixes. Returning false skips the vanilla craft; any craft that is
        /// not a fresh Freyr craft passes through.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(InventoryGui __instance, Player player)
        {
            try
            {
                var trav = Traverse.Create(__instance);
                if (!Costs.IsFreyrRecipe(trav.Field<Recipe>("m_craftRecipe").Value) ||
                    trav.Field<ItemDrop.ItemData>("m_craftUpgradeItem").Value != null) return true;
                return OnlyOne.BeginForge(player);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] Only-one forge check: " + e.Message); return false; }
        }
    }

    // Fader's altar: a Freyr's Vorpal Sword placed on it by the local player
    // goes to the server first; once the server forgets its serial, the
    // sword is taken from the player.
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
    internal static class OnlyOneOfferPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player's Freyr swords are intercepted; other items and users go to
            // the vanilla bowl logic.
            if (!Diag.IsFreyr(item) || !(user is Player player) || player != Player.m_localPlayer) return true;
            Diag.Log("Freyr's Vorpal Sword used on altar '" + __instance.name +
                "' (boss " + (__instance.m_bossPrefab != null ? __instance.m_bossPrefab.name : "none") + ").");
            // At any altar other than Fader's, the sword is treated like any other item.
            if (!OnlyOne.IsFaderAltar(__instance)) return true;
            OnlyOne.BeginOffer(player, __instance, item);
            // Reports the item as used and skips the vanilla UseItem, so no boss summon starts for
            // this offering.
            __result = true;
            return false;
        }
    }

    // The Obliterator: remember each placed incinerator, so clearing an
    // inventory that belongs to one is recognized as "burned in an
    // incinerator".
    [HarmonyPatch(typeof(Incinerator), "Awake")]
    internal static class OnlyOneIncineratorTrack
    {
        /// <summary>
        /// Every incinerator that has woken, used to tell which inventories belong to one.
        /// </summary>
        internal static readonly List<Incinerator> All = new List<Incinerator>();

        static void Postfix(Incinerator __instance)
        {
            // Unity's null comparison also matches destroyed objects, so incinerators that are
            // gone are pruned before each add.
            All.RemoveAll(i => i == null);
            All.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveAll))]
    internal static class OnlyOneIncineratorPatch
    {
        // Whatever clears an inventory that belongs to an incinerator is an
        // incinerator acting: a sword in it is reported destroyed, and its
        // serial is released.
        static void Prefix(Inventory __instance)
        {
            try
            {
                // Most inventories hold no Freyr sword, so the cheaper test runs before the search
                // through incinerators.
                if (!__instance.GetAllItems().Any(Diag.IsFreyr)) return;
                // Only an inventory owned by a tracked incinerator's container counts as burned.
                if (!OnlyOneIncineratorTrack.All.Any(i => i != null && i.m_container != null && i.m_container.GetInventory() == __instance)) return;
                foreach (var item in __instance.GetAllItems().Where(Diag.IsFreyr))
                    OnlyOne.ReportDestroyed(item, "burned in the Obliterator");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] Obliterator check: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    internal static class OnlyOneTrashPatch
    {
        // A sword mid-drag: where did it go?
        static void Prefix(ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, out (ItemDrop.ItemData, Inventory) __state)
        {
            // A drag is captured only when the item is a Freyr sword still in its source
            // inventory; otherwise the state is (null, null).
            __state = Diag.IsFreyr(___m_dragItem) && ___m_dragInventory != null && ___m_dragInventory.ContainsItem(___m_dragItem)
                ? (___m_dragItem, ___m_dragInventory)
                : (null, null);
        }

        // Gone from its inventory after the drag update: it is reported
        // destroyed, and its serial is released to the world.
        [HarmonyPriority(Priority.Last)]
        static void Postfix((ItemDrop.ItemData, Inventory) __state)
        {
            try
            {
                // A sword that has left its source inventory after the drag update is reported.
                // One still in place, or none captured, is ignored.
                if (__state.Item1 == null || __state.Item2.ContainsItem(__state.Item1)) return;
                OnlyOne.ReportDestroyed(__state.Item1, "deleted or recycled from the inventory");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] Trash check: " + e.Message); }
        }
    }

    // ---- EpicLoot specifics ----
    //
    //   * the loot system must never produce any member of the Freyr's
    //     family: the top-tier prefabs go onto EpicLoot's own
    //     Swords.IgnoredItems list and are struck from the boss loot pools;
    //     EpicLoot's own initialization is prefixed so the names land in
    //     the system, not merely in the config file;
    //   * an enchanted sword forged into Freyr's Vorpal Sword, or a Freyr's
    //     legendary turned back into a Vorpal Sword, gets a fresh roll of
    //     the same rarity, keeping its sockets.
    internal static class OnlyOneEpicLoot
    {
        /// <summary>
        /// The base prefab plus every name in Variants.PrefabNames is kept out of EpicLoot.
        /// </summary>
        internal static IEnumerable<string> TopTierPrefabs =>
            new[] { "SwordFreyrsVorpal" }.Concat(Variants.PrefabNames);

        internal static void Init(Harmony harmony)
        {
            // The prefix is applied to EpicLoot's Initialize. If the config has already loaded,
            // Initialize is run again so the exclusions reach the live system.
            var init = AccessTools.Method(typeof(EpicLoot.GatedItemType.GatedItemTypeHelper), "Initialize");
            harmony.Patch(init, prefix: new HarmonyMethod(typeof(OnlyOneEpicLoot), nameof(InitializePrefix)));
            if (EpicLoot.GatedItemType.GatedItemTypeHelper.GatedConfig != null)
                EpicLoot.GatedItemType.GatedItemTypeHelper.Initialize(EpicLoot.GatedItemType.GatedItemTypeHelper.GatedConfig);
            Diag.Log("EpicLoot: Freyr's Vorpal Sword and its gem versions are kept out of loot and Haldor's gambles.");
        }

        static void InitializePrefix(EpicLoot.GatedItemType.ItemInfoConfig config)
        {
            try
            {
                // Works on the config before EpicLoot takes it in; a missing ItemInfo leaves it
                // unchanged.
                if (config?.ItemInfo == null) return;
                var top = new HashSet<string>(TopTierPrefabs);
                int struck = 0;
                foreach (var info in config.ItemInfo)
                {
                    if (info == null) continue;
                    if (info.ItemsByBoss != null)
                        foreach (var list in info.ItemsByBoss.Values)
                            if (list != null) struck += list.RemoveAll(top.Contains);
                    if (info.Type == "Swords")
                    {
                        if (info.IgnoredItems == null) info.IgnoredItems = new List<string>();
                        // Adds each top-tier prefab to Swords.IgnoredItems once, even if
                        // Initialize runs more than once.
                        foreach (var p in top)
                            if (!info.IgnoredItems.Contains(p)) info.IgnoredItems.Add(p);
                    }
                }
                // The count is pluralized: 1 gives "entry", and 0 or 3 give "entries".
                Diag.Log("EpicLoot item info: top tier in Swords.IgnoredItems, " + struck + " loot-pool entr" + (struck == 1 ? "y" : "ies") + " removed.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] EpicLoot loot exclusion failed: " + e.Message); }
        }

        static bool IsOurUnique(EpicLoot.MagicItem mi) => mi != null && mi.LegendaryID == "FreyrsVorpalSword";

        // A freshly forged Freyr's Vorpal Sword that came out legendary or
        // better, but not as our own unique, is re-rolled.
        internal static void AfterForge(ItemDrop.ItemData created)
        {
            var mi = EpicLoot.ItemDataExtensions.GetMagicItem(created);
            // Items that are not magic, or are rarer than nothing up to below Legendary, or that
            // already carry Freyr's own legendary, keep their enchant; the comparison relies on
            // the ItemRarity ordering.
            if (mi == null || mi.Rarity < EpicLoot.ItemRarity.Legendary || IsOurUnique(mi)) return;
            Reroll(created, mi, "forged into Freyr's Vorpal Sword");
        }

        // A Vorpal Sword that came back still carrying Freyr's own enchant
        // gets a fresh roll of the same rarity.
        internal static void AfterRevert(ItemDrop.ItemData vorpal)
        {
            var mi = EpicLoot.ItemDataExtensions.GetMagicItem(vorpal);
            // Only Freyr's own legendary is rolled again; any other enchant comes back unchanged.
            if (!IsOurUnique(mi)) return;
            Reroll(vorpal, mi, "reverted to a Vorpal Sword");
        }

        static void Reroll(ItemDrop.ItemData item, EpicLoot.MagicItem old, string why)
        {
            // The roll uses the old rarity, with the two fixed factors 0 and 1 passed to
            // RollMagicItem.
            var mi = EpicLoot.LootRoller.RollMagicItem(old.Rarity, item, 0f, 1f);
            // If the roll gives nothing, the old enchant is kept rather than being cleared.
            if (mi == null) { Plugin.Log.LogWarning("[Vorpal] EpicLoot re-roll (" + why + ") returned nothing; enchant left as is."); return; }
            // Takes the larger socket count of the two, and carries over the old socket contents
            // whenever there were any.
            mi.SocketCount = Math.Max(mi.SocketCount, old.SocketCount);
            if (old.Sockets != null && old.Sockets.Count > 0) mi.Sockets = old.Sockets;
            EpicLoot.ItemDataExtensions.SaveMagicItem(item, mi);
            Diag.Log("EpicLoot: " + Diag.Label(item) + " " + why + ": " + old.Rarity + " '" + (old.LegendaryID ?? old.DisplayName) + "' re-rolled as '" + (mi.LegendaryID ?? mi.DisplayName) + "' " +
                "(" + string.Join(", ", mi.Effects.Select(e => e.EffectType)) + ").");
        }
    }
}
