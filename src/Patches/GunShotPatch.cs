using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SelmeNia.Patches
{
    /// <summary>
    /// Gun shot handling for clients that hold the gun: the host's echoed shot and bullet RPCs
    /// are skipped where the shot already ran locally.
    /// </summary>
    [HarmonyPatch]
    internal static class GunShotPatch
    {
        /// <summary>
        /// Runs before every toggle, so the local toggle is recorded before the original body acts
        /// on it.
        /// </summary>
        [HarmonyPatch(typeof(ItemToggle), "ToggleItem")]
        [HarmonyPrefix]
        private static void Toggle(ItemToggle __instance, int player)
        {
            if (SimManager.Ready)
                GunShots.OnLocalToggle(__instance, player);
        }

        [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
        [HarmonyPrefix]
        private static bool Shoot(ItemGun __instance, PhotonMessageInfo _info)
        {
            if (!SimManager.Ready || !GameManager.Multiplayer())
                return true;

            // The host brackets its shot; the matching end is in the finalizer, so it runs even if
            // ShootRPC throws.
            if (PhotonNetwork.IsMasterClient)
            {
                GunShots.HostShootBegin(__instance);
                return true;
            }

            // Only RPCs sent by the host can be echoes; anything else runs unchanged.
            if (_info.Sender == null || !_info.Sender.IsMasterClient)
                return true;

            // False skips the body, as this shot already ran locally.
            if (GunShots.ConsumeShootEcho(__instance))
                return false;

            // Not an echo of a local shot: push the held gun back with the recoil force,
            // then let the original body run.
            Rigidbody heldBody = SimManager.HeldWeaponBody(__instance);
            Transform muzzle = __instance.gunMuzzle;
            // A kinematic body ignores forces, so recoil is only pushed onto a dynamic held body.
            if (heldBody != null && !heldBody.isKinematic && muzzle != null)
                heldBody.AddForceAtPosition(-muzzle.forward * __instance.gunRecoilForce, muzzle.position,
                    ForceMode.Impulse);
            return true;
        }

        [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
        [HarmonyFinalizer]
        private static void ShootDone()
        {
            GunShots.HostShootEnd();
        }

        [HarmonyPatch(typeof(ItemGun), "ShootBullet")]
        [HarmonyPrefix]
        private static void Bullet(ItemGun __instance,
            ref Vector3 _endPosition, ref bool _hit, ref bool _surfaceHit)
        {
            // No guard here; the ref parameters let GunShots rewrite the bullet before the
            // original body uses them.
            GunShots.HostBullet(__instance, ref _endPosition, ref _hit, ref _surfaceHit);
        }

        /// <summary>
        /// Skips the host's bullet RPC on a non-host client when it echoes a bullet already fired here.
        /// </summary>
        [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
        [HarmonyPrefix]
        private static bool BulletRpc(ItemGun __instance, PhotonMessageInfo _info)
        {
            if (!SimManager.Ready || !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient)
                return true;

            if (_info.Sender == null || !_info.Sender.IsMasterClient)
                return true;

            // An echo is consumed once, so a second matching bullet RPC still runs.
            return !GunShots.ConsumeBulletEcho(__instance);
        }

        /// <summary>
        /// Passes a dry fire sent by the host on to the local gun shot state.
        /// </summary>
        [HarmonyPatch(typeof(ItemGun), "DryFireRPC")]
        [HarmonyPrefix]
        private static void DryFire(ItemGun __instance, PhotonMessageInfo _info)
        {
            if (!SimManager.Ready || !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient)
                return;
            if (_info.Sender == null || !_info.Sender.IsMasterClient)
                return;

            GunShots.OnHostDryFire(__instance);
        }
    }
}
