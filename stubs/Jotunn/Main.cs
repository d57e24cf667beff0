// Stand-in for Jotunn, the Valheim modding library: its plugin entry, which hooks the game's start-up with Harmony.
using BepInEx;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string Version = "2.24.3";

        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }
    }

    // The moments of the game's start-up where Jotunn adds the mods' content.
    [HarmonyPatch]
    internal static class StartupPatches
    {
        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        private static void VanillaPrefabsAvailable(ZNetScene __instance) => Managers.PrefabManager.Instance.OnZNetSceneAwake(__instance);

        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void ObjectDBAwake(ObjectDB __instance) => Managers.ItemManager.Instance.Register(__instance);

        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        private static void ZNetAwake() => Managers.SynchronizationManager.Instance.RegisterRpc();

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPostfix]
        private static void NewConnection(ZNetPeer peer) => Managers.SynchronizationManager.Instance.SendConfig(peer.m_uid);
    }
}
