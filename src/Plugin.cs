/*
 * Sets up the plug-in. Awake stores the logger, binds six config entries, binds SimManager's field
 * accessors and then applies every Harmony patch in the assembly. Start runs the compatibility
 * step once other plug-ins are loaded. ApplyPhotonSettings copies the timeout and dispatch
 * settings into Photon, but only once PhotonReady is set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;

namespace SelmeNia
{
    /// <summary>
    /// The same GUID string is used as the Harmony ID in Awake.
    /// </summary>
    [BepInPlugin("com.Revival.selmenia", "SelmeNia", "1.9.6")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// Set by PhotonHandlerAwakePatch once PhotonHandler has woken; until then nothing touches
        /// Photon.
        /// </summary>
        internal static bool PhotonReady;

        internal static ConfigEntry<bool> HostAssistEnabled;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> InstantCartHandle;
        internal static ConfigEntry<bool> SimulateHinges;
        /// <summary>
        /// Read in seconds and converted to milliseconds in ApplyPhotonSettings.
        /// </summary>
        internal static ConfigEntry<int> DisconnectTimeout;
        internal static ConfigEntry<bool> DispatchInLateUpdate;

        private void Awake()
        {
            Log = Logger;
            HostAssistEnabled = Config.Bind("Host Assist", "HostAssistEnabled", true,
                "Stream what you hold to a host that has this plug-in, fire your own gun shots and drive the weapons you hold.");
            VerboseLogging = Config.Bind("General", "VerboseLogging", false,
                "Log what the plug-in does in detail (followed objects, shots, destroyed objects, upgrades).");
            InstantCartHandle = Config.Bind("General", "InstantCartHandle", true,
                "Instant Cart Handle: removes another plug-in's cart-handle skip that keeps it from working.");
            SimulateHinges = Config.Bind("General", "SimulateHinges", true,
                "Doors you push or open swing on your side at once instead of waiting for the host.");
            DisconnectTimeout = Config.Bind("Photon", "DisconnectTimeout", 30,
                "Seconds without an answer from the server before the connection counts as lost.");
            DispatchInLateUpdate = Config.Bind("Photon", "DispatchInLateUpdate", true,
                "Dispatch incoming network messages in LateUpdate (once a frame) instead of FixedUpdate.");

            // Init runs before PatchAll, so hooks that check SimManager.Ready find the accessors
            // already bound, or find Ready false if binding failed.
            SimManager.Init();
            new Harmony("com.Revival.selmenia").PatchAll();
            Log.LogInfo($"SelmeNia {Info.Metadata.Version} loaded.");
        }

        // Other plug-ins are loaded and patched by the first Start.
        private void Start()
        {
            Compat.Apply();
        }

        internal static void ApplyPhotonSettings()
        {
            // Before PhotonHandler wakes, this returns without changing anything, so the settings
            // take effect only on a call made after PhotonReady is set.
            if (!PhotonReady)
                return;
            // Example: the default of 30 gives 30000 ms. On the next line, float.MaxValue puts
            // every time scale below the threshold, so dispatch happens in LateUpdate, and -1 puts
            // every non-negative time scale above it.
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout = DisconnectTimeout.Value * 1000;
            // Photon dispatches in FixedUpdate while the time scale is above this value, and in
            // LateUpdate otherwise.
            PhotonNetwork.MinimalTimeScaleToDispatchInFixedUpdate = DispatchInLateUpdate.Value ? float.MaxValue : -1f;
        }
    }
}
