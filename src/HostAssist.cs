/*
 * Streams the live pose of objects a client holds to the master client, and makes the host's copy
 * of each object follow that stream. Every two seconds FrameUpdate publishes this player's
 * protocol level in a player property and reads the host's level, which decides whether ClientSend
 * streams anything. On the host, OnEvent keeps one Entry per view id, holding a time-ordered ring
 * of samples and timing estimates. Each physics step FollowStep samples the ring a cushion behind
 * real time and sets the rigidbody's velocity toward it, called from the impact-detector hook, the
 * cart-steer hook or the HostTick fallback, with doneAt limiting it to once per fixed time.
 * Entries end by landing on the final pose, by silence, by another grabber or by an abort, and
 * ending restores the collider pairs that were ignored.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SelmeNia
{
    // Host Assist: a client streams the pose of what it holds to the host as observations (event 188, server
    // timestamps), and the host steers its own copy of the object toward the streamed state a little behind real time,
    // with the holder's colliders exempted from the object. When the holder reports the final pose the host lands the
    // object exactly there.
    //
    // Room-additive and detectable: the presence bit lives in our own player property ("rsync"), so a room that never
    // sees it behaves as before.
    internal static class HostAssist
    {
        /// <summary>
        /// Flags form a bit set: Held is zero, so it is only tested by equality, while Released,
        /// Final, Sleeping and Abort are tested with a bitwise and and may be combined.
        /// </summary>
        internal const byte Held = 0;     // still grabbed
        internal const byte Released = 1; // let go this tick; the host adopts the physics from here
        internal const byte Final = 2;    // at rest: the exact released pose to snap to
        internal const byte Sleeping = 4; // with Final: snap asleep so host-local wind or a bump can't lift it
        internal const byte Abort = 8;    // the holder gave up on this object; the host drops its entry

        // Wire: { viewId, serverTimestamp, position, rotation, velocity, angularVelocity, flags }. Unreliable while held
        // and at the release tick, reliable for the final pose, an abort, or when the sender asks for it. The receiver
        // discards anything from a sender other than the one it is following.
        private const byte EventCode = 188;
        /// <summary>
        /// The value stored under this key is an int protocol level; ProtocolOf reads a missing key
        /// or a non-int value as 0.
        /// </summary>
        private const string Prop = "rsync";
        /// <summary>
        /// The level this build publishes. The host's level is compared against the thresholds
        /// below: a host at 4 gets streaming only, 5 adds shots, 6 adds the mirror.
        /// </summary>
        private const int Protocol = 6;
        private const int StreamProtocol = 4; // held objects streamed
        private const int ShotProtocol = 5;   // gun shots streamed
        private const int MirrorProtocol = 6; // physics mirror

        private const float MaxGap = 4f;
        private const float MaxSpeed = 30f;   // what a held object can plausibly reach while shoved/tossed
        /// <summary>
        /// Worked example: a 0.1 m position error adds 2 m/s on top of the streamed velocity, and a
        /// 10 degree rotation error adds about 3.5 rad/s of turn.
        /// </summary>
        private const float Follow = 20f;     // /s: stiffness of the pull toward the streamed state
        private const float Stale = 0.35f;    // silent this long → stop steering until the holder is heard again
        private const float Forget = 1.5f;    // nothing new for this long → the object is gone
        internal const float Tail = 4f;
        /// <summary>
        /// At the default 40 ms interval, 32 samples cover about 1.3 s of the holder's motion.
        /// </summary>
        private const int BufferSize = 32;    // samples kept per followed object

        /// <summary>
        /// Set on the first frame Photon is ready, so OnEvent is subscribed once and never
        /// unsubscribed.
        /// </summary>
        private static bool hooked;
        private static float nextPropCheck;
        /// <summary>
        /// These three are recomputed every two seconds and reset to false first, so leaving the
        /// room or turning the feature off clears them at the next check.
        /// </summary>
        private static bool hostSupports;
        private static bool hostShots;
        private static bool hostMirror;
        /// <summary>
        /// Each announcement flag makes its log line appear at most once per process.
        /// </summary>
        private static bool announcedHost;
        private static bool announcedClient;

        /// <summary>
        /// Returns 0 for a null player, a missing key or a non-int value, which every caller treats
        /// as no support.
        /// </summary>
        private static int ProtocolOf(Player p) =>
            p != null && p.CustomProperties.TryGetValue(Prop, out object v) && v is int i ? i : 0;

        /// <summary>
        /// Example: if last step commanded 3 m/s and the body now moves at 1.5 m/s, the difference
        /// exceeds 1, so for the next 0.15 s each command may differ from the actual velocity by at
        /// most 0.5 m/s per step.
        /// </summary>
        private const float BlockedDv = 1f;      // change in the object's velocity against our last command that counts as a shove
        private const float BlockedPush = 0.5f;  // largest velocity change per step while blocked
        private const float BlockedHold = 0.15f; // how long a shove keeps the clamp on, seconds

        // Impact detection: the host-side detector scores against the commanded (followed) velocity instead of the
        // velocity left over from the previous step.
        private static AccessTools.FieldRef<PhysGrabObjectImpactDetector, Vector3> detPrevVel, detPrevAng, detPrevRaw;
        /// <summary>
        /// The field lookups are attempted only once; after a failure detPrevVel stays null and
        /// DetFields keeps returning false.
        /// </summary>
        private static bool detFieldsTried;

        /// <summary>
        /// Lazily resolves the three detector fields and reports whether they are usable.
        /// </summary>
        private static bool DetFields()
        {
            if (!detFieldsTried)
            {
                detFieldsTried = true;
                try
                {
                    detPrevVel = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, Vector3>("previousVelocity");
                    detPrevAng = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, Vector3>("previousAngularVelocity");
                    detPrevRaw = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, Vector3>("previousVelocityRaw");
                }
                catch (Exception ex)
                {
                    // DetFields checks only detPrevVel, so clearing it disables all three
                    // accessors even when the first lookups succeeded.
                    detPrevVel = null;
                    Plugin.Log.LogWarning("[assist] impact detector fields not found (" + ex.Message + ") — followed objects keep vanilla impact scoring");
                }
            }
            return detPrevVel != null;
        }

        /// <summary>
        /// Overwrites the detector's remembered velocities with the commanded ones, so its next
        /// comparison scores against what this step asked for. Only runs when a command was issued
        /// this step. The two previous fields get the command divided by the fixed step (3 m/s at
        /// 0.02 s becomes 150), while the raw field gets the command itself.
        /// </summary>
        private static void TellDetector(Entry e)
        {
            if (!e.hasCmd || e.det == null || !DetFields()) return;
            float dt = Time.fixedDeltaTime;
            detPrevVel(e.det) = e.intendedVel / dt;
            detPrevAng(e.det) = e.intendedAng / dt;
            detPrevRaw(e.det) = e.intendedVel;
        }

        /// <summary>
        /// Called after the impact detector's own step; finds the non-cart entry using this
        /// detector, steps it once for this fixed time, then writes the command into the detector.
        /// When the step asks to drop the entry it is removed and the method returns at once,
        /// before the enumeration continues over the changed dictionary.
        /// </summary>
        internal static void AfterImpactDetector(PhysGrabObjectImpactDetector det)
        {
            if (entries.Count == 0 || det == null || !On || !PhotonNetwork.IsMasterClient) return;
            foreach (var kv in entries)
            {
                var e = kv.Value;
                if (e.det != det || e.isCart) continue;
                // doneAt guards against stepping twice in one fixed step when HostTick or another
                // hook already ran this entry.
                if (e.doneAt != Time.fixedTime)
                {
                    e.doneAt = Time.fixedTime;
                    if (!FollowStep(e))
                    {
                        RemoveEntry(kv.Key);
                        return;
                    }
                }
                TellDetector(e);
                return;
            }
        }

        // Collider exemption between the followed object and its holder's body and pusher.
        private static void IgnoreHolder(Entry e, PhysGrabber grabber)
        {
            // Colliders are gathered once per entry, with a null objCols meaning not yet gathered.
            // The body pairs are set only then, while the pusher pairs are set again on every
            // call.
            if (grabber == null || grabber.playerAvatar == null) return;
            if (e.objCols == null)
            {
                e.objCols = Solid(e.pgo.GetComponentsInChildren<Collider>(true));
                e.bodyCols = Solid(grabber.playerAvatar.GetComponentsInChildren<Collider>(true));
                var pusher = grabber.playerAvatar.playerPhysPusher;
                e.pusherCols = pusher != null ? Solid(pusher.GetComponentsInChildren<Collider>(true)) : new Collider[0];
                Pairs(e.objCols, e.bodyCols, true);
            }
            Pairs(e.objCols, e.pusherCols, true);
        }

        /// <summary>
        /// Keeps only non-null, non-trigger colliders.
        /// </summary>
        private static Collider[] Solid(Collider[] all)
        {
            var list = new List<Collider>();
            foreach (var c in all)
                if (c != null && !c.isTrigger) list.Add(c);
            return list.ToArray();
        }

        /// <summary>
        /// Sets or clears collision ignoring for every pair across the two arrays, so the cost is
        /// the product of their lengths; a null array does nothing.
        /// </summary>
        private static void Pairs(Collider[] a, Collider[] b, bool ignore)
        {
            if (a == null || b == null) return;
            foreach (var x in a)
            {
                if (x == null) continue;
                foreach (var y in b)
                {
                    if (y == null) continue;
                    Physics.IgnoreCollision(x, y, ignore);
                }
            }
        }

        /// <summary>
        /// Applies the same setting to both the body pairs and the pusher pairs of the entry.
        /// </summary>
        private static void SetIgnore(Entry e, bool ignore)
        {
            Pairs(e.objCols, e.bodyCols, ignore);
            Pairs(e.objCols, e.pusherCols, ignore);
        }

        /// <summary>
        /// Restores collisions between the object and its holder, then clears the arrays so a later
        /// IgnoreHolder gathers them afresh. It does nothing for a null entry or one that never
        /// gathered colliders.
        /// </summary>
        private static void EndEntry(Entry e)
        {
            if (e == null || e.objCols == null) return;
            SetIgnore(e, false);
            e.objCols = null;
            e.bodyCols = null;
            e.pusherCols = null;
        }

        /// <summary>
        /// Always ends the entry before removing it, so no ignored collider pair outlives its
        /// entry.
        /// </summary>
        private static void RemoveEntry(int viewId)
        {
            if (entries.TryGetValue(viewId, out var e)) EndEntry(e);
            entries.Remove(viewId);
        }

        /// <summary>
        /// Client-side switch: the feature is enabled locally and the host advertises at least the
        /// streaming protocol.
        /// </summary>
        internal static bool Active => On && hostSupports;
        /// <summary>
        /// A sim state is streamed only when Active and the object was not marked host-driven.
        /// </summary>
        internal static bool For(SimManager.SimState st) => Active && st != null && !st.hostDriven;

        // Which scripts keep an object with the host. Guns and melee weapons are streamed. An item is streamed unless one
        // of its Item scripts is outside the plain list (upgrades only when they are the Logic half); anything else is
        // host-only when it is a trap that can't be streamed, a self-moving type, or a valuable/museum script outside the
        // plain list. Returns the script name that decided it, or null when the object is streamed.
        internal static string HostDrivenReason(PhysGrabObject pgo, bool isCart)
        {
            // A null object or a cart is always streamed.
            if (pgo == null || isCart) return null;
            // Gun and melee scripts anywhere under the object make it streamed before any other
            // script is looked at.
            if (pgo.GetComponentInChildren<ItemGun>(true) != null || pgo.GetComponentInChildren<ItemMelee>(true) != null) return null;
            if (pgo.GetComponentInParent<ItemAttributes>() != null)
            {
                foreach (var mb in pgo.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    string name = mb.GetType().Name;
                    if (name.StartsWith("Item") && !plainItemTypes.Contains(name))
                    {
                        // Upgrade scripts decide only in their Logic form: a type named
                        // ItemUpgradeXLogic keeps the object with the host, while ItemUpgradeX is
                        // passed over.
                        if (!name.StartsWith("ItemUpgrade") || name.EndsWith("Logic")) return name;
                    }
                }
                return null;
            }
            // Objects that are not items are checked script by script; the first script that
            // matches decides.
            foreach (var mb in pgo.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string name = mb.GetType().Name;
                if (mb is Trap && !streamableTraps.Contains(name)) return name;
                // Plain types and streamable traps are skipped here, so only other scripts are
                // matched against the self-moving list and the Valuable/Museum name patterns.
                if (!plainTypes.Contains(name) && !streamableTraps.Contains(name))
                {
                    if (selfMovingTypes.Contains(name)) return name;
                    if (name.Contains("Valuable") || name.StartsWith("Museum")) return name;
                }
            }
            return null;
        }

        internal static bool HostMirrors => hostMirror;
        /// <summary>
        /// False when the config entry is missing, so nothing runs before the plugin has bound it.
        /// </summary>
        internal static bool On => Plugin.HostAssistEnabled != null && Plugin.HostAssistEnabled.Value;
        internal static bool ShotsActive => On && hostShots;
        /// <summary>
        /// True on the host whenever the feature is on locally, whatever the clients advertise.
        /// </summary>
        internal static bool HostServes => On && PhotonNetwork.IsMasterClient;

        /// <summary>
        /// True when any grabber's view belongs to an actor other than the given one; grabbers
        /// without a view are ignored.
        /// </summary>
        private static bool HeldByOtherThan(PhysGrabObject pgo, int actor)
        {
            var g = pgo.playerGrabbing;
            for (int i = 0; i < g.Count; i++)
            {
                var q = g[i];
                if (q != null && q.photonView != null && q.photonView.OwnerActorNr != actor) return true;
            }
            return false;
        }

        internal static bool ActorHolds(PhysGrabObject pgo, int actor) => pgo != null && GrabberOf(pgo, actor) != null;

        /// <summary>
        /// Runs every frame but does its property work only every two seconds of unscaled time.
        /// </summary>
        internal static void FrameUpdate()
        {
            if (!Plugin.PhotonReady) return;
            if (!hooked)
            {
                hooked = true;
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            }
            if (Time.unscaledTime < nextPropCheck) return;
            nextPropCheck = Time.unscaledTime + 2f;

            hostSupports = false;
            hostShots = false;
            hostMirror = false;
            if (!PhotonNetwork.InRoom) return;

            // Publish our own support so the host can tell; clear it again when we turn the feature off.
            var me = PhotonNetwork.LocalPlayer;
            int mine = On ? Protocol : 0;
            // The property is written only when it differs from what we want. Clearing to 0
            // happens only when the key already exists, so a player who never enabled the feature
            // never adds it.
            if (me != null && ProtocolOf(me) != mine && (mine != 0 || me.CustomProperties.ContainsKey(Prop)))
            {
                var h = new Hashtable();
                h.Add(Prop, mine);
                me.SetCustomProperties(h);
            }
            if (!On) return;

            var host = PhotonNetwork.MasterClient;
            // The host never counts itself, so on the master client hostSupports stays false and
            // ClientSend sends nothing.
            hostSupports = host != null && !host.IsLocal && ProtocolOf(host) >= StreamProtocol;
            hostShots = hostSupports && ProtocolOf(host) >= ShotProtocol;
            hostMirror = hostSupports && ProtocolOf(host) >= MirrorProtocol;
            if (hostSupports && !announcedClient)
            {
                announcedClient = true;
                Plugin.Log.LogInfo("[assist] the host has NetworkingRefreshed — Host Assist is on: what you hold is streamed to it.");
            }
        }

        // ---- client → host: held observations --------------------------------

        internal static void ClientSend(SimManager.SimState st, byte flags, bool forceReliable = false)
        {
            // Nothing is sent for hinges, for states without a view id or rigidbody, or when the
            // host does not advertise streaming.
            if (!On || !hostSupports || st == null || st.rb == null || st.viewId == 0 || st.isHinge) return;
            if (st.hostDriven) return;
            var rb = st.rb;
            // A kinematic body sends zero velocities, so the host does not extrapolate motion the
            // physics is not producing.
            bool kinematic = rb.isKinematic;
            var data = new object[]
            {
                st.viewId,
                PhotonNetwork.ServerTimestamp,
                rb.position,
                rb.rotation,
                kinematic ? Vector3.zero : rb.velocity,
                kinematic ? Vector3.zero : rb.angularVelocity,
                flags,
            };
            // Plain Held or plain Released go unreliable; any flag set that includes Final or
            // Abort, or a forced send, goes reliable.
            bool reliable = forceReliable || (flags != Held && flags != Released);
            PhotonNetwork.RaiseEvent(EventCode, data, toHost, reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        /// <summary>
        /// One listener serves all three event codes: 190 goes to the mirror and 189 to gun shots,
        /// each with its own error logging; only code 188 is handled here, and only on the host.
        /// </summary>
        static void OnEvent(EventData ev)
        {
            if (ev.Code == PhysMirror.EventCode)
            {
                try { PhysMirror.OnEvent(ev); }
                catch (Exception e) { if (Plugin.VerboseLogging.Value) Plugin.Log.LogWarning("[physmirror] bad event: " + e.Message); }
                return;
            }
            if (ev.Code == GunShots.EventCode)
            {
                try { GunShots.OnShotEvent(ev); }
                catch (Exception e) { if (Plugin.VerboseLogging.Value) Plugin.Log.LogWarning("[shot] bad event: " + e.Message); }
                return;
            }
            if (ev.Code != EventCode || !On || !PhotonNetwork.IsMasterClient) return;

            try
            {
                // Malformed payloads, wrong element types or fewer than seven elements are dropped
                // silently.
                if (!(ev.CustomData is object[] d) || d.Length < 7) return;
                if (!(d[0] is int viewId) || !(d[1] is int stamp) || !(d[2] is Vector3 pos) || !(d[3] is Quaternion rot) ||
                    !(d[4] is Vector3 vel) || !(d[5] is Vector3 angVel) || !(d[6] is byte flags)) return;
                if (!Finite(pos) || !Finite(vel) || !Finite(angVel) || float.IsNaN(rot.w)) return;
                float norm = rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w;
                // A squared norm outside 0.8 to 1.2 is rejected rather than normalised, so only
                // nearly unit rotations are accepted and then renormalised.
                if (norm < 0.8f || norm > 1.2f) return;
                rot = Quaternion.Normalize(rot);

                // An abort is honoured only from the actor the entry already follows.
                if ((flags & Abort) != 0)
                {
                    if (entries.TryGetValue(viewId, out var gone) && gone.actor == ev.Sender) RemoveEntry(viewId);
                    return;
                }

                if (!entries.TryGetValue(viewId, out var e) || e.actor != ev.Sender)
                {
                    // A new sender for a known view replaces the old entry; EndEntry first
                    // restores the old holder's collider pairs.
                    EndEntry(e);
                    var view = PhotonView.Find(viewId);
                    var pgo = view != null ? view.GetComponent<PhysGrabObject>() : null;
                    // Views without a grab object or rigidbody never get an entry.
                    if (pgo == null || pgo.rb == null) return;
                    bool isCart = pgo.GetComponent<PhysGrabCart>() != null;
                    e = new Entry
                    {
                        pgo = pgo,
                        actor = ev.Sender,
                        hostDriven = HostDrivenReason(pgo, isCart) != null,
                        isCart = isCart,
                        det = pgo.GetComponent<PhysGrabObjectImpactDetector>(),
                    };
                    entries[viewId] = e;
                    if (!announcedHost)
                    {
                        announcedHost = true;
                        Plugin.Log.LogInfo("[assist] hosting: a client is streaming held objects — following them.");
                    }
                }

                // A newer held observation after a release means the object was grabbed again: start over.
                if (flags == Held && (e.released || e.hasFinal) && (!e.hasStamp || stamp - e.lastStamp > 0))
                {
                    // A fresh grab empties the ring and the stamp but keeps the transit, jitter
                    // and interval estimates.
                    e.released = false;
                    e.hasFinal = false;
                    e.count = 0;
                    e.hasStamp = false;
                }
                // releasedAt is set only on the first released or final observation, so the 5 s
                // timeout in FollowStep counts from then.
                if ((flags & (Released | Final)) != 0 && !e.released)
                {
                    e.released = true;
                    e.releasedAt = Time.unscaledTime;
                }

                // Both velocities are clamped to MaxSpeed before storage; the position is kept as
                // sent.
                var s = new Sample
                {
                    t = stamp,
                    pos = pos,
                    rot = rot,
                    vel = Vector3.ClampMagnitude(vel, MaxSpeed),
                    angVel = Vector3.ClampMagnitude(angVel, MaxSpeed),
                };
                // Timing is updated before insertion, and NoteTiming moves lastStamp only forward,
                // so the regrab test above compares against the newest stamp heard.
                NoteTiming(e, stamp);
                Insert(e, s);
                e.lastHeard = Time.unscaledTime;

                // A final observation also counts as released, even if no release was heard.
                if ((flags & Final) != 0)
                {
                    e.hasFinal = true;
                    e.final = s;
                    e.finalSleeping = (flags & Sleeping) != 0;
                    e.finalArrived = Time.unscaledTime;
                    e.released = true;
                }
            }
            catch (Exception e)
            {
                if (Plugin.VerboseLogging.Value) Plugin.Log.LogWarning("[assist] bad event: " + e.Message);
            }
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                   !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        // transit = our clock − theirs (delivery delay + skew, tracked at its minimum), jitter = its spread,
        // interval = their gap between observations. Stamps are compared signed so wrap-around is harmless.
        private static void NoteTiming(Entry e, int stamp)
        {
            // Example: server time 10 080 and stamp 10 000 give a transit of 80 ms; values outside
            // -200 to 2000 ms are left out of the estimate.
            float transit = PhotonNetwork.ServerTimestamp - stamp;
            if (transit > -200f && transit < 2000f)
            {
                // A lower transit is taken at once, while a higher one moves the estimate up by
                // only 1% of the gap, so the estimate tracks the minimum.
                if (float.IsNaN(e.transit) || transit < e.transit) e.transit = transit;
                else e.transit += (transit - e.transit) * 0.01f;
                // Jitter is a 10% moving average of how far each transit sits from the estimate.
                e.jitter += (Mathf.Abs(transit - e.transit) - e.jitter) * 0.1f;
            }
            if (e.hasStamp)
            {
                float gap = stamp - e.lastStamp;
                // Only gaps between 0 and 500 ms feed the interval, so a pause or an out-of-order
                // sample does not distort it.
                if (gap > 0f && gap < 500f) e.interval += (gap - e.interval) * 0.1f;
            }
            if (!e.hasStamp || stamp - e.lastStamp > 0)
            {
                e.lastStamp = stamp;
                e.hasStamp = true;
            }
        }

        // The ring is ordered oldest first; a sample with an existing stamp replaces it, and when full the oldest goes.
        private static void Insert(Entry e, Sample s)
        {
            // Walks back from the end to find the slot. Example: stamps 100, 140, 180 and a new
            // 150 insert at index 2, shifting 180 up; a new 140 replaces the existing sample.
            int at = e.count;
            while (at > 0 && e.buf[at - 1].t - s.t > 0) at--;
            if (at > 0 && e.buf[at - 1].t == s.t)
            {
                e.buf[at - 1] = s;
                return;
            }
            if (e.count == BufferSize)
            {
                // When full, a sample older than every buffered one is dropped; otherwise the
                // oldest is shifted out first.
                if (at == 0) return;
                Array.Copy(e.buf, 1, e.buf, 0, BufferSize - 1);
                e.count--;
                at--;
            }
            Array.Copy(e.buf, at, e.buf, at + 1, e.count - at);
            e.buf[at] = s;
            e.count++;
        }

        /// <summary>
        /// Example: interval 40 ms and jitter 10 ms give 60 ms, always kept between 30 and 150 ms.
        /// </summary>
        private static float Cushion(Entry e) => Mathf.Clamp(e.interval + 2f * e.jitter, 30f, 150f);

        // The holder's timeline we play now: delivery delay plus a cushion of about one interval.
        private static int RenderStamp(Entry e)
        {
            // Example: a transit of 80 ms and a 60 ms cushion play the holder's timeline 140 ms
            // behind the current server time; before any transit is known only the cushion
            // applies.
            float behind = (float.IsNaN(e.transit) ? 0f : e.transit) + Cushion(e);
            return PhotonNetwork.ServerTimestamp - Mathf.RoundToInt(behind);
        }

        // Streamed state at stamp t: held at the oldest sample before the ring, extrapolated at most 100ms past the
        // newest, and Hermite-interpolated in between (falling back to linear when the curve overshoots).
        private static bool StateAt(Entry e, int t, out Vector3 pos, out Quaternion rot, out Vector3 vel, out Vector3 angVel)
        {
            // Returns false only for an empty ring; the out values are then neutral.
            pos = Vector3.zero;
            rot = Quaternion.identity;
            vel = Vector3.zero;
            angVel = Vector3.zero;
            if (e.count == 0) return false;

            Sample first = e.buf[0];
            if (e.count == 1 || t - first.t <= 0)
            {
                pos = first.pos;
                rot = first.rot;
                vel = first.vel;
                angVel = first.angVel;
                return true;
            }

            Sample last = e.buf[e.count - 1];
            int ahead = t - last.t;
            if (ahead >= 0)
            {
                // Extrapolation stops at 100 ms ahead, so a silent holder moves the target by at
                // most a tenth of a second of its last velocity.
                float dt = Mathf.Min(ahead, 100) / 1000f;
                pos = last.pos + last.vel * dt;
                float deg = last.angVel.magnitude * dt * Mathf.Rad2Deg;
                // Rotation is extrapolated by turning around the angular velocity axis, skipping
                // turns below 0.01 degree where the axis would be unreliable.
                rot = deg > 0.01f ? Quaternion.AngleAxis(deg, last.angVel.normalized) * last.rot : last.rot;
                vel = last.vel;
                angVel = last.angVel;
                return true;
            }

            // Finds the first sample not older than t, giving the pair that brackets it.
            int k = 1;
            while (k < e.count - 1 && e.buf[k].t - t < 0) k++;
            Sample a = e.buf[k - 1];
            Sample b = e.buf[k];
            float span = (b.t - a.t) / 1000f;
            float u = span > 0.0001f ? Mathf.Clamp01((t - a.t) / 1000f / span) : 1f;
            float u2 = u * u;
            float u3 = u2 * u;
            // Cubic Hermite basis; the velocities are multiplied by the span in seconds because
            // the tangents are taken per unit of u.
            float h00 = 2f * u3 - 3f * u2 + 1f;
            float h10 = u3 - 2f * u2 + u;
            float h01 = -2f * u3 + 3f * u2;
            float h11 = u3 - u2;
            pos = h00 * a.pos + h10 * span * a.vel + h01 * b.pos + h11 * span * b.vel;
            Vector3 linear = Vector3.Lerp(a.pos, b.pos, u);
            // Example: samples 0.5 m apart allow the curve to stray up to sqrt(0.25 + 0.04), about
            // 0.54 m, from the straight line before linear is used.
            if ((pos - linear).sqrMagnitude > (b.pos - a.pos).sqrMagnitude + 0.04f) pos = linear;
            rot = Quaternion.Slerp(a.rot, b.rot, u);
            vel = Vector3.Lerp(a.vel, b.vel, u);
            angVel = Vector3.Lerp(a.angVel, b.angVel, u);
            return true;
        }

        /// <summary>
        /// Returns the first grabber whose view belongs to the actor, or null.
        /// </summary>
        static PhysGrabber GrabberOf(PhysGrabObject pgo, int actor)
        {
            var g = pgo.playerGrabbing;
            for (int i = 0; i < g.Count; i++)
            {
                var q = g[i];
                if (q != null && q.photonView != null && q.photonView.OwnerActorNr == actor) return q;
            }
            return null;
        }

        // ---- host: follow the streamed objects --------------------------------

        internal static void HostTick()
        {
            // The mirror's tick runs every step, even when no entries exist.
            PhysMirror.HostTick();
            if (entries.Count == 0) return;
            // When this client stops being the host or the feature is turned off, every entry is
            // ended and cleared.
            if (!On || !PhotonNetwork.IsMasterClient)
            {
                foreach (var e in entries.Values) EndEntry(e);
                entries.Clear();
                return;
            }
            dead.Clear();
            float now = Time.fixedTime;
            foreach (var kv in entries)
            {
                var e = kv.Value;
                if (e.doneAt == now) continue;
                // Objects with a live impact detector are stepped from its hook; this is the fallback when it went quiet.
                if (e.isCart || e.det == null || !e.det.isActiveAndEnabled || !(now - e.doneAt <= Time.fixedDeltaTime * 1.5f))
                {
                    // Fallback step: carts, objects without an active detector, or entries the
                    // detector hook has not stepped within 1.5 fixed steps.
                    e.doneAt = now;
                    if (!FollowStep(e)) dead.Add(kv.Key);
                }
            }
            // Removal happens after the loop because the dictionary cannot change during
            // enumeration.
            foreach (int id in dead) RemoveEntry(id);
        }

        /// <summary>
        /// Steps a cart's entry right after its steering, marking it done so HostTick skips it.
        /// </summary>
        internal static void AfterCartSteer(PhysGrabCart cart)
        {
            if (entries.Count == 0 || cart == null || !On || !PhotonNetwork.IsMasterClient) return;
            foreach (var kv in entries)
            {
                var e = kv.Value;
                if (e.pgo != null && e.pgo.gameObject == cart.gameObject)
                {
                    e.doneAt = Time.fixedTime;
                    if (!FollowStep(e)) RemoveEntry(kv.Key);
                    return;
                }
            }
        }

        /// <summary>
        /// Records the cart's velocity before its steering runs; FollowStep uses it as the actual
        /// velocity in the shove test when it was recorded in the same fixed step.
        /// </summary>
        internal static void BeforeCartSteer(PhysGrabCart cart)
        {
            if (entries.Count == 0 || cart == null || !On || !PhotonNetwork.IsMasterClient) return;
            foreach (var e in entries.Values)
            {
                if (e.pgo != null && e.pgo.rb != null && e.pgo.gameObject == cart.gameObject)
                {
                    e.postStepVel = e.pgo.rb.velocity;
                    e.postStepAt = Time.fixedTime;
                    return;
                }
            }
        }

        // One follow step. Returns false when the entry should be dropped.
        private static bool FollowStep(Entry e)
        {
            // Timers use unscaled time, while once-per-step bookkeeping uses fixed time.
            float now = Time.unscaledTime;
            bool hadCmd = e.hasCmd;
            Vector3 lastCmd = e.intendedVel;
            // Cleared first so any early return leaves no command for TellDetector to write.
            e.hasCmd = false;
            if (e.pgo == null || e.pgo.rb == null || e.hostDriven) return false;
            var rb = e.pgo.rb;

            // Lands once the played timeline reaches the final stamp, or after 1 s at most.
            if (e.hasFinal && (RenderStamp(e) - e.final.t >= 0 || now - e.finalArrived > 1f))
            {
                Land(e, rb);
                return false;
            }
            if (now - e.lastHeard > Forget) return false;
            // A silent entry is kept but not steered until Forget removes it; a pending final
            // still proceeds so it can land.
            if (now - e.lastHeard > Stale && !e.hasFinal) return true;
            // A kinematic body is not steered; a held entry waits, a released one is dropped.
            if (rb.isKinematic) return !e.released;

            var holder = GrabberOf(e.pgo, e.actor);
            if (holder == null)
            {
                // Before release a missing holder only pauses steering; after release the object
                // coasts on the stream until someone grabs it or 5 s pass.
                if (!e.released) return true;
                if (e.pgo.playerGrabbing.Count > 0 || now - e.releasedAt > 5f) return false;
            }
            if (HeldByOtherThan(e.pgo, e.actor)) return true;

            // Targets one fixed step ahead, since the velocity set now acts over the coming step.
            int at = RenderStamp(e) + Mathf.RoundToInt(Time.fixedDeltaTime * 1000f);
            if (!StateAt(e, at, out var pos, out var rot, out var vel, out var angVel)) return true;
            Vector3 err = pos - rb.position;
            // More than 4 m of error (16 squared) skips steering for this step.
            if (err.sqrMagnitude > MaxGap * MaxGap) return true;

            if (holder != null)
            {
                // Disables the holder's own grab forces for 0.1 s, renewed each step, so they do
                // not fight the follow command.
                holder.OverridePhysGrabForcesDisable(0.1f);
                IgnoreHolder(e, holder);
            }

            // Example: streamed 2 m/s plus a 0.05 m error at 20/s gives 3 m/s along the error,
            // capped at 30 m/s.
            Vector3 cmd = Vector3.ClampMagnitude(vel + err * Follow, MaxSpeed);
            Vector3 actual = e.isCart && e.postStepAt == Time.fixedTime ? e.postStepVel : rb.velocity;
            // A velocity far from last step's command means something pushed the object; the clamp
            // then limits how hard it pushes back.
            if (hadCmd && (actual - lastCmd).magnitude > BlockedDv) e.blockedUntil = now + BlockedHold;
            if (now < e.blockedUntil) cmd = actual + Vector3.ClampMagnitude(cmd - actual, BlockedPush);
            e.intendedVel = cmd;
            // One step of gravity is added back ahead of time, so after the physics step the
            // velocity matches the command; intendedVel keeps the uncompensated value.
            if (rb.useGravity) cmd -= Physics.gravity * Time.fixedDeltaTime;
            rb.velocity = cmd;

            (rot * Quaternion.Inverse(rb.rotation)).ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis yields 0 to 360 degrees; remapping to the short way round avoids
            // spinning 350 degrees instead of -10.
            if (angle > 180f) angle -= 360f;
            Vector3 turn = Vector3.zero;
            // Very small angles and degenerate axes add no corrective turn.
            if (Mathf.Abs(angle) > 0.01f && !float.IsNaN(axis.x) && !float.IsInfinity(axis.x))
                turn = axis * (angle * Mathf.Deg2Rad * Follow);
            rb.angularVelocity = Vector3.ClampMagnitude(angVel + turn, MaxSpeed);
            // The clamped value is what the detector is told.
            e.intendedAng = rb.angularVelocity;
            e.hasCmd = true;

            if (!e.announced && Plugin.VerboseLogging.Value)
            {
                e.announced = true;
                Plugin.Log.LogInfo(string.Format("[assist] hosting: following {0} (actor {1}) ", e.pgo.name, e.actor) +
                                   string.Format("{0:F0}ms transit + {1:F0}ms cushion", float.IsNaN(e.transit) ? 0f : e.transit, Cushion(e)));
            }
            return true;
        }

        // Snap to the holder's final pose, unless someone else has grabbed it or the replay is too far off.
        private static void Land(Entry e, Rigidbody rb)
        {
            // A kinematic body, a grab by someone else, or more than 4 m of error skips the snap;
            // the entry is dropped either way.
            if (rb.isKinematic) return;
            if (e.pgo.playerGrabbing.Count > 0 && GrabberOf(e.pgo, e.actor) == null) return;
            float dist = Vector3.Distance(rb.position, e.final.pos);
            float deg = Quaternion.Angle(rb.rotation, e.final.rot);
            if (dist > MaxGap) return;

            rb.position = e.final.pos;
            rb.rotation = e.final.rot;
            // The transform is set too, so the pose takes effect before the next physics step.
            e.pgo.transform.SetPositionAndRotation(e.final.pos, e.final.rot);
            rb.velocity = e.final.vel;
            rb.angularVelocity = e.final.angVel;
            // Sleeping keeps the body at rest until something wakes it.
            if (e.finalSleeping) rb.Sleep();
            // The landing velocities count as this step's command, so the detector does not score
            // the snap as an impact.
            e.intendedVel = e.final.vel;
            e.intendedAng = e.final.angVel;
            e.hasCmd = true;
            TellDetector(e);
            if (Plugin.VerboseLogging.Value)
                Plugin.Log.LogInfo("[assist] hosting: " + e.pgo.name + " landed on the holder's final pose " +
                                   string.Format("({0:F0}cm / {1:F0} deg from the replay)", dist * 100f, deg));
        }

        /// <summary>
        /// Types that never make a non-item object host-only, even when their names match the
        /// Valuable pattern.
        /// </summary>
        private static readonly HashSet<string> plainTypes = new HashSet<string>
        {
            "ValuableObject", "NotValuableObject", "ValuablePropSwitch", "ValuableExtracting", "ValuableDiscover",
            "ValuableDiscoverCustom", "ValuableDiscoverGraphic", "ValuableVolume", "ValuableVolumeDebugDisplay",
            "ValuablePills", "ValuableRattleSnake", "ValuableSprings", "ValuableSawBlade", "ValuableForeverCandle",
            "ValuableLevitationPotion", "ValuableSmallPotion", "ValuableDesertPopcornStand", "MoneyValuable",
            "MapValuable", "EnemyValuable", "EnemyValuableExplosion", "SurplusValuable", "PowerCrystalValuable",
            "ValuableCamera", "ValuableTeethBot", "ValuableDesertSnowGlobe", "ValuableEyeOfOrpigox",
            "CrystalBallValuable", "MusicalValuableLogic", "ValuableSpiderPotion", "FireExtinguisherValuable",
            "FlamethrowerValuable", "JackhammerValuable", "SnakeInACanValuable", "ValuableDesertBirdCage",
            "ValuableDesertZeroGravCrystal", "ValuableLovePotion", "ValuableDesertExplosiveTowerDynamite",
            "ValuableScale", "ValuableWizardCrystal", "ValuableDesertEnergyCrystalChunk",
        };

        /// <summary>
        /// Traps that stay streamed; any other Trap script makes its object host-only.
        /// </summary>
        private static readonly HashSet<string> streamableTraps = new HashSet<string>
        {
            "FanTrap", "ClownTrap", "GrandfatherClockTrap", "TrapRadio", "TrapTV", "TrapGramophone", "MonkeyBox",
        };

        /// <summary>
        /// Item scripts that keep an item streamed; any other Item-prefixed script, apart from
        /// upgrade scripts not ending in Logic, makes it host-only.
        /// </summary>
        private static readonly HashSet<string> plainItemTypes = new HashSet<string>
        {
            "ItemAttributes", "ItemEquippable", "ItemToggle", "ItemBattery", "ItemInfoUI", "ItemInfoExtraUI",
            "ItemDeactivatedUntilLevel", "ItemLight", "ItemDrone", "ItemDroneSounds", "ItemDroneTargetingCondition",
            "ItemDroneBattery", "ItemDroneFeather", "ItemDroneHeal", "ItemDroneIndestructible", "ItemDroneTorque",
            "ItemDroneZeroGravity", "ItemOrb", "ItemOrbZeroGravity", "ItemOrbFeather", "ItemOrbMagnet",
            "ItemOrbTorque", "ItemOrbIndestructible", "ItemOrbHeal", "ItemOrbBattery", "ItemGrenade",
            "ItemGrenadeExplosive", "ItemGrenadeStun", "ItemGrenadeShockwave", "ItemGrenadeDuctTaped",
            "ItemGrenadeHuman", "ItemVolume", "ItemHealthPack", "ItemWalkieBox", "ItemMine", "ItemMineExplosive",
            "ItemMineStun", "ItemMineTrigger", "ItemShockwave",
        };

        /// <summary>
        /// Self-moving scripts that keep the object with the host.
        /// </summary>
        private static readonly HashSet<string> selfMovingTypes = new HashSet<string>
        {
            "Larva", "MineCart", "RockSlideRock", "CosmeticWorldObject", "BotPhysicsController",
        };

        /// <summary>
        /// Host-side state keyed by view id, one entry per followed object.
        /// </summary>
        static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        /// <summary>
        /// Reused list of ids to remove after a HostTick pass.
        /// </summary>
        static readonly List<int> dead = new List<int>();
        static readonly RaiseEventOptions toHost = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };

        /// <summary>
        /// Per-object follow state on the host; it lives until RemoveEntry or the clearing in
        /// HostTick.
        /// </summary>
        private class Entry
        {
            public PhysGrabObject pgo;
            public int actor;
            public bool hostDriven;
            // Pose ring, oldest first, each sample with the holder's own stamp.
            public readonly Sample[] buf = new Sample[BufferSize];
            public int count;
            public float lastHeard;
            /// <summary>
            /// NaN until the first transit in range arrives; until then RenderStamp uses the
            /// cushion alone.
            /// </summary>
            public float transit = float.NaN;
            public float jitter;
            /// <summary>
            /// Starting guess of 40 ms between observations, refined by NoteTiming.
            /// </summary>
            public float interval = 40f;
            public int lastStamp;
            public bool hasStamp;
            public bool released;
            public float releasedAt;
            public bool hasFinal;
            public Sample final;
            public bool finalSleeping;
            public float finalArrived;
            public bool announced;
            // Collider exemption between the object and its holder.
            public Collider[] objCols, bodyCols, pusherCols;
            public PhysGrabObjectImpactDetector det;
            public bool isCart;
            public bool hasCmd;          // a follow command was issued this step
            public Vector3 intendedVel, intendedAng;
            public float blockedUntil;
            public Vector3 postStepVel;
            /// <summary>
            /// -1 never equals a fixed time, so the first step always runs.
            /// </summary>
            public float doneAt = -1f;
            public float postStepAt = -1f;
        }

        /// <summary>
        /// One observation in the holder's timeline.
        /// </summary>
        private struct Sample
        {
            /// <summary>
            /// Server timestamp in milliseconds; compared only by signed difference so wrap-around
            /// orders correctly.
            /// </summary>
            public int t;
            public Vector3 pos;
            public Vector3 vel;
            public Vector3 angVel;
            public Quaternion rot;
        }
    }
}
