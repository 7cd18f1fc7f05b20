using HarmonyLib;

namespace SelmeNia.Patches
{
    /// <summary>Frame and physics tick hooks.</summary>
    [HarmonyPatch]
    internal static class DriverHooksPatch
    {
        // GameDirector.Update runs once per frame, so one postfix covers the whole frame.
        [HarmonyPatch(typeof(GameDirector), "Update")]
        [HarmonyPostfix]
        private static void OnFrame() => SimDriver.FrameUpdate();

        /// <summary>
        /// Runs after each PlayerController.FixedUpdate, tying the tick to the physics step.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        [HarmonyPostfix]
        private static void OnPhysicsTick() => SimManager.Tick();
    }

    /// <summary>
    /// Diagnostic only.  Every time this client fires an upgrade toggle, logs the credited player
    /// and the local grab state at that instant.
    /// </summary>
    [HarmonyPatch(typeof(ItemToggle), "ToggleItem")]
    internal static class ToggleClaimLogPatch
    {
        private static void Prefix(ItemToggle __instance, bool toggle, int player)
        {
            // The cheap checks come first, so with verbose logging off nothing else runs.
            if (!Plugin.VerboseLogging.Value || !SimManager.Ready || __instance == null)
                return;
            // Errors are swallowed so a diagnostic can never stop the toggle itself.
            try
            {
                // Only upgrade items are logged.
                if (__instance.GetComponent<ItemUpgrade>() == null)
                    return;
                var phys = __instance.GetComponent<PhysGrabObject>();
                Plugin.Log.LogInfo(
                    $"[upgrade] THIS CLIENT is firing toggle={toggle} on {__instance.name}, " +
                    $"crediting photon id {player} — {SimManager.DescribeGrabState(phys)}");
            }
            catch { }
        }
    }

    /// <summary>
    /// Diagnostic only.  Logs, for each applied upgrade, whether the credited player is this client.
    /// </summary>
    [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
    internal static class UpgradeCreditLogPatch
    {
        private static void Prefix(ItemUpgrade __instance)
        {
            if (!Plugin.VerboseLogging.Value || !SimManager.Ready || __instance == null)
                return;
            try
            {
                var toggle = __instance.GetComponent<ItemToggle>();
                // A null accessor means the credited id cannot be read, so nothing is logged.
                if (toggle == null || SimManager.togglePlayerId == null)
                    return;
                int credited = SimManager.togglePlayerId(toggle);
                // -1 stands for no local avatar yet.
                int localId = PlayerAvatar.instance != null ? SemiFunc.PhotonViewIDPlayerAvatarLocal() : -1;
                string who = credited == localId ? "THIS PLAYER (us)" : "another player";
                Plugin.Log.LogInfo(
                    $"[upgrade] {__instance.name} applying to {who} (credited id {credited}, we are {localId})");
            }
            catch { }
        }
    }
}
