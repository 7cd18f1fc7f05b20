/*
 * Tests how the client filters incoming host reads. A read of an object we simulate keeps our pose
 * and motion, while other objects take the host's pose and velocity and turn kinematic. It also
 * covers doors that our own player pushes, which swing locally for a limited time, and close
 * impulses we predict. The rest checks a drone that follows the object we hold, mass and gravity
 * overrides mirrored on event 190 until they expire, and semi-affects that are tracked once and
 * pause streaming.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using Xunit;

namespace SelmeNia.Tests
{
    public class SimManagerTests : GameTest
    {
        public SimManagerTests(World world) : base(world) { }

        /// <summary>
        /// A host pose 9 units ahead moving back at 3 units per second, unlike any local value, so
        /// an applied read is easy to spot.
        /// </summary>
        private static readonly Vector3 hostPos = new Vector3(0f, 0f, 9f), hostVel = new Vector3(0f, 0f, -3f);

        [Fact]
        public void HostReadsLeaveWhatWeSimulateAndWriteTheRest()
        {
            Room();
            var held = Prop("held", Vector3.zero);
            var idle = Prop("idle", new Vector3(3f, 0f, 0f));
            grabbers[client].Grab(held);
            EngineLoop.Run(0.1f);
            held.rb.velocity = new Vector3(1f, 0f, 0f);
            var pos = held.rb.position;
            // Both reads carry the same host pose: the held prop must be left as is and the idle
            // one overwritten.
            HostRead(held.GetComponent<PhotonTransformView>(), hostPos, hostVel);
            HostRead(idle.GetComponent<PhotonTransformView>(), hostPos, hostVel);
            Assert.Equal(pos, held.rb.position);
            Assert.Equal(new Vector3(1f, 0f, 0f), held.rb.velocity);
            Assert.False(held.rb.isKinematic);
            Assert.Equal(hostPos, idle.rb.position);
            Assert.Equal(hostVel, idle.rb.velocity);
            Assert.True(idle.rb.isKinematic);

            // Released and still in its tail: the host's pose applies, our motion stays.
            grabbers[client].Release();
            EngineLoop.Run(0.05f);
            // In the release tail the host's position is taken, but our velocity stays and the
            // sleeping flag is not applied.
            HostRead(held.GetComponent<PhotonTransformView>(), hostPos, hostVel, sleeping: true);
            Assert.Equal(hostPos, held.rb.position);
            Assert.Equal(new Vector3(1f, 0f, 0f), held.rb.velocity);
            Assert.False(held.rb.IsSleeping());

            // A read that throws leaves no filter armed.
            Assert.ThrowsAny<Exception>(() => held.GetComponent<PhotonTransformView>().OnPhotonSerializeView(
                new PhotonStream(false, new object[] { hostPos }), new PhotonMessageInfo(host, PhotonNetwork.ServerTimestamp, View(held))));
            Assert.Null(SimManager.activeRead);
        }

        [Fact]
        public void PushedDoorsSwingHereForTheirWindowAndImpulsesArePredicted()
        {
            Room();
            var door = Door();
            Assert.NotNull(door.joint);
            // With SimulateHinges off a new door gets no joint; the setting is turned back on for
            // the rest of the test.
            Plugin.SimulateHinges.Value = false;
            Assert.Null(Door().joint);
            Plugin.SimulateHinges.Value = true;

            var view = door.GetComponent<PhotonTransformView>();
            var rb = door.GetComponent<Rigidbody>();
            // A push from another player's collider does not let us simulate the door: the host's
            // zero velocity replaces ours.
            Call(door, "OnCollisionStay", new Collision(grabbers[other].GetComponent<Collider>()));
            rb.velocity = new Vector3(2f, 0f, 0f);
            HostRead(view, Vector3.zero, Vector3.zero);
            Assert.Equal(Vector3.zero, rb.velocity);

            // A push from our own phys pusher does: our 2 units per second survive the read, until
            // 0.6 seconds later the window has closed.
            Call(door, "OnCollisionStay", new Collision(grabbers[client].playerAvatar.playerPhysPusher.GetComponent<Collider>()));
            rb.velocity = new Vector3(2f, 0f, 0f);
            HostRead(view, Vector3.zero, Vector3.zero);
            Assert.Equal(new Vector3(2f, 0f, 0f), rb.velocity);
            EngineLoop.Run(0.6f);
            HostRead(view, Vector3.zero, Vector3.zero);
            Assert.Equal(Vector3.zero, rb.velocity);

            // An unpredicted close is only logged. After our own CloseImpulse, host reads leave
            // our motion alone until the host's close arrives and uses up the prediction.
            door.CloseImpulseRPC();
            Assert.Equal(1, Logged("the host closed it — we had not predicted it"));
            door.CloseImpulse();
            rb.velocity = new Vector3(2f, 0f, 0f);
            HostRead(view, Vector3.zero, Vector3.zero);
            Assert.Equal(new Vector3(2f, 0f, 0f), rb.velocity);
            door.CloseImpulseRPC();
            Assert.Equal(1, Logged("the host closed it — as we predicted"));
            HostRead(view, Vector3.zero, Vector3.zero);
            Assert.Equal(Vector3.zero, rb.velocity);

            // A door we held and let go takes the host's pose again when pushed.
            grabbers[client].Grab(door.GetComponent<PhysGrabObject>());
            EngineLoop.Run(0.1f);
            grabbers[client].Release();
            EngineLoop.Run(0.1f);
            Call(door, "OnCollisionStay", new Collision(grabbers[client].GetComponent<Collider>()));
            HostRead(view, hostPos, Vector3.zero);
            Assert.Equal(hostPos, rb.position);
        }

        /// <summary>
        /// Places a door 20 units ahead, with its hinge joint added before PhysGrabHinge.
        /// </summary>
        private static PhysGrabHinge Door()
        {
            var pgo = Prop("door", new Vector3(0f, 0f, 20f));
            pgo.gameObject.AddComponent<HingeJoint>();
            return pgo.gameObject.AddComponent<PhysGrabHinge>();
        }

        [Fact]
        public void ADroneStaysWithTheObjectWeHold()
        {
            Room();
            var held = Prop("held", Vector3.zero);
            var drone = Prop("drone", Vector3.zero).gameObject.AddComponent<ItemDrone>();
            drone.attachedPhysGrabObject = held;
            grabbers[client].Grab(held);
            EngineLoop.Run(0.1f);
            // Our copy moves to x = 1, turned 90° about y, and the host's drone sits 0.5 along z
            // from the host's pose. Turned with us, that offset becomes (0.5, 0, 0), so the drone
            // must end at (1.5, 0, 0).
            held.rb.position = new Vector3(1f, 0f, 0f);
            held.rb.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            HostRead(held.GetComponent<PhotonTransformView>(), hostPos, Vector3.zero);
            HostRead(drone.GetComponent<PhotonTransformView>(), hostPos + new Vector3(0f, 0f, 0.5f), Vector3.zero);
            EngineLoop.Frame();
            Assert.True(Vector3.Distance(new Vector3(1.5f, 0f, 0f), drone.transform.position) < 1e-4f);
            Assert.True(Quaternion.Angle(held.rb.rotation, drone.transform.rotation) < 0.1f);
        }

        [Fact]
        public void HostOverridesAreMirroredAndRestored()
        {
            Room();
            var crate = Prop("crate", Vector3.zero);
            crate.rb.useGravity = true;
            Play(host);
            EngineLoop.Frame();
            // The host overrides mass 5 and zero gravity for 0.5 seconds; the client's values are
            // then reset, so the delivered event visibly sets them.
            crate.OverrideMass(5f, 0.5f);
            crate.OverrideZeroGravity(0.5f);
            EngineLoop.Run(0.2f);
            crate.rb.mass = 1f;
            crate.rb.useGravity = true;
            Deliver(client, 190);
            Assert.Equal(5f, crate.rb.mass);
            Assert.False(crate.rb.useGravity);

            // Not from the master, or malformed: ignored.
            crate.rb.mass = 2f;
            Play(other);
            // This event comes from a non-master; the next one has one float fewer. Both arrive,
            // and mass stays 2.
            PhotonNetwork.RaiseEvent(190, new object[] { new[] { View(crate).ViewID }, new byte[] { 1 }, new[] { 9f, 0f, 0f } },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            Play(host);
            PhotonNetwork.RaiseEvent(190, new object[] { new[] { View(crate).ViewID }, new byte[] { 1 }, new[] { 9f, 0f } },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            Assert.Equal(2, Deliver(client, 190).Count);
            Assert.Equal(2f, crate.rb.mass);

            Play(host);
            // After 0.6 seconds the 0.5-second overrides have run out, and the next event restores
            // mass 1 and gravity.
            EngineLoop.Run(0.6f);
            crate.rb.mass = 5f;
            Deliver(client, 190);
            Assert.Equal(1f, crate.rb.mass);
            Assert.True(crate.rb.useGravity);
        }

        [Fact]
        public void AffectsAreTrackedOnceAndKeepTheirTargetWithTheHost()
        {
            Room();
            var crate = Prop("crate", Vector3.zero);
            var affect = new GameObject("affect").AddComponent<SemiAffect>();
            // Calling both setups on one affect must still list it once.
            affect.Setup(crate);
            affect.SetupSingleplayer(crate);
            Assert.Single(SimManager.semiAffects, affect);
            grabbers[client].Grab(crate);
            EngineLoop.Run(0.2f);
            // While the held crate has a tracked affect, nothing is streamed to the host on event
            // 188.
            Assert.Empty(Deliver(host, 188));

            affect.enabled = false;
            Play(client);
            EngineLoop.Run(0.1f);
            // Disabling the affect drops it from the list, and streaming resumes.
            Assert.DoesNotContain(affect, SimManager.semiAffects);
            Assert.NotEmpty(Deliver(host, 188));
            Play(host);
            // On the host, Setup does not track the affect.
            new GameObject("affect").AddComponent<SemiAffect>().Setup(crate);
            Assert.Empty(SimManager.semiAffects);
        }
    }
}
