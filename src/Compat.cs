/*
 * Applies one-time Harmony changes for three other plugins when they are loaded. Each step runs in
 * its own try/catch, so a failure is logged and the remaining steps still run. The first step
 * removes every patch made under a cart-speed plugin id. The second removes one idle-skip prefix
 * from PhysGrabObjectGrabArea.Update. The third puts a prefix over another plugin's region-page
 * start prefix that runs a reconnect coroutine and adds a Custom Host entry. That step stores
 * reflection handles in static fields that its prefix and coroutine read later, so they only work
 * after Apply has run.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Platforms;
using TMPro;
using UnityEngine;

namespace SelmeNia
{
    // Other mods we know about; anything we don't know is left completely alone.
    internal static class Compat
    {
        /// <summary>
        /// Set before any step runs, so a second Apply call returns at once and nothing is patched
        /// or unpatched twice.
        /// </summary>
        private static bool done;

        internal static void Apply()
        {
            if (done)
            {
                return;
            }

            done = true;

            // A missing type or changed signature in one plugin throws only inside its own try
            // block, so the other steps still run.
            try
            {
                DisableCartSpeedSync();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[compat] CartSpeedSync handling failed: {e}");
            }

            try
            {
                FixRepoFidelity();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[compat] REPO Fidelity handling failed: {e}");
            }

            try
            {
                FixSelfHostedPhoton();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[compat] Self_Hosted_Photon handling failed: {e}");
            }
        }

        // Self_Hosted_Photon's start of the region page is replaced with our own flow: reconnect,
        // then add a Custom Host element. Only done when SteamManager has no SendSteamAuthTicket.
        private static ConfigEntry<bool> selfHostEnabled;
        /// <summary>
        /// Reads the page's private connectedToMaster flag; the coroutine polls it to learn when
        /// the new connection is up.
        /// </summary>
        private static AccessTools.FieldRef<MenuPageRegions, bool> regionsConnected;
        /// <summary>
        /// Returns a ref to the element's private region code, so the coroutine can assign to it
        /// directly.
        /// </summary>
        private static AccessTools.FieldRef<MenuElementRegion, string> regionCode;

        private static void FixSelfHostedPhoton()
        {
            var patchType = AccessTools.TypeByName("Self_Hosted_Photon.Patches.MenuPageRegionsPatch");
            MethodInfo patch = patchType != null ? AccessTools.Method(patchType, "StartPrefix") : null;
            // Returns quietly when the other plugin's patch class or its StartPrefix method cannot
            // be found, which is the case when that plugin is not installed.
            if (patch == null)
            {
                return;
            }

            // The takeover happens only when SteamManager has no SendSteamAuthTicket method;
            // otherwise the other plugin's own prefix is left in place.
            if (AccessTools.Method(typeof(SteamManager), "SendSteamAuthTicket") != null)
            {
                return;
            }

            var config = AccessTools.TypeByName("Self_Hosted_Photon.ConfigManager");
            // If the config type or its Enabled property is not found, selfHostEnabled stays null
            // and SelfHostStartPrefix treats the feature as switched on.
            selfHostEnabled = config != null ? AccessTools.Property(config, "Enabled")?.GetValue(null) as ConfigEntry<bool> : null;
            regionsConnected = AccessTools.FieldRefAccess<MenuPageRegions, bool>("connectedToMaster");
            regionCode = AccessTools.FieldRefAccess<MenuElementRegion, string>("regionCode");

            // The prefix is placed on the other plugin's prefix method, so it runs first each time
            // that method is called.
            new Harmony("com.Revival.selmenia").Patch(
                patch, prefix: new HarmonyMethod(typeof(Compat), nameof(SelfHostStartPrefix)));

            Plugin.Log.LogInfo("[compat] Self_Hosted_Photon: region page updated for game v0.5.0 (new Steam auth call).");
        }

        /// <summary>
        /// __0 is the patched method's first argument and __result its return value. Returning
        /// false skips the other plugin's StartPrefix, and that method then appears to return
        /// false.
        /// </summary>
        private static bool SelfHostStartPrefix(MenuPageRegions __0, ref bool __result)
        {
            // Control goes back to the other plugin only when its setting was found and is
            // switched off.
            if (selfHostEnabled != null && !selfHostEnabled.Value)
            {
                return true;
            }

            if (__0 == null)
            {
                return true;
            }

            // Take over the addon's start with our own region-page flow.
            __0.StartCoroutine(CustomHostRegionPage(__0));
            __result = false;
            return false;
        }

        /// <summary>
        /// The order matters: the client must be fully disconnected before version, app id and auth
        /// ticket are set and a new connect starts. The Custom Host element is built only after the
        /// page reports a master connection.
        /// </summary>
        private static IEnumerator CustomHostRegionPage(MenuPageRegions page)
        {
            // Drop the current connection and wait until the client is fully disconnected.
            PhotonNetwork.Disconnect();
            // PeerCreated also counts as disconnected, because a Photon client that has never
            // connected stays in that state.
            while (PhotonNetwork.NetworkingClient.State != ClientState.Disconnected
                && PhotonNetwork.NetworkingClient.State != ClientState.PeerCreated)
            {
                yield return null;
            }

            DataDirector.instance.PhotonSetVersion();
            DataDirector.instance.PhotonSetAppId();
            PlatformManager.instance.SetPhotonAuthTicket();
            // Clearing the fixed region and the stored best region makes the new connection choose
            // its region again.
            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = "";
            ServerSettings.ResetBestRegionCodeInPreferences();
            PhotonNetwork.ConnectUsingSettings();

            // This wait has no timeout. If the flag is never set, the coroutine keeps yielding
            // until the page's MonoBehaviour is destroyed.
            while (!regionsConnected.Invoke(page))
            {
                yield return null;
            }

            page.loadingGraphics.SetDone();
            // WaitForSecondsRealtime makes this pause run even when Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(0.3f);

            // The Custom Host element, built from the page's own region prefab.
            MenuElementRegion element = UnityEngine.Object.Instantiate(page.regionPrefab, page.transformStartPosition.position,
                Quaternion.identity, page.transformStartPosition.parent).GetComponent<MenuElementRegion>();
            element.textName.text = "Custom Host";
            element.textName.color = Color.white;
            element.textPing.text = "";
            element.parentPage = page;
            // The FieldRef returns a ref, so this assignment writes "custom" straight into the
            // element's private field.
            regionCode.Invoke(element) = "custom";

            // The client disconnects again after the entry is built, so it is offline while the
            // list is shown.
            PhotonNetwork.Disconnect();

            // Fade the region list in.
            page.menuScrollBox.enabled = true;
            // At 5 alpha per second, a fade that starts at alpha 0 takes about 0.2 s; the
            // assignment after the loop snaps the value to exactly 1.
            while (page.scrollCanvasGroup.alpha < 0.99f)
            {
                page.scrollCanvasGroup.alpha += Time.deltaTime * 5f;
                yield return null;
            }

            page.scrollCanvasGroup.alpha = 1f;
        }

        private static void DisableCartSpeedSync()
        {
            // Nothing happens unless the BepInEx chainloader has loaded a plugin with this id.
            if (!Chainloader.PluginInfos.ContainsKey("samplecartdev.CartSpeedSync"))
            {
                return;
            }

            // UnpatchAll with an owner id removes every patch that id made, on every method.
            new Harmony("com.Revival.selmenia").UnpatchAll("samplecartdev.CartSpeedSync");
            Plugin.Log.LogWarning(
                "[compat] CartSpeedSync is not supported and has been switched off: it speeds up your copy " +
                "of a cart past the host's, which makes held carts drift and fling loot. NetworkingRefreshed " +
                "already makes carts instant. You can uninstall CartSpeedSync.");
        }

        // REPO Fidelity adds a cart-handle skip prefix on PhysGrabObjectGrabArea.Update that keeps
        // Instant Cart Handle from working; only that prefix is removed.
        private static void FixRepoFidelity()
        {
            // The prefix is left in place unless Instant Cart Handle is on.
            if (!Plugin.InstantCartHandle.Value)
            {
                return;
            }

            MethodInfo update = AccessTools.Method(typeof(PhysGrabObjectGrabArea), "Update");
            // Harmony.GetPatchInfo returns null for a method that has no patches.
            var info = update != null ? Harmony.GetPatchInfo(update) : null;
            if (info == null)
            {
                return;
            }

            foreach (var patch in info.Prefixes)
            {
                // Prefixes are matched only by the declaring type's simple name, so a prefix from
                // any class with that name is removed, whichever owner applied it.
                if (patch.PatchMethod?.DeclaringType?.Name != "GrabAreaIdleSkipPatch")
                {
                    continue;
                }

                // Unpatch removes only this one prefix method; every other patch on Update stays.
                new Harmony("com.Revival.selmenia").Unpatch(update, patch.PatchMethod);
                Plugin.Log.LogInfo($"[compat] REPO Fidelity: removed its cart-handle skip ({patch.owner}) so Instant Cart Handle works. Everything else in REPO Fidelity is unchanged.");
            }
        }
    }
}
