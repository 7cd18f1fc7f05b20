/*
 * Checks plug-in start-up: the load message, the Photon settings applied when a PhotonHandler
 * wakes, and the keys in the config file. The settings are then changed, and a new PhotonHandler
 * shows they take effect on its wake rather than when the values change. The finally block puts
 * the values back.
 */
using System.IO;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SelmeNia.Tests
{
    public class StartTests : GameTest
    {
        public StartTests(World world) : base(world) { }

        [Fact]
        public void LoadingPatchesTheGameAndPhotonSettingsFollowPhotonHandler()
        {
            Assert.Equal(1, Logged("SelmeNia 1.9.6 loaded."));
            // The PhotonHandler.Awake patch ran the plug-in's code and applied the settings.
            Assert.Equal(1, Logged("Photon is up — timeout and LateUpdate dispatch settings applied."));
            // The config value is in seconds and Photon's timeout in milliseconds, so 30 gives
            // 30000 here and 5 gives 5000 below.
            Assert.Equal(30000, PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout);
            // Dispatching in LateUpdate shows as a time scale at or below Photon's threshold for
            // FixedUpdate dispatch.
            Assert.True(Time.timeScale <= PhotonNetwork.MinimalTimeScaleToDispatchInFixedUpdate);
            var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.Revival.selmenia.cfg"));
            foreach (var key in new[] { "HostAssistEnabled", "VerboseLogging", "InstantCartHandle", "SimulateHinges", "DisconnectTimeout", "DispatchInLateUpdate" })
                Assert.Contains(key + " = ", cfg);

            Plugin.DisconnectTimeout.Value = 5;
            Plugin.DispatchInLateUpdate.Value = false;
            try
            {
                // Changing the values alone leaves the peer untouched.
                Assert.Equal(30000, PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout);
                new GameObject("PhotonMono").AddComponent<PhotonHandler>();
                Assert.Equal(5000, PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout);
                Assert.True(Time.timeScale > PhotonNetwork.MinimalTimeScaleToDispatchInFixedUpdate);
                Assert.Equal(1, Logged("Photon is up"));
            }
            finally
            {
                Plugin.DisconnectTimeout.Value = 30;
                Plugin.DispatchInLateUpdate.Value = true;
                // Reapplies the restored values so later tests see the defaults in effect.
                Plugin.ApplyPhotonSettings();
            }
        }
    }
}
