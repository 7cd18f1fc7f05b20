/*
 * Harmony patches that route several game physics and networking methods into SimManager and
 * HostAssist, and clean up, on the host, destroyed objects that linger. The largest patch wraps
 * the transform view's serialize call. Its prefix starts a host read for streams sent by the
 * master client. Its transpiler swaps rigidbody and transform writes inside the call for filter
 * methods that consult SimManager.activeRead. Its postfix ends the read, and its finalizer clears
 * activeRead. The hinge, cart, impact, drone and hinge impulse patches forward events only while
 * SimManager.Ready is true, and two master-client watchdogs bind game fields by name once and
 * switch themselves off if binding fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelmeNia.Patches
{
    /// <summary>
    /// Brackets the transform view's read of host data: the host read begins before the serialize call and
    /// ends after it, and rigidbody/transform writes inside the call go through filters that leave
    /// locally owned or locally held bodies alone.
    /// </summary>
    [HarmonyPatch(typeof(PhotonTransformView), nameof(PhotonTransformView.OnPhotonSerializeView))]
    static class TransformViewSerializePatch
    {
        /// <summary>
        /// Maps each game method the transpiler looks for to the static filter that replaces it;
        /// AddFilter fills it by ref before the instruction scan.
        /// </summary>
        struct FilterSet
        {
            public Dictionary<MethodInfo, MethodInfo> filters;
        }

        /// <summary>
        /// __state starts as an empty HostRead, so the postfix can tell from a null st that no read
        /// was begun.
        /// </summary>
        static void Prefix(PhotonTransformView __instance, PhotonStream stream, PhotonMessageInfo info, bool __runOriginal,
            out SimManager.HostRead __state)
        {
            __state = default;
            // Cleared first, so a read left over from an earlier call never filters the writes of
            // this one.
            SimManager.activeRead = null;
            // __runOriginal is false when another prefix skipped the original, so no read is
            // opened and the postfix later does nothing.
            if (!__runOriginal || !SimManager.Ready || stream.IsWriting) return;
            // Only readings sent by the master client are treated as host reads.
            if (info.Sender != PhotonNetwork.MasterClient) return;
            // The message's server timestamp goes to BeginHostRead, and whatever it writes into
            // __state reaches the postfix through Harmony's state parameter.
            SimManager.BeginHostRead(__instance, info.SentServerTimestamp, out __state);
        }

        /// <summary>True when the body belongs to the state being read (SimManager.activeRead); its
        /// writable state is kept local.</summary>
        static bool Owned(Rigidbody rb)
        {
            // With no read in progress (activeRead null), every write passes through unchanged.
            var a = SimManager.activeRead;
            return a != null && a.rb == rb;
        }

        /// <summary>True while the local player holds the body this read drives; pose writes to the body
        /// and its transform are skipped.</summary>
        static bool Held(Component c)
        {
            var a = SimManager.activeRead;
            // Both the body and its transform count, so a pose write through either path is
            // dropped; localGrab alone is not enough when the read has no rigidbody.
            return (a != null && a.localGrab && a.rb != null) && (c == a.rb || c == a.rb.transform);
        }

        /// <summary>
        /// Each filter takes the target first and the value second, the same stack order as the
        /// instance call it replaces, so the rewritten call site needs no other change. Kinematic,
        /// velocity and sleep writes are gated on Owned, pose writes on Held.
        /// </summary>
        static void SetKinematic(Rigidbody rb, bool value) { if (!Owned(rb)) rb.isKinematic = value; }
        static void SetVelocity(Rigidbody rb, Vector3 value) { if (!Owned(rb)) rb.linearVelocity = value; }
        static void SetAngularVelocity(Rigidbody rb, Vector3 value) { if (!Owned(rb)) rb.angularVelocity = value; }
        static void Sleep(Rigidbody rb) { if (!Owned(rb)) rb.Sleep(); }
        static void WakeUp(Rigidbody rb) { if (!Owned(rb)) rb.WakeUp(); }
        static void SetBodyPosition(Rigidbody rb, Vector3 value) { if (!Held(rb)) rb.position = value; }
        static void SetBodyRotation(Rigidbody rb, Quaternion value) { if (!Held(rb)) rb.rotation = value; }
        static void SetTransformPosition(Transform tf, Vector3 value) { if (!Held(tf)) tf.position = value; }
        static void SetTransformRotation(Transform tf, Quaternion value) { if (!Held(tf)) tf.rotation = value; }

        /// <summary>A throwing read must not leave the write filter armed for whatever runs next.</summary>
        static void Finalizer() { SimManager.activeRead = null; }

        /// <summary>
        /// Skips calls where the prefix opened no read. An exception from EndHostRead is caught
        /// here, so it does not propagate out of the serialize call; it is only logged when verbose
        /// logging is on.
        /// </summary>
        static void Postfix(PhotonTransformView __instance, SimManager.HostRead __state)
        {
            if (__state.st == null) return;

            try
            {
                SimManager.EndHostRead(__instance, __state);
            }
            catch (Exception e)
            {
                if (Plugin.VerboseLogging.Value)
                    Plugin.Log.LogWarning($"Host state read failed on {__instance.name}: {e.Message}");
            }
        }

        /// <summary>
        /// A null original adds nothing, so the scan never matches that call.
        /// </summary>
        static void AddFilter(MethodInfo original, string filter, ref FilterSet set)
        {
            if (original != null) set.filters[original] = AccessTools.Method(typeof(TransformViewSerializePatch), filter);
        }
        /// <summary>
        /// Rewrites the serialize method's IL: each call or callvirt whose target is a key in the
        /// filter map becomes a plain call to the matching static filter.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FilterSet set = default;

            set.filters = new Dictionary<MethodInfo, MethodInfo>();
            // If original is null, AccessTools.PropertySetter / Method will return null
            AddFilter(AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.isKinematic)), nameof(SetKinematic), ref set);
            // Both velocity setters map to SetVelocity, so whichever one the game code calls is
            // filtered.
            AddFilter(AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.linearVelocity)), nameof(SetVelocity), ref set);
            AddFilter(AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.velocity)), nameof(SetVelocity), ref set);
            AddFilter(AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.angularVelocity)), nameof(SetAngularVelocity), ref set);
            AddFilter(AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.Sleep)), nameof(Sleep), ref set);
            AddFilter(AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.WakeUp)), nameof(WakeUp), ref set);
            AddFilter(AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.position)), nameof(SetBodyPosition), ref set);
            AddFilter(AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.rotation)), nameof(SetBodyRotation), ref set);
            AddFilter(AccessTools.PropertySetter(typeof(Transform), nameof(Transform.position)), nameof(SetTransformPosition), ref set);
            AddFilter(AccessTools.PropertySetter(typeof(Transform), nameof(Transform.rotation)), nameof(SetTransformRotation), ref set);

            int replaced = 0;

            foreach (var ci in instructions)
            {
                if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                    && ci.operand is MethodInfo original
                    && set.filters.TryGetValue(original, out var filter))
                {
                    // The filters are static, so the opcode must become call; the receiver already
                    // on the stack becomes the filter's first argument.
                    ci.opcode = OpCodes.Call;
                    ci.operand = filter;
                    replaced++;
                }

                // Every instruction is yielded, changed or not, and the same objects keep their
                // labels, so branches in the method still land where they did.
                yield return ci;
            }

            // Runs after the scan finishes; zero means none of the mapped writes appear in the
            // method and the patch filters nothing.
            if (replaced == 0)
                Plugin.Log.LogWarning("TransformViewSerializePatch: no rigidbody writes found in PhotonTransformView.OnPhotonSerializeView — " +
                    "game code may have changed.");
        }
    }

    /// <summary>
    /// PhysGrabHinge.Awake branches on SemiFunc.IsNotMasterClient. With hinge simulation enabled, clients
    /// take the master branch as well; with it disabled, doors behave exactly as before.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabHinge), "Awake")]
    static class HingeJointKeeperPatch
    {
        /// <summary>
        /// Redirects each call to SemiFunc.IsNotMasterClient in the hinge's Awake. Only the operand
        /// changes: both methods are static, take no arguments and return bool, so the opcode and
        /// stack stay valid.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var notMaster = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsNotMasterClient));
            var replacement = AccessTools.Method(typeof(HingeJointKeeperPatch), nameof(NotMasterAndHingeSimOff));

            int replaced = 0;

            foreach (var ci in instructions)
            {
                // If the game method is not found, notMaster is null, nothing is replaced and the
                // warning below fires.
                if (notMaster != null && ci.Calls(notMaster))
                {
                    ci.operand = replacement;
                    replaced++;
                }

                yield return ci;
            }

            if (replaced == 0)
                Plugin.Log.LogWarning("HingeJointKeeperPatch: PhysGrabHinge.Awake changed — doors stay host-driven.");
        }

        /// <summary>
        /// On the host it returns false. On a client with hinge simulation on it also returns
        /// false, which sends Awake down the master branch. On a client with simulation off it
        /// returns true, the original result.
        /// </summary>
        public static bool NotMasterAndHingeSimOff() => SemiFunc.IsNotMasterClient() && !Plugin.SimulateHinges.Value;
    }

    [HarmonyPatch(typeof(PhysGrabHinge), "OnCollisionStay")]
    static class HingePushPatch
    {
        static void Postfix(PhysGrabHinge __instance, Collision other)
        {
            // Collisions are forwarded only when IsClientInLobby is true, so the host never
            // reports pushes.
            if (!SimManager.Ready || !SimManager.IsClientInLobby()) return;
            SimManager.NotifyHingePushed(__instance, other);
        }
    }

    /// <summary>Brackets PhysGrabCart.CartSteer with the host assist hooks.</summary>
    [HarmonyPatch(typeof(PhysGrabCart), "CartSteer")]
    static class HostAssistCartPatch
    {
        static void Prefix(PhysGrabCart __instance)
        {
            // Prefix and postfix check Ready separately, so a steer call gets both hooks only if
            // Ready holds at its start and at its end.
            if (SimManager.Ready) HostAssist.BeforeCartSteer(__instance);
        }

        static void Postfix(PhysGrabCart __instance)
        {
            if (SimManager.Ready) HostAssist.AfterCartSteer(__instance);
        }
    }

    /// <summary>Runs the host assist after each impact detector physics step.</summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "FixedUpdate")]
    static class HostAssistImpactPatch
    {
        static void Postfix(PhysGrabObjectImpactDetector __instance)
        {
            if (SimManager.Ready) HostAssist.AfterImpactDetector(__instance);
        }
    }

    /// <summary>On the host, logs where a grabbable object was destroyed and which calls led there.</summary>
    [HarmonyPatch(typeof(PhysGrabObject), "DestroyPhysGrabObject")]
    static class DestroyLogPatch
    {
        static void Prefix(PhysGrabObject __instance)
        {
            // A diagnostic that runs only on the master client with verbose logging; the destroy
            // itself is not altered.
            if (__instance == null || !PhotonNetwork.IsMasterClient || !Plugin.VerboseLogging.Value) return;

            var p = __instance.transform.position;
            // A missing rigidbody is logged as speed 0.
            var v = __instance.rb != null ? __instance.rb.velocity.magnitude : 0f;

            string via = "";
            try
            {
                // Skipping one frame drops this prefix. Frames whose type name contains the patch
                // name are also skipped, and at most four callers are listed, nearest first.
                var frames = new System.Diagnostics.StackTrace(1, false).GetFrames();
                var names = new List<string>();
                if (frames != null) foreach (var f in frames)
                {
                    var m = f.GetMethod();
                    if (m == null || m.DeclaringType == null) continue;
                    var name = m.DeclaringType.Name;
                    if (name.Contains("DestroyLogPatch")) continue; // skip our own patch
                    names.Add(name + "." + m.Name);
                    if (names.Count == 4) break;
                }
                // For example, callers A.Run then B.Tick give " via A.Run < B.Tick"; with no
                // usable frames the suffix is empty.
                via = names.Count > 0 ? " via " + string.Join(" < ", names) : "";
            }
            catch { }

            // A height below -50 is reported as falling out of the level; position and speed are
            // shown to one decimal.
            Plugin.Log.LogInfo($"[gone] {__instance.name}: the game destroyed it at ({p.x:F1}, {p.y:F1}, {p.z:F1}), speed {v:F1}" +
                (p.y < -50f ? " — it fell out of the level" : "") + via);
        }
    }

    /// <summary>On the host, a dead object whose grab list still holds grabbers that no longer grab it
    /// gets those stale entries removed so the game can delete it.</summary>
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    static class DeadObjectGrabPrunePatch
    {
        /// <summary>
        /// Refs to game fields, bound by name on first use; tried makes the lookup happen once, and
        /// ok records whether all three bound.
        /// </summary>
        static AccessTools.FieldRef<PhysGrabObject, bool>    pgoDead;
        static AccessTools.FieldRef<PhysGrabber, bool>       grabberGrabbed;
        static AccessTools.FieldRef<PhysGrabber, PhysGrabObject> grabberObject;
        static bool tried, ok;

        static void Prefix(PhysGrabObject __instance)
        {
            if (!PhotonNetwork.IsMasterClient || __instance == null) return;

            // Binding is tried only on the first call; if any field is missing, ok stays false and
            // every later call returns early.
            if (!tried)
            {
                tried = true;
                try
                {
                    pgoDead       = AccessTools.FieldRefAccess<PhysGrabObject, bool>("dead");
                    grabberGrabbed = AccessTools.FieldRefAccess<PhysGrabber, bool>("grabbed");
                    grabberObject = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
                    ok = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Dead-object grab pruning disabled (game internals changed): {e.Message}");
                }
            }

            // Only objects whose dead field is true have their grab list checked.
            if (!ok || !pgoDead(__instance)) return;

            var list = __instance.playerGrabbing;
            if (list == null || list.Count == 0) return;

            int n = 0;
            string who = "";
            // Walks backwards so RemoveAt never shifts an entry not yet visited. An entry stays
            // only if it is non-null, its grabbed flag is set and it points back at this object;
            // every other entry is described and removed.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var g = list[i];
                if (g != null && grabberGrabbed(g) && grabberObject(g) == __instance) continue;

                // Grabbers without a photon view are reported as actor 0.
                who += (who.Length > 0 ? ", " : "") +
                    (g == null ? "a missing grabber" :
                     $"actor {(g.photonView != null ? g.photonView.OwnerActorNr : 0)} (grabbing: {grabberGrabbed(g)}, holds: {(grabberObject(g) != null ? grabberObject(g).name : "nothing")})");
                list.RemoveAt(i);
                n++;
            }

            // n picks the wording: 1 gives "entry", 2 or more give "entries".
            if (n > 0)
                Plugin.Log.LogInfo($"[gone] {__instance.name} is dead but was held up by {n} stale grab " +
                    $"entr{(n == 1 ? "y" : "ies")} ({who}) — cleared so the game can delete it");
        }
    }

    /// <summary>On the host, a hinge that stays dead for a while without being removed is logged, its grab
    /// entries are cleared and its object is destroyed again.</summary>
    [HarmonyPatch(typeof(PhysGrabHinge), "Update")]
    static class DeadHingeDiagPatch
    {
        /// <summary>
        /// Time each dead hinge was first seen dead. Entries stay if the hinge later stops being
        /// dead.
        /// </summary>
        static readonly Dictionary<PhysGrabHinge, float> since =
            new Dictionary<PhysGrabHinge, float>();
        /// <summary>
        /// Hinges already acted on; the check below skips them on every later update.
        /// </summary>
        static readonly HashSet<PhysGrabHinge> reported =
            new HashSet<PhysGrabHinge>();

        static AccessTools.FieldRef<PhysGrabHinge, bool>     hingeDead;
        static AccessTools.FieldRef<PhysGrabObject, bool>    pgoDead;
        /// <summary>
        /// Same one-time binding as the grab pruning patch; any missing field disables this
        /// watchdog.
        /// </summary>
        static bool tried, ok;
        static AccessTools.FieldRef<PhysGrabber, bool> grabberGrabbed;
        static AccessTools.FieldRef<PhysGrabber, PhysGrabObject> grabberObject;

        static void Postfix(PhysGrabHinge __instance)
        {
            if (!PhotonNetwork.IsMasterClient || __instance == null) return;

            if (!tried)
            {
                tried = true;
                try
                {
                    hingeDead     = AccessTools.FieldRefAccess<PhysGrabHinge, bool>("dead");
                    pgoDead       = AccessTools.FieldRefAccess<PhysGrabObject, bool>("dead");
                    grabberGrabbed = AccessTools.FieldRefAccess<PhysGrabber, bool>("grabbed");
                    grabberObject = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
                    ok = true;
                }
                catch (Exception e)
                {
                    ok = false;
                    Plugin.Log.LogWarning($"Dead-door watchdog disabled (game internals changed): {e.Message}");
                }
            }

            // Each hinge is acted on at most once: a reported hinge never gets past this line
            // again, even if the destroy below leaves it in place.
            if (!ok || !hingeDead(__instance) || reported.Contains(__instance)) return;

            // Watch for a while before acting.
            if (!since.TryGetValue(__instance, out float first))
            {
                // Cleared before inserting, so the map never exceeds 65 entries; when it holds 65,
                // the next new hinge empties it, which restarts all other timers.
                if (since.Count > 64) since.Clear();
                since[__instance] = Time.time;
                return;
            }
            // For example, a hinge first seen dead at t=10.0 returns on every update before
            // t=10.75, and the first update at or after that acts.
            if (Time.time - first < 0.75f) return;
            // Marked reported before the component lookup, so a hinge without a PhysGrabObject
            // stops being watched without being logged.
            reported.Add(__instance);

            var pgo = __instance.GetComponent<PhysGrabObject>();
            if (pgo == null) return;
            var detector = __instance.GetComponent<PhysGrabObjectImpactDetector>();
            bool pgoIsDead = pgoDead(pgo);

            var hands = pgo.playerGrabbing;
            string who = "";
            if (hands != null) for (int i = 0; i < hands.Count; i++)
            {
                var g = hands[i];
                who += (who.Length > 0 ? ", " : "") +
                    (g == null ? "a missing grabber" :
                     $"actor {(g.photonView != null ? g.photonView.OwnerActorNr : 0)} (grabbing: {grabberGrabbed(g)}, holds: {(grabberObject(g) != null ? grabberObject(g).name : "nothing")})");
            }

            Plugin.Log.LogInfo($"[gone] {__instance.name}: told to be destroyed {Time.time - first:F1}s ago but still here — " +
                $"marked dead: {pgoIsDead}, destroyDisable: {(detector != null ? detector.destroyDisable.ToString() : "no detector")}, " +
                $"grab entries: {(hands != null ? hands.Count : 0)}{(who.Length > 0 ? " (" + who + ")" : "")} — removing it now");

            // Grab entries are cleared first. The detector's destroy runs only if the object was
            // not already marked dead, and DestroyPhysGrabObject is called in both cases.
            if (hands != null) hands.Clear();
            if (!pgoIsDead && detector != null) detector.DestroyObject(true, true);
            pgo.DestroyPhysGrabObject();
        }
    }

    /// <summary>
    /// After each transform view update, lets SimManager carry the drone it drives.
    /// </summary>
    [HarmonyPatch(typeof(PhotonTransformView), "Update")]
    static class DroneCarryPatch
    {
        /// <summary>
        /// Priority.Last orders this after other postfixes on the same Update, so CarryDrone sees
        /// the pose they leave.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(PhotonTransformView __instance)
        {
            if (SimManager.Ready) SimManager.CarryDrone(__instance);
        }
    }

    /// <summary>On clients, records every SemiAffect that is set up with a target object.</summary>
    [HarmonyPatch]
    static class SemiAffectTrackPatch
    {
        [HarmonyPatch(typeof(SemiAffect), nameof(SemiAffect.Setup))]
        [HarmonyPostfix]
        static void AfterSetup(SemiAffect __instance) { Track(__instance); }

        [HarmonyPatch(typeof(SemiAffect), nameof(SemiAffect.SetupSingleplayer))]
        [HarmonyPostfix]
        static void AfterSetupSingle(SemiAffect __instance) { Track(__instance); }

        static void Track(SemiAffect a)
        {
            // Only affects with a target object are kept, and only on clients; the host records
            // none.
            if (a == null || a.targetPhysGrabObject == null || PhotonNetwork.IsMasterClient) return;
            // The Contains check stops a repeated setup from adding the same affect twice.
            if (!SimManager.semiAffects.Contains(a)) SimManager.semiAffects.Add(a);
        }
    }

    /// <summary>Hinge open/close impulses are passed on to SimManager for prediction, and the host's
    /// close RPC is reported as well.</summary>
    [HarmonyPatch]
    static class HingeImpulsePredictPatch
    {
        [HarmonyPatch(typeof(PhysGrabHinge), "OpenImpulse")]
        [HarmonyPostfix]
        static void Opened(PhysGrabHinge __instance)
        {
            // The bool passed on is false for an open impulse and true for a close one.
            if (SimManager.Ready) SimManager.PredictHingeClosed(__instance, false);
        }

        [HarmonyPatch(typeof(PhysGrabHinge), "CloseImpulse")]
        [HarmonyPostfix]
        static void Closed(PhysGrabHinge __instance)
        {
            if (SimManager.Ready) SimManager.PredictHingeClosed(__instance, true);
        }

        [HarmonyPatch(typeof(PhysGrabHinge), "CloseImpulseRPC")]
        [HarmonyPostfix]
        static void HostClosed(PhysGrabHinge __instance)
        {
            // No host or client check is made here; only Ready gates the report.
            if (SimManager.Ready) SimManager.HostHingeClosed(__instance);
        }
    }

}
