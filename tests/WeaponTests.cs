/*
 * Checks that a client runs weapon logic only for the weapon it holds, and defers to the host's
 * copy for the rest. Each test builds a room with Room, spawns guns or melee props, grabs one with
 * the client's grabber and runs the engine loop. It then reads private weapon state through Field
 * to compare the held weapon with a loose one.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SelmeNia.Tests
{
    public class WeaponTests : GameTest
    {
        public WeaponTests(World world) : base(world) { }

        [Fact]
        public void ClientDrivesTheWeaponItHoldsAndNoOther()
        {
            Room();
            var held = GunShotTests.Gun(Vector3.zero, 1, 0f);
            var loose = GunShotTests.Gun(new Vector3(5f, 0f, 0f), 1, 0f);
            // The loose gun is grabbed first and the held one second; the asserts below expect
            // only the last grab to count as holding.
            grabbers[client].Grab(loose.GetComponent<PhysGrabObject>());
            EngineLoop.Run(0.1f);
            grabbers[client].Grab(held.GetComponent<PhysGrabObject>());
            EngineLoop.Run(0.1f);
            Assert.Same(held.GetComponent<Rigidbody>(), SimManager.HeldWeaponBody(held));
            Assert.Null(SimManager.HeldWeaponBody(loose));
            // Gives the loose gun a known aim target so the assert below can show that nothing
            // here recomputed it.
            SetField(loose, "aimTarget", Vector3.zero);
            foreach (var gun in new[] { held, loose }) gun.ShootRPC(default);
            EngineLoop.Run(0.6f);
            // After 0.6 s the held gun has finished its shot, but the loose gun stays in Shooting
            // because this client does not drive it.
            Assert.Equal(ItemGun.State.Idle, Field<ItemGun.State>(held, "stateCurrent"));
            Assert.Equal(ItemGun.State.Shooting, Field<ItemGun.State>(loose, "stateCurrent"));
            Assert.Equal(new Vector3(0f, 0f, 50.6f), Field<Vector3>(held, "aimTarget"));
            Assert.Equal(Vector3.zero, Field<Vector3>(loose, "aimTarget"));

            // The host, and a game alone, drive every weapon.
            Play(host);
            // A single frame as host is enough for the loose gun to leave Shooting.
            EngineLoop.Frame();
            Assert.Equal(ItemGun.State.Idle, Field<ItemGun.State>(loose, "stateCurrent"));
            // With no connection the game is alone, so the loose gun's shot is also played out
            // locally.
            PhotonNetwork.Disconnect();
            loose.ShootRPC(default);
            EngineLoop.Run(0.6f);
            Assert.Equal(ItemGun.State.Idle, Field<ItemGun.State>(loose, "stateCurrent"));
        }

        [Fact]
        public void ScrollSwingStartsHereOnceAndTheHostsCopyIsSkipped()
        {
            Room();
            var melee = Prop("sword", Vector3.zero).gameObject.AddComponent<ItemMelee>();
            var loose = Prop("axe", new Vector3(5f, 0f, 0f)).gameObject.AddComponent<ItemMelee>();
            grabbers[client].Grab(melee.GetComponent<PhysGrabObject>());
            var camera = grabbers[client].playerAvatar.localCamera.transform;
            // Turning the camera 90° about up makes camera.right (0, 0, -1), so the swing axis can
            // be told apart from the world's right.
            camera.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            EngineLoop.Run(0.1f);

            melee.ScrollRotateLogic(1f);
            Assert.Equal(1, Field<int>(melee, "swingDirection"));
            Assert.Equal(camera.right, Field<Vector3>(melee, "swingRight"));
            EngineLoop.Run(0.05f);
            // About 0.05 s after the swing starts, the body spins at 20 rad/s about the camera's
            // right axis.
            Assert.Equal(camera.right * 20f, melee.GetComponent<Rigidbody>().angularVelocity);
            melee.ScrollRotateLogic(-1f);
            Assert.Equal(-1, Field<int>(melee, "swingDirection"));
            // The axe is not held, so scrolling it leaves its swing direction at 0.
            loose.ScrollRotateLogic(1f);
            Assert.Equal(0, Field<int>(loose, "swingDirection"));

            Play(host);
            // The host's copy of a swing start arrives at the client, and the assert below expects
            // the client to keep its own -1.
            View(melee).RPC("ScrollSwingStartRPC", RpcTarget.Others, Vector3.right, 1);
            Play(client);
            EngineLoop.Frame();
            Assert.Equal(-1, Field<int>(melee, "swingDirection"));
        }

        [Fact]
        public void HostShotsPushTheHeldGunBack()
        {
            Room();
            var held = GunShotTests.Gun(Vector3.zero, 1, 0f);
            var loose = GunShotTests.Gun(new Vector3(5f, 0f, 0f), 1, 0f);
            // Makes the loose gun non-kinematic so that its zero velocity below means it was not
            // pushed, rather than that it could not move.
            loose.GetComponent<Rigidbody>().isKinematic = false;
            grabbers[client].Grab(held.GetComponent<PhysGrabObject>());
            EngineLoop.Run(0.1f);
            foreach (var gun in new[] { held, loose })
                gun.ShootRPC(new PhotonMessageInfo(host, PhotonNetwork.ServerTimestamp, View(gun)));
            // Only the held gun recoils, moving one unit per second along -z.
            Assert.Equal(new Vector3(0f, 0f, -1f), held.GetComponent<Rigidbody>().velocity);
            Assert.Equal(Vector3.zero, loose.GetComponent<Rigidbody>().velocity);
        }
    }
}
