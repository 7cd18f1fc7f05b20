/*
 * Predicts one-shot gun fire on a non-host client and has the host verify it. OnLocalToggle
 * raycasts each bullet once and sends the muzzle, the forward direction and each bullet's end to
 * the master client. It then plays the shot at once through the gun's own RPC handlers and records
 * in a Pred how many host echoes ConsumeShootEcho and ConsumeBulletEcho should skip. On the host,
 * OnShotEvent stores the checked payload per gun view, and HostShootBegin takes the round and runs
 * Check on it. HostBullet then hands out the shooter's end points one per call, and HostShootEnd
 * disarms the round. Because active and activeIndex are static and shared by all guns, Begin, the
 * bullet calls and End must wrap one shot at a time.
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
    // Shooter-side gun shots: a client fires its own copy of a held gun as soon as it pulls the
    // trigger and sends the round to the host. The host checks the round (holder, trigger,
    // bullet count, muzzle, range and spread) and places its bullets at the shooter's points;
    // a refused or missing round falls back to the host's own raycast.
    internal static class GunShots
    {
        /// <summary>
        /// Photon custom event code for a round; the sender and the host handler use this same
        /// value.
        /// </summary>
        internal const byte EventCode = 189;

        /// <summary>
        /// Seconds a stored round stays usable on the host; Check refuses older ones.
        /// </summary>
        private const float ResultMaxAge = 1f;
        /// <summary>
        /// Metres between the sent muzzle and the host's muzzle; Check compares squared values, so
        /// 4 m becomes 16.
        /// </summary>
        private const float MaxOriginError = 4f;
        /// <summary>
        /// Range slack is in metres and spread slack in degrees. For example, a gun with 10° spread
        /// accepts ends up to 5 + 3 = 8° off the sent forward direction.
        /// </summary>
        private const float RangeSlack = 1f;
        private const float SpreadSlackDeg = 3f;
        // How far a victim's point may have moved in the host's copy since the shooter's read.
        private const float MaxAnchorShift = 3f;
        /// <summary>
        /// Seconds after which PredOf sets a prediction's echo counts to zero, so later host echoes
        /// are played normally.
        /// </summary>
        private const float PredMaxAge = 1.5f;
        /// <summary>
        /// Limits bullets per round on both sides, which also limits the payload array sizes.
        /// </summary>
        private const int MaxBullets = 32;

        // ----- shooter side --------------------------------------------------------

        private sealed class Pred
        {
            /// <summary>
            /// time is when the local shot fired. shootLeft is the count of host Shoot echoes still
            /// to skip (0 or 1). bulletsLeft is the count of bullet echoes to skip after that.
            /// cooldownUntil blocks the next local prediction.
            /// </summary>
            public float time;
            public int shootLeft;
            public int bulletsLeft;
            public float cooldownUntil;
        }

        /// <summary>
        /// Keyed by gun PhotonView id; each entry is reused for later shots with that gun and never
        /// removed.
        /// </summary>
        private static readonly Dictionary<int, Pred> preds = new Dictionary<int, Pred>();
        private static readonly RaiseEventOptions toHost = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
        /// <summary>
        /// True only while our own copy of the shot is replayed, so the echo checks let those calls
        /// through.
        /// </summary>
        private static bool predicting;

        private static AccessTools.FieldRef<ItemGun, ItemGun.State> gunState;
        private static AccessTools.FieldRef<ItemBattery, int> batteryBars;
        private static AccessTools.FieldRef<ItemToggle, int> togglePlayer;
        /// <summary>
        /// The reflection handles are resolved once. refsTried stops retries after a failure, and
        /// refsOk records whether all three were found.
        /// </summary>
        private static bool refsTried, refsOk;

        private static bool Refs()
        {
            if (refsTried)
            {
                return refsOk;
            }

            refsTried = true;

            try
            {
                // If any field was renamed, FieldRefAccess throws, refsOk stays false, and
                // shooter-side shots and host checks stay off for the session.
                gunState = AccessTools.FieldRefAccess<ItemGun, ItemGun.State>("stateCurrent");
                batteryBars = AccessTools.FieldRefAccess<ItemBattery, int>("batteryLifeInt");
                togglePlayer = AccessTools.FieldRefAccess<ItemToggle, int>("playerTogglePhotonID");
                refsOk = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[shot] gun internals changed — shooter-side shots stay off: " + e.Message);
            }

            return refsOk;
        }

        /// <summary>
        /// True only when every component is a real number, neither NaN nor infinity.
        /// </summary>
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        internal static void OnLocalToggle(ItemToggle toggle, int player)
        {
            try
            {
                // Each guard returns without sending or predicting anything, so the host's normal
                // trigger handling then applies.
                if (toggle == null || !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient
                    || !HostAssist.ShotsActive)
                {
                    return;
                }

                // only trigger pulls by our own avatar
                if (PlayerAvatar.instance == null || player != SemiFunc.PhotonViewIDPlayerAvatarLocal())
                {
                    return;
                }

                var gun = toggle.GetComponent<ItemGun>();

                // one-shot guns only; revolvers keep the host's own trigger handling
                if (gun == null || !gun.hasOneShot || gun.GetComponent<ItemGunRevolver>() != null)
                {
                    return;
                }

                var view = gun.GetComponent<PhotonView>();
                if (gun.gunMuzzle == null || gun.bulletPrefab == null || view == null || !Refs())
                {
                    return;
                }

                var prop = gun.GetComponent<PhysGrabObject>();
                var state = SimManager.StateOf(prop);
                // The gun must be a weapon held locally, must have a view id, and must be covered
                // by Host Assist.
                if (state == null || !state.weapon || !state.localGrab || state.viewId == 0 || !HostAssist.For(state))
                {
                    return;
                }

                // Only a gun in the Idle state is predicted.
                if (gunState(gun) != ItemGun.State.Idle)
                {
                    return;
                }

                var battery = gun.GetComponent<ItemBattery>();
                // A battery with zero or fewer bars gets no predicted shot.
                if (battery == null || batteryBars(battery) <= 0)
                {
                    return;
                }

                float now = Time.unscaledTime;
                // The same gun can be predicted again only after the cooldown set below has
                // passed.
                if (preds.TryGetValue(state.viewId, out var old) && now < old.cooldownUntil)
                {
                    return;
                }

                // The round is drawn once here: 'gunRandomSpread * 0.5f' cone around the muzzle's
                // forward. The host verifies it (Check) and places its bullets at these points.
                int n = Mathf.Clamp(gun.numberOfBullets, 1, MaxBullets);
                var origin = gun.gunMuzzle.position;
                var baseFwd = gun.gunMuzzle.forward;
                int mask = SemiFunc.LayerMaskGetVisionObstruct() + LayerMask.GetMask("Enemy");

                var points = new Vector3[n];
                var solid = new bool[n];
                // meta holds the view id and the count, then a flag and a victim id per bullet.
                // vecs holds origin and forward, then per bullet the world end and the end in the
                // victim's space. So n = 3 gives 8 ints and 24 floats.
                var meta = new int[2 + 2 * n];
                var vecs = new float[6 + 6 * n];
                meta[0] = state.viewId;
                meta[1] = n;
                Put(vecs, 0, origin);
                Put(vecs, 3, baseFwd);

                for (int i = 0; i < n; i++)
                {
                    var dir = baseFwd;
                    if (gun.gunRandomSpread > 0f)
                    {
                        float angle = UnityEngine.Random.Range(0f, gun.gunRandomSpread / 2f);
                        float around = UnityEngine.Random.Range(0f, 360f);
                        // This axis is perpendicular to the forward direction. Tilting by up to
                        // half the spread and then spinning by a random angle around the forward
                        // gives a direction inside that cone.
                        var tilt = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
                        dir = (Quaternion.AngleAxis(around, dir) * Quaternion.AngleAxis(angle, tilt) * dir).normalized;
                    }

                    int flag = 0, victim = 0;
                    var localEnd = Vector3.zero;
                    if (Physics.Raycast(origin, dir, out var hit, gun.gunRange, mask))
                    {
                        points[i] = hit.point;
                        solid[i] = true;
                        // Bit 1 marks a filled entry, bit 2 a solid hit and bit 4 a victim anchor;
                        // HostBullet reads bits 2 and 4.
                        flag = 1 | 2;

                        // the hit object's view, and the hit point in its own space
                        var anchor = hit.collider != null ? hit.collider.GetComponentInParent<PhotonView>() : null;
                        // The gun's own view is excluded, so a hit on the gun is never used as an
                        // anchor.
                        if (anchor != null && anchor.ViewID != 0 && anchor.ViewID != state.viewId)
                        {
                            victim = anchor.ViewID;
                            // Storing the point in the victim's local space lets the host move the
                            // end with the victim's body.
                            localEnd = anchor.transform.InverseTransformPoint(hit.point);
                            flag |= 4;
                        }
                    }
                    else
                    {
                        points[i] = origin + baseFwd * gun.gunRange;
                        flag = 1;
                    }

                    meta[2 + 2 * i] = flag;
                    meta[3 + 2 * i] = victim;
                    Put(vecs, 6 + 6 * i, points[i]);
                    Put(vecs, 9 + 6 * i, localEnd);
                }

                // Sent reliably to the master client only, where OnShotEvent stores it until the
                // gun's Shoot RPC runs there.
                PhotonNetwork.RaiseEvent(EventCode, new object[] { meta, vecs }, toHost, SendOptions.SendReliable);

                if (!preds.TryGetValue(state.viewId, out var pred))
                {
                    pred = new Pred();
                    preds[state.viewId] = pred;
                }

                pred.time = now;
                // One host Shoot echo and then n bullet echoes are expected for this shot.
                pred.shootLeft = 1;
                pred.bulletsLeft = n;
                // For example, a shootCooldown of 0.05 gives 0.15 + 0.1 = 0.25 s before the next
                // prediction.
                pred.cooldownUntil = now + Mathf.Max(0.15f, gun.shootCooldown) + 0.1f;

                // Play the shot locally through the gun's own RPC handlers with the host as
                // sender; the host's later RPCs for it are skipped as echoes.
                var info = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, view);
                int shooterView = PlayerAvatar.instance.photonView != null ? PlayerAvatar.instance.photonView.ViewID : -1;
                // While this is true, ConsumeShootEcho and ConsumeBulletEcho return false, so
                // these local calls run the handlers instead of being skipped. The finally block
                // clears it even if a handler throws.
                predicting = true;
                try
                {
                    gun.ShootRPC(info);
                    for (int i = 0; i < n; i++)
                    {
                        gun.ShootBulletRPC(points[i], true, shooterView, solid[i], info);
                    }
                }
                finally
                {
                    predicting = false;
                }

                if (Plugin.VerboseLogging.Value)
                {
                    Plugin.Log.LogInfo($"[shot] {prop.name}: fired on our side ({n} bullet{(n == 1 ? "" : "s")}), sent to the host");
                }
            }
            catch (Exception e)
            {
                predicting = false;
                if (Plugin.VerboseLogging.Value)
                {
                    Plugin.Log.LogWarning("[shot] local shot failed: " + e.Message);
                }
            }
        }

        private static Pred PredOf(ItemGun gun)
        {
            // A missing gun or view gives id 0, which is treated as no prediction.
            int id = ViewIdOf(gun);
            if (preds.Count == 0 || id == 0)
            {
                return null;
            }

            if (!preds.TryGetValue(id, out var pred))
            {
                return null;
            }

            // Past PredMaxAge the counts are set to zero rather than the entry removed, so a late
            // echo is played.
            if (Time.unscaledTime - pred.time > PredMaxAge)
            {
                pred.shootLeft = 0;
                pred.bulletsLeft = 0;
            }

            return pred;
        }

        // true = skip the host's copy because our prediction already played it
        internal static bool ConsumeShootEcho(ItemGun gun)
        {
            if (predicting)
            {
                return false;
            }

            var pred = PredOf(gun);
            // Each prediction skips the Shoot echo only once.
            if (pred == null || pred.shootLeft <= 0)
            {
                return false;
            }

            pred.shootLeft--;
            return true;
        }

        internal static bool ConsumeBulletEcho(ItemGun gun)
        {
            if (predicting)
            {
                return false;
            }

            var pred = PredOf(gun);
            // Bullet echoes are skipped only after the Shoot echo has been used. For example, with
            // n = 3 the host's Shoot and three bullets are skipped, and a fourth bullet plays.
            if (pred == null || pred.shootLeft > 0 || pred.bulletsLeft <= 0)
            {
                return false;
            }

            pred.bulletsLeft--;
            return true;
        }

        // the host dry-fired instead of shooting: our shown shot did not happen, so no echoes
        // are left to skip
        internal static void OnHostDryFire(ItemGun gun)
        {
            var pred = PredOf(gun);
            if (pred == null)
            {
                return;
            }

            if (pred.shootLeft > 0 && Plugin.VerboseLogging.Value)
            {
                Plugin.Log.LogInfo($"[shot] {gun.name}: the host dry-fired instead of shooting (our shot was shown but did not happen)");
            }

            pred.shootLeft = 0;
            pred.bulletsLeft = 0;
        }

        private static int ViewIdOf(ItemGun gun)
        {
            // Returns 0 for a null gun or a gun without a PhotonView.
            var view = gun != null ? gun.GetComponent<PhotonView>() : null;
            return view != null ? view.ViewID : 0;
        }

        private static void Put(float[] data, int index, Vector3 v)
        {
            // Writes three consecutive floats; index + 2 must lie within the array.
            data[index] = v.x;
            data[index + 1] = v.y;
            data[index + 2] = v.z;
        }

        private static Vector3 Get(float[] data, int index)
        {
            return new Vector3(data[index], data[index + 1], data[index + 2]);
        }

        // ----- host side -----------------------------------------------------------

        // What a shooter sent, per gun view, waiting for the gun's own RPCs.
        private sealed class Result
        {
            public int actor;
            public float time;
            public Vector3 origin;
            public Vector3 fwd;      // unit
            public int n;
            public int[] flags;      // 2 solid hit, 4 victim anchor
            public int[] anchor;     // sent photon view id of the victim's anchor
            public Vector3[] end;    // shooter's world-space ends
            public Vector3[] local;  // shooter's ends in the anchor's local space
        }

        /// <summary>
        /// Holds one waiting round per gun view; a newer round for the same view replaces an unused
        /// older one.
        /// </summary>
        private static readonly Dictionary<int, Result> results = new Dictionary<int, Result>();
        /// <summary>
        /// This is the round armed for the shot in progress, and activeIndex is the next bullet it
        /// supplies.
        /// </summary>
        private static Result active;
        private static int activeIndex;

        internal static void OnShotEvent(EventData ev)
        {
            // Only a master client that serves Host Assist stores rounds.
            if (!PhotonNetwork.IsMasterClient || !HostAssist.HostServes)
            {
                return;
            }

            if (!(ev.CustomData is object[] data) || data.Length < 2
                || !(data[0] is int[] meta) || !(data[1] is float[] vecs))
            {
                return;
            }

            if (meta.Length < 2)
            {
                return;
            }

            int viewId = meta[0];
            int n = meta[1];
            // The lengths must match the count exactly. For example, n = 2 needs 6 ints and 18
            // floats, and anything else is dropped.
            if (n < 1 || n > MaxBullets || meta.Length != 2 + 2 * n || vecs.Length != 6 + 6 * n)
            {
                return;
            }

            // One NaN or infinity anywhere drops the whole round.
            for (int i = 0; i < vecs.Length; i++)
            {
                if (float.IsNaN(vecs[i]) || float.IsInfinity(vecs[i]))
                {
                    return;
                }
            }

            var r = new Result
            {
                actor = ev.Sender,
                time = Time.unscaledTime,
                origin = Get(vecs, 0),
                fwd = Get(vecs, 3),
                n = n,
                flags = new int[n],
                anchor = new int[n],
                end = new Vector3[n],
                local = new Vector3[n],
            };

            // The forward vector must be roughly unit length, between 0.5 and 1.5. It is then
            // normalised, since Check measures angles against it.
            float length = r.fwd.magnitude;
            if (length < 0.5f || length > 1.5f)
            {
                return;
            }

            r.fwd /= length;
            for (int i = 0; i < n; i++)
            {
                r.flags[i] = meta[2 + 2 * i];
                r.anchor[i] = meta[3 + 2 * i];
                r.end[i] = Get(vecs, 6 + 6 * i);
                r.local[i] = Get(vecs, 9 + 6 * i);
            }

            results[viewId] = r;
        }

        // Takes the gun's waiting result and, if it passes Check, arms it for the bullets that follow.
        internal static void HostShootBegin(ItemGun gun)
        {
            // Cleared first, so a shot without a valid round leaves HostBullet with nothing and
            // the host's own raycast stands.
            active = null;
            activeIndex = 0;

            // The view lookup is skipped when no round is waiting.
            int id = results.Count == 0 ? 0 : ViewIdOf(gun);
            if (id == 0 || !results.TryGetValue(id, out var r))
            {
                return;
            }

            // The round is removed before checking, so a refused round is never tried again.
            results.Remove(id);

            string refusal = Check(gun, r);
            if (refusal != null)
            {
                if (Plugin.VerboseLogging.Value)
                {
                    Plugin.Log.LogInfo($"[shot] hosting: {gun.name}: shooter's result refused ({refusal}) — using our own raycast");
                }

                return;
            }

            active = r;
        }

        internal static void HostShootEnd()
        {
            if (active != null && Plugin.VerboseLogging.Value)
            {
                Plugin.Log.LogInfo($"[shot] hosting: {active.n} bullet(s) placed where the shooter (actor {active.actor}) aimed");
            }

            active = null;
            activeIndex = 0;
        }

        /// <summary>
        /// Returns null when the round passes, or else a short reason used only in the log; the
        /// first failing test is the one reported.
        /// </summary>
        private static string Check(ItemGun gun, Result r)
        {
            if (!HostAssist.HostServes)
            {
                return "Host Assist off";
            }

            if (!Refs())
            {
                return "internals";
            }

            if (Time.unscaledTime - r.time > ResultMaxAge)
            {
                return "too old";
            }

            var prop = gun.GetComponent<PhysGrabObject>();
            if (prop == null || !HostAssist.ActorHolds(prop, r.actor))
            {
                return "the sender does not hold it";
            }

            var toggle = gun.GetComponent<ItemToggle>();
            // The toggle stores the photon view id of the player who last pulled the trigger; the
            // owner of that view must be the sender.
            var puller = toggle != null ? SemiFunc.PlayerAvatarGetFromPhotonID(togglePlayer(toggle)) : null;
            if (puller == null || puller.photonView == null || puller.photonView.OwnerActorNr != r.actor)
            {
                return "someone else pulled the trigger";
            }

            // A round may carry fewer bullets than the gun fires but not more, and numberOfBullets
            // below 1 counts as 1.
            if (r.n > Mathf.Max(1, gun.numberOfBullets))
            {
                return "too many bullets";
            }

            if (gun.gunMuzzle == null || (gun.gunMuzzle.position - r.origin).sqrMagnitude > MaxOriginError * MaxOriginError)
            {
                return "muzzle too far from our copy";
            }

            float maxDist = gun.gunRange + RangeSlack;
            float maxAngle = gun.gunRandomSpread * 0.5f + SpreadSlackDeg;
            for (int i = 0; i < r.n; i++)
            {
                // For example, a gunRange of 30 allows ends up to 31 m from the sent origin.
                var d = r.end[i] - r.origin;
                if (d.sqrMagnitude > maxDist * maxDist)
                {
                    return "hit out of range";
                }

                // Ends within 0.5 m of the origin (0.25 squared) skip the angle test.
                if (d.sqrMagnitude > 0.25f && Vector3.Angle(d, r.fwd) > maxAngle)
                {
                    return "hit outside the spread";
                }
            }

            return null;
        }

        // Bullet for bullet with the shooter: the next bullet's end is the shooter's end. A victim
        // point follows the victim's body in our copy, as long as it has not moved too far.
        internal static void HostBullet(ItemGun gun, ref Vector3 end, ref bool hit, ref bool surfaceHit)
        {
            var r = active;
            // With no armed round, or once all n bullets are used, the host's own values are left
            // unchanged.
            if (r == null || gun == null || activeIndex >= r.n)
            {
                return;
            }

            // Bullets are used in call order, so the host's bullet calls match the shooter's by
            // index.
            int i = activeIndex++;
            var point = r.end[i];
            if ((r.flags[i] & 4) != 0 && r.anchor[i] != 0)
            {
                var anchorView = PhotonView.Find(r.anchor[i]);
                if (anchorView != null)
                {
                    // The shooter's local point is projected through the victim's current
                    // transform. It is used only if it is finite and within 3 m of the sent world
                    // point; otherwise the sent point stands.
                    var moved = anchorView.transform.TransformPoint(r.local[i]);
                    if (Finite(moved) && (moved - point).sqrMagnitude <= MaxAnchorShift * MaxAnchorShift)
                    {
                        point = moved;
                    }
                }
            }

            if (!Finite(point))
            {
                return;
            }

            end = point;
            hit = true;
            // After the checks above, hit is always set to true. surfaceHit follows bit 2, so an
            // entry without a solid hit arrives as a hit with no surface.
            surfaceHit = (r.flags[i] & 2) != 0;
        }
    }
}
