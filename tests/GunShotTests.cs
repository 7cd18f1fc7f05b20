/*
 * Tests how a gun shot is split between shooter and host. The shooter fires at once with its own
 * raycast and sends its round on event 189. The host places its bullets where the shooter aimed,
 * or refuses the round and uses its own raycast. Gun builds a prop with toggle, battery, muzzle
 * and bullet prefab. Victim gives a sphere target on the Enemy layer 10 units ahead. Bullets
 * collects spawned bullet positions and destroys the bullets, so each call sees only new shots.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace SelmeNia.Tests
{
    public class GunShotTests : GameTest
    {
        public GunShotTests(World world) : base(world) { }

        internal static ItemGun Gun(Vector3 pos, int bullets, float spread)
        {
            var go = Prop("gun", pos).gameObject;
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemBattery>();
            var gun = go.AddComponent<ItemGun>();
            gun.numberOfBullets = bullets;
            gun.gunRandomSpread = spread;
            gun.gunMuzzle = new GameObject("muzzle").transform;
            gun.gunMuzzle.SetParent(go.transform);
            // The muzzle sits 0.6 units forward, so shots along +z head toward the victim at z =
            // 10.
            gun.gunMuzzle.position = pos + new Vector3(0f, 0f, 0.6f);
            gun.bulletPrefab = new GameObject("Bullet");
            return gun;
        }

        private static GameObject Victim()
        {
            var go = new GameObject("victim") { layer = LayerMask.NameToLayer("Enemy") };
            go.transform.position = new Vector3(0f, 0f, 10f);
            // With radius 1.5 at z = 10, every hit lies within 1.5 units of the centre, which the
            // first test checks against 1.51.
            go.AddComponent<SphereCollider>().radius = 1.5f;
            go.AddComponent<PhotonView>();
            return go;
        }

        private static Vector3[] Bullets()
        {
            // Unity names instantiated copies after their prefab with a (Clone) suffix.
            var all = EngineLoop.Objects.Where(o => o.name == "Bullet(Clone)").ToArray();
            foreach (var b in all) Object.Destroy(b);
            return all.Select(b => b.transform.position).ToArray();
        }

        /// <summary>
        /// A player's grabber view id is the photon id a toggle credits.
        /// </summary>
        private int Me(Player p) => View(grabbers[p]).ViewID;

        [Fact]
        public void ShooterFiresAtOnceAndTheHostPlacesItsBulletsThere()
        {
            Room();
            var gun = Gun(Vector3.zero, 3, 10f);
            var victim = Victim();
            var toggle = gun.GetComponent<ItemToggle>();
            grabbers[client].Grab(gun.GetComponent<PhysGrabObject>());
            EngineLoop.Run(0.1f);
            // With spread 10 and three bullets, every hit must still land on the sphere.
            toggle.ToggleItem(true, Me(client));
            var shot = Bullets();
            Assert.Equal(3, shot.Length);
            Assert.All(shot, p => Assert.True(Vector3.Distance(p, victim.transform.position) < 1.51f));

            // The host's copy: the victim moved, the toggle arrives with the round.
            toggle.toggleState = false;
            victim.transform.position += new Vector3(1f, 0f, 0f);
            Play(host);
            EngineLoop.Run(0.1f);
            var placed = Bullets();
            // Each placed bullet equals a shooter hit moved by the victim's one-unit shift, so the
            // hits follow the object they struck rather than fixed world points.
            Assert.Equal(shot.Select(p => p + new Vector3(1f, 0f, 0f)), placed);
            Assert.Equal(1, Logged("[shot] hosting: 3 bullet(s) placed where the shooter (actor 2) aimed"));

            // The host's shot and bullets come back and are skipped once each.
            Play(client);
            EngineLoop.Frame();
            Assert.Empty(Bullets());

            // Next pull: the host dry-fires, so nothing of ours is left to skip.
            EngineLoop.Run(0.6f);
            // The client fires three bullets on its own copy at once; the host then answers with a
            // dry fire instead.
            toggle.ToggleItem(false, Me(client));
            Assert.Equal(3, Bullets().Length);
            Play(host);
            View(gun).RPC("DryFireRPC", RpcTarget.Others);
            Play(client);
            EngineLoop.Frame();
            Assert.Equal(1, Logged("[shot] gun: the host dry-fired instead of shooting"));
            // After the dry fire no echo is left, so ConsumeShootEcho returns false.
            Assert.False(GunShots.ConsumeShootEcho(gun));
        }

        [Fact]
        public void HostRefusesBadRoundsAndUsesItsOwnRaycast()
        {
            Room();
            var gun = Gun(Vector3.zero, 3, 0f);
            Victim();
            var pgo = gun.GetComponent<PhysGrabObject>();
            grabbers[client].Grab(pgo);
            EngineLoop.Run(0.1f);
            // With zero spread and the victim's near face at z = 10 - 1.5 = 8.5, a straight shot
            // from the origin hits here.
            var good = new Vector3(0f, 0f, 8.5f);
            // Each case breaks one check: 4 bullets for a gun that fires 3, a muzzle 5 units off,
            // a hit 52 units out, a hit 1 unit sideways with no spread allowed, credit moved to
            // another player, 1.1 seconds of delay, and a released gun.
            var cases = new (string reason, int n, Vector3 origin, Vector3 end, System.Action before)[]
            {
                ("too many bullets", 4, Vector3.zero, good, null),
                ("muzzle too far from our copy", 1, new Vector3(5f, 0f, 0f), new Vector3(5f, 0f, 8.5f), null),
                ("hit out of range", 1, Vector3.zero, new Vector3(0f, 0f, 52f), null),
                ("hit outside the spread", 1, Vector3.zero, new Vector3(1f, 0f, 8.5f), null),
                ("someone else pulled the trigger", 1, Vector3.zero, good, () => SetField(gun.GetComponent<ItemToggle>(), "playerTogglePhotonID", Me(other))),
                ("too old", 1, Vector3.zero, good, () => EngineLoop.Run(1.1f)),
                ("the sender does not hold it", 1, Vector3.zero, good, () => grabbers[client].Release()),
            };
            foreach (var c in cases)
            {
                Play(client);
                // meta holds the gun's view id, the bullet count and two ints per bullet; vecs
                // holds origin and direction, then six floats per bullet, so n = 1 gives 4 ints
                // and 12 floats.
                var meta = new int[2 + 2 * c.n];
                var vecs = new float[6 + 6 * c.n];
                meta[0] = View(gun).ViewID;
                meta[1] = c.n;
                Put(vecs, 0, c.origin);
                Put(vecs, 3, Vector3.forward);
                for (int i = 0; i < c.n; i++)
                {
                    meta[2 + 2 * i] = 3;
                    // Bullet i ends 0.1·i units above the case's end point, e.g. (0, 0.1, 8.5) for
                    // the second.
                    Put(vecs, 6 + 6 * i, c.end + new Vector3(0f, 0.1f * i, 0f));
                }
                PhotonNetwork.RaiseEvent(189, new object[] { meta, vecs }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                // The round is delivered before ShootRPC, so the host has it when the shot comes.
                Deliver(host, 189);
                // The credit is reset to the client for every case because one case changes it;
                // each case's own setup runs after this.
                SetField(gun.GetComponent<ItemToggle>(), "playerTogglePhotonID", Me(client));
                c.before?.Invoke();
                // Clears bullets left by the previous case.
                Bullets();
                gun.ShootRPC(new PhotonMessageInfo(host, PhotonNetwork.ServerTimestamp, View(gun)));
                Assert.Equal(1, Logged($"shooter's result refused ({c.reason}) — using our own raycast"));
                // Whatever the reason, the fallback raycast puts every bullet on the straight-line
                // hit point.
                Assert.All(Bullets(), p => Assert.True(Vector3.Distance(good, p) < 1e-3f));
            }
        }

        private static void Put(float[] data, int at, Vector3 v)
        {
            data[at] = v.x;
            data[at + 1] = v.y;
            data[at + 2] = v.z;
        }
    }
}
