using HarmonyLib;
using Photon.Pun;

namespace SelmeNia.Patches
{
    /// <summary>
    /// Re-applies the configured Photon settings once PhotonHandler wakes up in the scene.
    /// </summary>
    [HarmonyPatch(typeof(PhotonHandler), "Awake")]
    internal static class PhotonHandlerAwakePatch
    {
        private static void Postfix()
        {
            // Awake may run more than once; settings are reapplied every time but logged only on
            // the first.
            bool firstArrival = !Plugin.PhotonReady;
            Plugin.PhotonReady = true;
            Plugin.ApplyPhotonSettings();
            if (firstArrival)
                Plugin.Log.LogInfo("Photon is up — timeout and LateUpdate dispatch settings applied.");
        }
    }
}
