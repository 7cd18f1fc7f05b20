/*
 * The client-side simulation. Each physics step Tick lets the host part run, then keeps one
 * SimState per object this client has a say in: what the local grabber holds is simulated here
 * and streamed to the host (HostAssist.ClientSend) while held and through its release tail, and a
 * door the local player pushes is simulated here for a short window. Host reads of those objects
 * are bracketed (BeginHostRead/EndHostRead) so the transform view's writes leave them alone, and
 * the pose the host sent is kept for carrying drones. The host's physics overrides are mirrored
 * onto the local bodies through SetHostParams.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SelmeNia
{
    internal static class SimManager
    {
        /// <summary>
        /// Seconds between two observations of a simulated object.
        /// </summary>
        private const float SendInterval = 0.04f;
        /// <summary>
        /// Below this speed a released object counts as at rest and its final pose is sent.
        /// </summary>
        private const float RestSpeed = 0.05f;
        /// <summary>
        /// Seconds a door stays simulated here after a push or an impulse.
        /// </summary>
        private const float HingeWindow = 0.5f;

        internal class SimState
        {
            public PhysGrabObject pgo;
            public Rigidbody rb;
            public int viewId;
            public bool weapon;
            public bool isHinge;
            public bool hostDriven;
            public bool localGrab;
            // Simulated here and streamed: while held, and through the release tail.
            public bool simulated;
            public bool releasing;
            public float releasedAt;
            public float nextSend;
            // The last pose the host sent, with its stamp.
            public bool hasHostPose;
            public int hostStamp;
            public Vector3 hostPos;
            public Quaternion hostRot;
            // Doors: the local window and the predicted state.
            public float hingeUntil;
            public bool predicted;
            public bool predictedClosed;
            // The body's own values, kept while the host overrides them.
            public bool hasOwnParams;
            public float ownMass, ownDrag, ownAngDrag;
            public bool ownGravity;
        }

        /// <summary>
        /// Handed from BeginHostRead to EndHostRead; a null st means no host read began.
        /// </summary>
        internal struct HostRead
        {
            public SimState st;
            public int stamp;
        }

        /// <summary>
        /// The state whose host read is under way; the transform view's write filters read it.
        /// </summary>
        internal static SimState activeRead;
        internal static readonly List<SemiAffect> semiAffects = new List<SemiAffect>();
        internal static AccessTools.FieldRef<ItemToggle, int> togglePlayerId;
        private static AccessTools.FieldRef<PhysGrabber, bool> grabberGrabbed;
        private static AccessTools.FieldRef<PhysGrabber, PhysGrabObject> grabberObject;
        private static bool initTried;

        /// <summary>
        /// True once the field accessors are bound; every hook waits for it.
        /// </summary>
        internal static bool Ready { get; private set; }

        private static readonly Dictionary<PhysGrabObject, SimState> states = new Dictionary<PhysGrabObject, SimState>();
        private static readonly List<PhysGrabObject> gone = new List<PhysGrabObject>();

        /// <summary>
        /// Binds the field accessors, once; a failure is logged and leaves Ready false.
        /// </summary>
        internal static void Init()
        {
            if (initTried) return;
            initTried = true;
            try
            {
                grabberGrabbed = AccessTools.FieldRefAccess<PhysGrabber, bool>("grabbed");
                grabberObject = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
                togglePlayerId = AccessTools.FieldRefAccess<ItemToggle, int>("playerTogglePhotonID");
                Ready = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[sim] grab internals changed — client-side simulation stays off: " + e.Message);
            }
        }

        internal static SimState StateOf(PhysGrabObject pgo) =>
            pgo != null && states.TryGetValue(pgo, out var st) ? st : null;

        private static SimState Get(PhysGrabObject pgo)
        {
            var st = StateOf(pgo);
            if (st != null) return st;
            var view = pgo.GetComponent<PhotonView>();
            st = new SimState
            {
                pgo = pgo,
                rb = pgo.rb,
                viewId = view != null ? view.ViewID : 0,
                weapon = pgo.GetComponent<ItemGun>() != null || pgo.GetComponent<ItemMelee>() != null,
                isHinge = pgo.GetComponent<PhysGrabHinge>() != null,
                hostDriven = HostAssist.HostDrivenReason(pgo, pgo.GetComponent<PhysGrabCart>() != null) != null,
            };
            states[pgo] = st;
            return st;
        }

        internal static bool IsClientInLobby() =>
            GameManager.Multiplayer() && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Held and tail objects while they are simulated, doors during their window.
        /// </summary>
        private static bool Here(SimState st) =>
            st.isHinge ? Plugin.SimulateHinges.Value && Time.unscaledTime < st.hingeUntil : st.simulated;

        private static bool Affected(PhysGrabObject pgo)
        {
            foreach (var a in semiAffects)
                if (a.targetPhysGrabObject == pgo) return true;
            return false;
        }

        private static PhysGrabObject LocallyHeld()
        {
            var grabber = PhysGrabber.instance;
            return grabber != null && grabberGrabbed(grabber) ? grabberObject(grabber) : null;
        }

        // Each physics step: the host part, then on a client what the local grabber holds.
        internal static void Tick()
        {
            if (!Ready) return;
            HostAssist.HostTick();

            gone.Clear();
            foreach (var kv in states)
                if (kv.Key == null) gone.Add(kv.Key);
            foreach (var pgo in gone) states.Remove(pgo);
            semiAffects.RemoveAll(a => a == null || !a.isActiveAndEnabled);

            if (!IsClientInLobby()) return;
            float now = Time.unscaledTime;
            var held = LocallyHeld();
            if (held != null)
            {
                var st = Get(held);
                st.localGrab = true;
                st.releasing = false;
            }

            foreach (var st in states.Values)
            {
                if (st.isHinge)
                {
                    // A door is not streamed; letting go of it only ends the hold.
                    st.localGrab = st.pgo == held;
                    continue;
                }
                if (st.localGrab && st.pgo != held)
                {
                    st.localGrab = false;
                    if (st.simulated)
                    {
                        // Let go this step: the tail starts, simulated here until the object rests.
                        HostAssist.ClientSend(st, HostAssist.Released);
                        st.releasing = true;
                        st.releasedAt = now;
                        st.nextSend = now + SendInterval;
                    }
                    continue;
                }
                if (st.localGrab)
                {
                    st.simulated = st.rb != null && HostAssist.For(st) && !Affected(st.pgo);
                    if (!st.simulated) continue;
                    // Local physics moves what we hold.
                    if (st.rb.isKinematic) st.rb.isKinematic = false;
                    if (now >= st.nextSend)
                    {
                        HostAssist.ClientSend(st, HostAssist.Held);
                        st.nextSend = now + SendInterval;
                    }
                }
                else if (st.releasing)
                {
                    Tail(st, now);
                }
            }
        }

        // One step of the release tail: at rest sends the final pose, another grabber or the end
        // of the tail aborts, otherwise the object keeps being streamed.
        private static void Tail(SimState st, float now)
        {
            bool asleep = st.rb.IsSleeping();
            if (st.pgo.playerGrabbing.Count > 0 || now - st.releasedAt > HostAssist.Tail)
            {
                HostAssist.ClientSend(st, HostAssist.Abort);
            }
            else if (asleep || st.rb.velocity.magnitude < RestSpeed)
            {
                HostAssist.ClientSend(st, (byte)(HostAssist.Final | (asleep ? HostAssist.Sleeping : 0)));
            }
            else
            {
                if (now >= st.nextSend)
                {
                    HostAssist.ClientSend(st, HostAssist.Released);
                    st.nextSend = now + SendInterval;
                }
                return;
            }
            // Handed back to the host's stream.
            st.releasing = false;
            st.simulated = false;
        }

        /// <summary>
        /// The body of a weapon we hold and simulate here, or null.
        /// </summary>
        internal static Rigidbody HeldWeaponBody(Component weapon)
        {
            var st = weapon != null ? StateOf(weapon.GetComponent<PhysGrabObject>()) : null;
            return st != null && st.weapon && st.localGrab && st.simulated ? st.rb : null;
        }

        internal static string DescribeGrabState(PhysGrabObject pgo)
        {
            if (pgo == null) return "no grab object";
            var st = StateOf(pgo);
            bool here = st != null && Here(st);
            return $"held by us: {(st != null && st.localGrab ? "yes" : "no")}, " +
                   $"simulated here: {(here ? "yes" : "no")}, streamed: {(here && HostAssist.For(st) ? "yes" : "no")}, " +
                   $"grabbers: {pgo.playerGrabbing.Count}";
        }

        // ---- host reads ----------------------------------------------------------------------

        internal static void BeginHostRead(PhotonTransformView view, int stamp, out HostRead read)
        {
            read = default;
            activeRead = null;
            var st = view != null ? StateOf(view.GetComponent<PhysGrabObject>()) : null;
            if (st == null || !Here(st)) return;
            read.st = st;
            read.stamp = stamp;
            activeRead = st;
        }

        /// <summary>
        /// Keeps the pose the host sent; an older stamp than the last kept is ignored.
        /// </summary>
        internal static void EndHostRead(PhotonTransformView view, HostRead read)
        {
            activeRead = null;
            var st = read.st;
            if (st == null || view == null || (st.hasHostPose && read.stamp - st.hostStamp < 0)) return;
            st.hasHostPose = true;
            st.hostStamp = read.stamp;
            st.hostPos = view.receivedPosition;
            st.hostRot = view.receivedRotation;
        }

        /// <summary>
        /// A drone on an object simulated here is moved by the gap between that object's local pose
        /// and the host's, so it stays with the object the player sees.
        /// </summary>
        internal static void CarryDrone(PhotonTransformView view)
        {
            var drone = view != null ? view.GetComponent<ItemDrone>() : null;
            if (drone == null) return;
            var st = StateOf(drone.attachedPhysGrabObject);
            if (st == null || st.rb == null || !st.hasHostPose || !Here(st)) return;
            Quaternion turn = st.rb.rotation * Quaternion.Inverse(st.hostRot);
            view.transform.SetPositionAndRotation(st.rb.position + turn * (view.receivedPosition - st.hostPos),
                turn * view.receivedRotation);
        }

        // ---- doors ---------------------------------------------------------------------------

        /// <summary>
        /// A push by the local avatar's body or pusher, or by an object simulated here, opens the
        /// door's local window.
        /// </summary>
        internal static void NotifyHingePushed(PhysGrabHinge hinge, Collision other)
        {
            if (!Plugin.SimulateHinges.Value || hinge == null || other == null || other.collider == null) return;
            var pgo = hinge.GetComponent<PhysGrabObject>();
            if (pgo == null) return;
            var by = other.collider.transform;
            var avatar = PlayerAvatar.instance;
            bool ours = avatar != null && (Under(by, avatar.transform) ||
                (avatar.playerPhysPusher != null && Under(by, avatar.playerPhysPusher.transform)));
            if (!ours)
            {
                var pusher = StateOf(by.GetComponentInParent<PhysGrabObject>());
                ours = pusher != null && !pusher.isHinge && Here(pusher);
            }
            if (ours) Get(pgo).hingeUntil = Time.unscaledTime + HingeWindow;
        }

        private static bool Under(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
                if (t == root) return true;
            return false;
        }

        internal static void PredictHingeClosed(PhysGrabHinge hinge, bool closed)
        {
            var pgo = hinge != null ? hinge.GetComponent<PhysGrabObject>() : null;
            if (!Plugin.SimulateHinges.Value || pgo == null || !IsClientInLobby()) return;
            var st = Get(pgo);
            st.hingeUntil = Time.unscaledTime + HingeWindow;
            st.predicted = true;
            st.predictedClosed = closed;
        }

        internal static void HostHingeClosed(PhysGrabHinge hinge)
        {
            var st = hinge != null ? StateOf(hinge.GetComponent<PhysGrabObject>()) : null;
            if (st == null || !IsClientInLobby()) return;
            if (Plugin.VerboseLogging.Value)
                Plugin.Log.LogInfo($"[door] {hinge.name}: the host closed it — " +
                                   (st.predicted && st.predictedClosed ? "as we predicted" : "we had not predicted it"));
            st.hingeUntil = 0f;
            st.predicted = false;
        }

        // ---- physics overrides from the host -------------------------------------------------

        internal static void SetHostParams(PhysGrabObject pgo, byte flags, float mass, float drag, float angularDrag)
        {
            if (pgo == null || pgo.rb == null) return;
            var st = flags == 0 ? StateOf(pgo) : Get(pgo);
            if (st == null || (flags == 0 && !st.hasOwnParams)) return;
            var rb = pgo.rb;
            if (!st.hasOwnParams)
            {
                st.hasOwnParams = true;
                st.ownMass = rb.mass;
                st.ownDrag = rb.linearDamping;
                st.ownAngDrag = rb.angularDamping;
                st.ownGravity = rb.useGravity;
            }
            rb.mass = (flags & PhysMirror.FMass) != 0 ? mass : st.ownMass;
            rb.linearDamping = (flags & PhysMirror.FDrag) != 0 ? drag : st.ownDrag;
            rb.angularDamping = (flags & PhysMirror.FAngDrag) != 0 ? angularDrag : st.ownAngDrag;
            rb.useGravity = (flags & PhysMirror.FNoGravity) == 0 && st.ownGravity;
            // With every override gone the own values are forgotten, so the next override takes them afresh.
            if (flags == 0) st.hasOwnParams = false;
        }
    }
}
