/*
 * Lets a non-host client that holds a gun or melee weapon drive it locally instead of waiting on
 * the host. WeaponAuthorityPatch rewrites host-only checks inside several gun and melee methods so
 * that they also pass for the client holding the weapon. MeleeScrollSwingPatch spots a scroll
 * swing by comparing the two cooldowns before and after ScrollRotateLogic, then calls the swing
 * RPC method directly. MeleeScrollSwingReceivePatch lets that RPC run on a non-host only while
 * localCall is set, so the direct call must set the flag first and clear it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SelmeNia.Patches
{
    [HarmonyPatch]
    internal static class WeaponAuthorityPatch
    {
        /// <summary>
        /// Targets are looked up by name, and a missing method is only logged, so the methods that
        /// are found still get patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var targets = new List<MethodBase>();
            Add(typeof(ItemGun), "UpdateMaster");
            Add(typeof(ItemGun), "AimTargetUpdate");
            Add(typeof(ItemMelee), "FixedUpdate");
            Add(typeof(ItemMelee), "TurnWeapon");
            Add(typeof(ItemMelee), "ScrollSwingAnimationTick");
            Add(typeof(ItemMelee), "ScrollSwingStartRPC");
            return targets;

            void Add(Type type, string name)
            {
                var method = AccessTools.Method(type, name);
                if (method != null)
                    targets.Add(method);
                else
                    Plugin.Log.LogWarning(
                        $"WeaponAuthorityPatch: {type.Name}.{name} not found — that part of Instant Weapons stays host-driven.");
            }
        }

        /// <summary>
        /// Swaps the host-only checks in the weapon methods above:
        ///   - gun/melee drivers:  IsMasterClientOrSingleplayer()  -> MasterOrHeldWeapon(this)
        ///   - melee swing RPC:    IsMultiplayer()                 -> HostMustCheckSender()
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var masterOrSingle = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMasterClientOrSingleplayer));
            var isMultiplayer = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMultiplayer));
            var auth = AccessTools.Method(typeof(WeaponAuthorityPatch), nameof(MasterOrHeldWeapon));
            var senderCheck = AccessTools.Method(typeof(WeaponAuthorityPatch), nameof(HostMustCheckSender));
            bool isSwingStart = original.Name == "ScrollSwingStartRPC";
            int replaced = 0;

            foreach (var ins in instructions)
            {
                // The single call that pushes a bool becomes ldarg.0 plus a call to
                // MasterOrHeldWeapon, which consumes the receiver and again pushes one bool, so
                // the stack stays balanced. ldarg.0 is the weapon itself because every target is
                // an instance method.
                if (masterOrSingle != null && ins.Calls(masterOrSingle))
                {
                    // The weapon instance is passed in place of the parameterless call.
                    var self = new CodeInstruction(OpCodes.Ldarg_0);
                    self.labels.AddRange(ins.labels);       // a branch target lands before the receiver push
                    self.blocks.AddRange(ins.blocks);
                    yield return self;
                    yield return new CodeInstruction(OpCodes.Call, auth);
                    ++replaced;
                }
                else if (isSwingStart && isMultiplayer != null && ins.Calls(isMultiplayer))
                {
                    // Only the host in a multiplayer session takes the multiplayer branch of the swing RPC.
                    ins.operand = senderCheck;
                    // Swapping only the operand works because HostMustCheckSender, like
                    // IsMultiplayer, is static, takes no arguments and returns bool.
                    yield return ins;
                }
                else
                {
                    yield return ins;
                }
            }

            // Only swaps of IsMasterClientOrSingleplayer are counted, so a method whose only
            // change is the IsMultiplayer swap still logs this warning.
            if (replaced == 0)
                Plugin.Log.LogWarning(
                    $"WeaponAuthorityPatch: no authority check found in {original.DeclaringType?.Name}.{original.Name} — game code may have changed.");
        }

        /// <summary>
        /// The host and singleplayer always get true, as before. A non-host client gets true only
        /// while SimManager.HeldWeaponBody returns a body for this weapon.
        /// </summary>
        public static bool MasterOrHeldWeapon(Component self)
        {
            if (!GameManager.Multiplayer() || PhotonNetwork.IsMasterClient)
                return true;

            return SimManager.HeldWeaponBody(self) != null;
        }

        /// <summary>
        /// A non-host client gets false here even in multiplayer, so the swing RPC takes its
        /// non-multiplayer branch there.
        /// </summary>
        public static bool HostMustCheckSender() =>
            GameManager.Multiplayer() && PhotonNetwork.IsMasterClient;
    }

    [HarmonyPatch(typeof(ItemMelee), "ScrollRotateLogic")]
    internal static class MeleeScrollSwingPatch
    {
        /// <summary>
        /// These refs read and write the private per-instance cooldown fields without reflection on
        /// each frame.
        /// </summary>
        private static AccessTools.FieldRef<ItemMelee, float> upCooldown;
        private static AccessTools.FieldRef<ItemMelee, float> downCooldown;
        private static MethodInfo swingStart;
        /// <summary>
        /// This is true only for the duration of the reflective call in Postfix.
        /// </summary>
        internal static bool localCall;

        /// <summary>
        /// Returning false tells Harmony to skip this patch class. If a field lookup throws,
        /// swingStart is cleared so that it also ends up here.
        /// </summary>
        private static bool Prepare()
        {
            try
            {
                upCooldown = AccessTools.FieldRefAccess<ItemMelee, float>("scrollRotateUpCooldown");
                downCooldown = AccessTools.FieldRefAccess<ItemMelee, float>("scrollRotateDownCooldown");
                swingStart = AccessTools.Method(typeof(ItemMelee), "ScrollSwingStartRPC");
            }
            catch (Exception)
            {
                swingStart = null;
            }

            // Only patch when the swing RPC is found with the expected three parameters.
            if (swingStart == null || swingStart.GetParameters().Length != 3)
            {
                Plugin.Log.LogWarning("MeleeScrollSwingPatch: scroll swing internals changed — scroll swings stay host-only.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// __state carries the two cooldowns from before the call over to Postfix.
        /// </summary>
        private static void Prefix(ItemMelee __instance, out Vector2 __state)
        {
            __state = new Vector2(upCooldown(__instance), downCooldown(__instance));
        }

        private static void Postfix(ItemMelee __instance, Vector2 __state)
        {
            if (!SimManager.Ready || !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient)
                return;

            // A cooldown that went up during ScrollRotateLogic means a scroll swing started.
            int direction = upCooldown(__instance) > __state.x ? 1 :
                downCooldown(__instance) > __state.y ? -1 : 0;
            // For example, an up cooldown of 0 before and 0.3 after gives direction 1. The up
            // cooldown is checked first, so if both rose the direction is 1.
            if (direction == 0 || SimManager.HeldWeaponBody(__instance) == null)
                return;

            var grabber = PhysGrabber.instance;
            if (grabber == null || grabber.playerAvatar == null || grabber.playerAvatar.localCamera == null)
                return;

            // The camera's right vector is the first of the three arguments passed to the swing
            // RPC.
            Vector3 cameraRight = grabber.playerAvatar.localCamera.transform.right;

            try
            {
                localCall = true;
                // A default PhotonMessageInfo fills the third parameter because there is no
                // network sender. Anything the invoked method throws is caught below.
                swingStart.Invoke(__instance, new object[]
                {
                    cameraRight, direction, default(PhotonMessageInfo)
                });
            }
            catch (Exception e)
            {
                if (Plugin.VerboseLogging.Value)
                    Plugin.Log.LogWarning($"Local scroll swing failed: {e.Message}");
            }
            finally
            {
                // Clearing the flag in finally means that a failed call cannot leave later
                // host-sent swing RPCs passing the receive prefix.
                localCall = false;
            }
        }
    }

    /// <summary>
    /// On a non-host client in multiplayer, the swing start RPC only runs when this client
    /// dispatched it locally.
    /// </summary>
    [HarmonyPatch(typeof(ItemMelee), "ScrollSwingStartRPC")]
    internal static class MeleeScrollSwingReceivePatch
    {
        /// <summary>
        /// On a non-host client this skips every swing RPC the host sends. Only the call made from
        /// MeleeScrollSwingPatch.Postfix gets through.
        /// </summary>
        private static bool Prefix()
        {
            if (!GameManager.Multiplayer() || PhotonNetwork.IsMasterClient)
                return true;

            // Our own dispatch of a local swing re-enters the RPC and runs the driver once, locally.
            return MeleeScrollSwingPatch.localCall;
        }
    }
}
