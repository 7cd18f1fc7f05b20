/*
 * Checks how the addon copes with other plug-ins loaded beside it. One plug-in is switched off, so
 * its cart-steering patch is gone. Another keeps only the addon's grab-area sound prefix once its
 * cart-handle skip is removed. A third plug-in's region page start is patched. Compat.Apply must
 * add nothing on a second call. The region test builds a bare region page, lets the patched start
 * connect, list and disconnect, and checks the added custom host entry. With the addon's config
 * off, it checks that the plug-in's own start runs, as seen in its ran counter.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Self_Hosted_Photon;
using Self_Hosted_Photon.Patches;
using UnityEngine;
using Xunit;

namespace SelmeNia.Tests
{
    public class CompatTests : GameTest
    {
        public CompatTests(World world) : base(world) { }

        [Fact]
        public void CartSpeedSyncIsSwitchedOffAndOnlyTheCartHandleSkipIsRemoved()
        {
            // Harmony lists patch owners by id: the switched-off plug-in's id must be absent while
            // the addon's own id still patches CartSteer.
            var steer = Harmony.GetPatchInfo(AccessTools.Method(typeof(PhysGrabCart), "CartSteer"));
            Assert.DoesNotContain("samplecartdev.CartSpeedSync", steer.Owners);
            Assert.Contains("com.Revival.selmenia", steer.Owners);
            Assert.Equal(1, Logged("[compat] CartSpeedSync is not supported and has been switched off"));

            var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(PhysGrabObjectGrabArea), "Update")).Prefixes;
            // Comparing declaring type names shows that the only prefix left on Update is the
            // addon's sound patch.
            Assert.Equal(new[] { nameof(GrabAreaSoundPatch) }, prefixes.Select(p => p.PatchMethod.DeclaringType.Name));
            Assert.Equal(1, Logged("[compat] REPO Fidelity: removed its cart-handle skip (repo.fidelity)"));

            // Apply runs once: a second call patches nothing more.
            Compat.Apply();
            // A single prefix on the plug-in's StartPrefix shows that the second Apply did not
            // stack the region page patch.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MenuPageRegionsPatch), "StartPrefix")).Prefixes);
            Assert.Equal(1, Logged("[compat] Self_Hosted_Photon: region page updated"));
        }

        [Fact]
        public void SelfHostedRegionPageReconnectsAndAddsTheCustomHost()
        {
            var page = RegionPage(out var prefab);
            // The counter is read before any page starts, so the later checks can show whether the
            // plug-in's own start ran.
            int before = MenuPageRegionsPatch.ran;
            // One frame is enough for the patched start to reach the master server; the following
            // second lets it fill the list and disconnect again.
            EngineLoop.Frame();
            Assert.Equal(ClientState.ConnectedToMasterServer, PhotonNetwork.NetworkingClient.State);
            EngineLoop.Run(1f);

            Assert.Equal(before, MenuPageRegionsPatch.ran);
            Assert.True(page.loadingGraphics.done);
            Assert.Equal("", PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion);
            Assert.True(Platforms.PlatformManager.instance.ticketSet);
            // The prefab stays in the scene, so the spawned entry is the region element on any
            // other object.
            var element = Object.FindObjectsOfType<MenuElementRegion>().Single(e => e.gameObject != prefab);
            Assert.Equal("Custom Host", element.textName.text);
            // The prefab's name text stays empty, showing the name was set on the spawned copy
            // only.
            Assert.Equal("", prefab.GetComponent<MenuElementRegion>().textName.text);
            Assert.Equal("custom", Field<string>(element, "regionCode"));
            Assert.Same(page, element.parentPage);
            Assert.Same(page.transformStartPosition.parent, element.transform.parent);
            Assert.True(page.menuScrollBox.enabled);
            Assert.Equal(1f, page.scrollCanvasGroup.alpha);
            Assert.Equal(ClientState.Disconnected, PhotonNetwork.NetworkingClient.State);

            // With the addon switched off its own start runs unchanged.
            ConfigManager.Enabled.Value = false;
            try
            {
                // A fresh page is built because the first one has already run its start.
                RegionPage(out _);
                EngineLoop.Run(1f);
                Assert.Equal(before + 1, MenuPageRegionsPatch.ran);
                // Still one Custom Host entry, so the second page added none.
                Assert.Single(Object.FindObjectsOfType<MenuElementRegion>(), e => e.textName.text == "Custom Host");
            }
            finally
            {
                ConfigManager.Enabled.Value = true;
            }
        }

        /// <summary>
        /// Builds the least a region page start needs: a prefab with name and ping text, a start
        /// transform under the page, and a scroll box and canvas group left disabled and
        /// transparent, so the test can see them turned back on.
        /// </summary>
        private static MenuPageRegions RegionPage(out GameObject prefab)
        {
            prefab = new GameObject("Region");
            var region = prefab.AddComponent<MenuElementRegion>();
            region.textName = prefab.AddComponent<TMPro.TextMeshProUGUI>();
            region.textPing = prefab.AddComponent<TMPro.TextMeshProUGUI>();
            var go = new GameObject("Regions");
            var page = go.AddComponent<MenuPageRegions>();
            page.loadingGraphics = go.AddComponent<MenuLoadingGraphics>();
            page.regionPrefab = prefab;
            page.transformStartPosition = new GameObject("start").transform;
            page.transformStartPosition.SetParent(go.transform);
            page.menuScrollBox = go.AddComponent<MenuScrollBox>();
            page.menuScrollBox.enabled = false;
            page.scrollCanvasGroup = go.AddComponent<CanvasGroup>();
            page.scrollCanvasGroup.alpha = 0f;
            return page;
        }
    }
}
