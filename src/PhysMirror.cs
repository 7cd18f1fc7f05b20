/*
 * On the host, HostTick polls the round's grab objects every 0.1 s through private timer fields
 * reached by reflection. It builds one batch of parallel arrays: a view id, a flag byte, and mass,
 * drag and angular drag for each object. The batch is raised reliably to the other players when an
 * entry changed, and every 2 s it also repeats every active entry. The sent dictionary remembers
 * the last broadcast state, so unchanged objects are skipped, and objects whose timers expired or
 * that left the list get a zero-flag clear entry. On clients, OnEvent checks the sender and the
 * array shapes, then passes clamped values to SimManager.SetHostParams.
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
    // Sync the host's temporary per-object physics overrides.  The game only
    // changes a held object's mass/drag/angular drag/gravity on the machine
    // that applies the effect, so the host mirrors the effective rigidbody
    // values of every object with an active override timer to everyone;
    // clients apply them to their local rigidbody so physics match the host.
    internal static class PhysMirror
    {
        internal const byte EventCode = 190;
        // wire flags: which of mass/drag/angular drag/zero gravity are active
        internal const byte FMass = 1, FDrag = 2, FAngDrag = 4, FNoGravity = 8;

        /// <summary>
        /// Last broadcast state keyed by view id; an entry exists only while clients are assumed to
        /// hold an override for that object.
        /// </summary>
        private static readonly Dictionary<int, Sent> sent = new Dictionary<int, Sent>();
        /// <summary>
        /// View ids with at least one active flag in the current scan, compared against sent on a
        /// full refresh to find stale entries.
        /// </summary>
        private static readonly HashSet<int> seen = new HashSet<int>();
        /// <summary>
        /// Scratch list so sent is not modified while its keys are being enumerated.
        /// </summary>
        private static readonly List<int> stale = new List<int>();
        /// <summary>
        /// Reused every tick; outVals holds three floats per id, which is the length OnEvent
        /// requires.
        /// </summary>
        private static readonly List<int> outIds = new List<int>();
        private static readonly List<byte> outFlags = new List<byte>();
        private static readonly List<float> outVals = new List<float>();
        // cached PhotonView id per object (0 = not synced); cleared past a cap
        private static readonly Dictionary<PhysGrabObject, int> viewIds = new Dictionary<PhysGrabObject, int>();

        private struct Sent
        {
            public byte f;
            public float m, d, a;
        }

        /// <summary>
        /// Init does its reflection once; ok caches the result so later calls return it without
        /// retrying.
        /// </summary>
        private static bool tried, ok;
        /// <summary>
        /// Both are in unscaled seconds, so a zero time scale does not stall syncing.
        /// </summary>
        private static float nextScan, nextFull;
        private static bool announced;
        private static AccessTools.FieldRef<PhysGrabObject, float> tMass, tDrag, tAng, tZeroG;
        private static AccessTools.FieldRef<RoundDirector, List<PhysGrabObject>> rdObjects;

        /// <summary>
        /// FieldRefAccess throws when a named field is missing; any failure leaves mirroring off
        /// for the rest of the session.
        /// </summary>
        private static bool Init()
        {
            if (tried) return ok;
            tried = true;
            try
            {
                tMass = AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterMass");
                tDrag = AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterDrag");
                tAng = AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterAngularDrag");
                tZeroG = AccessTools.FieldRefAccess<PhysGrabObject, float>("timerZeroGravity");
                rdObjects = AccessTools.FieldRefAccess<RoundDirector, List<PhysGrabObject>>("physGrabObjects");
                ok = true;
            }
            catch (Exception e)
            {
                ok = false;
                Plugin.Log.LogWarning("[physmirror] disabled (game internals changed): " + e.Message);
            }
            return ok;
        }

        internal static void HostTick()
        {
            // Leaving host mode or dropping below two players clears sent, so the next active tick
            // resends every override as new.
            if (!HostAssist.On || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom ||
                PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount < 2)
            {
                if (sent.Count > 0) sent.Clear();
                return;
            }
            float now = Time.unscaledTime;
            if (now < nextScan) return;
            nextScan = now + 0.1f; // 10 Hz scan; reliable event only on change
            if (!Init()) return;
            RoundDirector rd = RoundDirector.instance;
            List<PhysGrabObject> list = rd != null ? rdObjects(rd) : null;
            if (list == null) return;
            // Example: at now 5.0 with nextFull 4.9, full is true and nextFull becomes 7.0.
            bool full = now >= nextFull;
            if (full) nextFull = now + 2f; // periodic full refresh repairs drops and late joiners
            outIds.Clear(); outFlags.Clear(); outVals.Clear(); seen.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                PhysGrabObject p = list[i];
                if (p == null || p.rb == null) continue;
                int vid = ViewIdOf(p);
                if (vid == 0) continue; // no PhotonView, or a hinge: skip
                byte f = 0;
                if (tMass(p) > 0f) f |= FMass;
                if (tDrag(p) > 0f) f |= FDrag;
                if (tAng(p) > 0f) f |= FAngDrag;
                if (tZeroG(p) > 0f) f |= FNoGravity;
                bool hadEntry = sent.TryGetValue(vid, out Sent prev);
                if (f == 0)
                {
                    // The timer ran out since the last send, so a zero-flag entry tells clients to
                    // drop the override; with no prior entry nothing is sent.
                    if (hadEntry) { Add(vid, 0, 0f, 0f, 0f); sent.Remove(vid); }
                    continue;
                }
                seen.Add(vid);
                Rigidbody rb = p.rb;
                float m = rb.mass, d = rb.linearDamping, a = rb.angularDamping;
                // A tolerance of 0.01 means a mass of 2.004 against a sent 2.0 counts as
                // unchanged, but 2.02 counts as a change.
                bool changed = !hadEntry || prev.f != f || Mathf.Abs(prev.m - m) > 0.01f ||
                    Mathf.Abs(prev.d - d) > 0.01f || Mathf.Abs(prev.a - a) > 0.01f;
                if (changed || full)
                {
                    Add(vid, f, m, d, a);
                    sent[vid] = new Sent { f = f, m = m, d = d, a = a };
                }
            }
            // objects that left the round: tell clients to clear their overrides
            if (full && sent.Count > seen.Count)
            {
                stale.Clear();
                foreach (int k in sent.Keys) if (!seen.Contains(k)) stale.Add(k);
                for (int i = 0; i < stale.Count; i++)
                { Add(stale[i], 0, 0f, 0f, 0f); sent.Remove(stale[i]); }
            }
            // Nothing changed and nothing went stale, so no event is raised.
            if (outIds.Count == 0) return;
            PhotonNetwork.RaiseEvent(EventCode,
                new object[] { outIds.ToArray(), outFlags.ToArray(), outVals.ToArray() },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
            if (!announced && Plugin.VerboseLogging.Value)
            {
                announced = true;
                Plugin.Log.LogInfo("[physmirror] hosting: sharing physics overrides with clients " +
                    $"(first batch: {outIds.Count} object(s))");
            }
        }

        /// <summary>
        /// Caches 0 for objects with no PhotonView or with a PhysGrabHinge, so they are skipped
        /// without repeated GetComponent calls; clearing past 2048 entries also drops keys for
        /// destroyed objects.
        /// </summary>
        private static int ViewIdOf(PhysGrabObject pgo)
        {
            int vid;
            if (viewIds.TryGetValue(pgo, out vid)) return vid;
            if (viewIds.Count > 2048) viewIds.Clear(); // keep the cache bounded
            PhotonView pv = pgo.GetComponent<PhotonView>();
            vid = pv != null && pgo.GetComponent<PhysGrabHinge>() == null ? pv.ViewID : 0;
            viewIds[pgo] = vid;
            return vid;
        }

        /// <summary>
        /// Appends one entry across the three lists, keeping index i of outIds aligned with
        /// outFlags[i] and outVals[3i..3i+2].
        /// </summary>
        private static void Add(int id, byte f, float m, float d, float a)
        {
            outIds.Add(id);
            outFlags.Add(f);
            outVals.Add(m);
            outVals.Add(d);
            outVals.Add(a);
        }

        internal static void OnEvent(EventData ev)
        {
            if (PhotonNetwork.IsMasterClient) return; // the host's own values are authoritative
            Player master = PhotonNetwork.MasterClient;
            // Batches are accepted only from the current master client.
            if (master == null || ev.Sender != master.ActorNumber) return;
            object[] data = ev.CustomData as object[];
            if (data == null || data.Length < 3) return;
            int[] ids = data[0] as int[]; if (ids == null) return;
            byte[] flags = data[1] as byte[]; if (flags == null) return;
            float[] vals = data[2] as float[]; if (vals == null) return;
            // A malformed batch is rejected as a whole.
            if (flags.Length != ids.Length || vals.Length != ids.Length * 3) return;
            for (int i = 0; i < ids.Length; i++)
            {
                float m = vals[i * 3], d = vals[i * 3 + 1], a = vals[i * 3 + 2];
                // A non-finite value skips only that one entry.
                if (float.IsNaN(m) || float.IsInfinity(m) || float.IsNaN(d) || float.IsInfinity(d) ||
                    float.IsNaN(a) || float.IsInfinity(a)) continue;
                PhotonView view = PhotonView.Find(ids[i]);
                PhysGrabObject p = view != null ? view.GetComponent<PhysGrabObject>() : null;
                if (p == null) continue; // not instantiated here yet; the next refresh will land
                // Mass is floored at 0.01 and the two drags at 0; the flags are passed through
                // unchanged.
                SimManager.SetHostParams(p, flags[i], Mathf.Max(m, 0.01f), Mathf.Max(d, 0f), Mathf.Max(a, 0f));
            }
        }
    }
}
