/*
 * Tests the host-assist stream in both directions. The client publishes its level in the rsync
 * player property and turns features on from the host's level. While holding an object and after
 * releasing it, the client streams poses on event 188, with a flags byte as the seventh entry. The
 * host follows that stream and ignores collisions with the holder. It lands on a final pose and
 * drops streams that are aborted or that belong to host-driven traps. Observe hand-builds one such
 * event: view id, server timestamp, position, rotation, two zero vectors and the flags.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using Xunit;

namespace SelmeNia.Tests
{
    public class HostAssistTests : GameTest
    {
        public HostAssistTests(World world) : base(world) { }

        [Fact]
        public void HandshakePublishesOurLevelAndFollowsTheHosts()
        {
            // The host starts at level 0, so assist stays off until the host's property is raised
            // below.
            Room(hostLevel: 0);
            Assert.Equal(6, client.CustomProperties["rsync"]);
            Assert.False(HostAssist.Active);
            // Levels 4, 5 and 6 all turn assist on; shots need 5 and host mirroring needs 6.
            foreach (var (level, shots, mirror) in new[] { (4, false, false), (5, true, false), (6, true, true) })
            {
                host.CustomProperties["rsync"] = level;
                Settle();
                Assert.True(HostAssist.Active);
                Assert.Equal(shots, HostAssist.ShotsActive);
                Assert.Equal(mirror, HostAssist.HostMirrors);
            }
            Plugin.HostAssistEnabled.Value = false;
            Settle();
            // Turning the config off publishes 0 and turns assist off again.
            Assert.Equal(0, client.CustomProperties["rsync"]);
            Assert.False(HostAssist.Active);
        }

        [Fact]
        public void ClientStreamsHeldThenReleasedThenFinalOrAbortsWhenTaken()
        {
            Room();
            var crate = Prop("crate", Vector3.zero);
            grabbers[client].Grab(crate);
            EngineLoop.Run(0.2f);
            Assert.False(crate.rb.isKinematic);
            crate.rb.velocity = new Vector3(1f, 0f, 0f);
            EngineLoop.Run(0.2f);
            grabbers[client].Release();
            EngineLoop.Run(0.1f);
            crate.rb.Sleep();
            EngineLoop.Run(0.1f);
            // The flags byte is entry 6 of each delivered event's data.
            var flags = Deliver(host, 188).Select(e => (byte)((object[])e.CustomData)[6]).ToList();
            Assert.True(flags.Count > 8);
            int released = flags.IndexOf(HostAssist.Released);
            // The stream opens with more than five Held entries and no other flag before the first
            // Released.
            Assert.True(released > 5 && flags.Take(released).All(f => f == HostAssist.Held));
            // Sleeping at rest makes the last event Final combined with Sleeping.
            Assert.Equal(HostAssist.Final | HostAssist.Sleeping, flags.Last());
            // Every event between the release and the final one is Released.
            Assert.All(flags.Skip(released).SkipLast(1), f => Assert.Equal(HostAssist.Released, f));

            // Let go while moving, then another player takes it.
            Play(client);
            grabbers[client].Grab(crate);
            EngineLoop.Run(0.1f);
            crate.rb.velocity = new Vector3(1f, 0f, 0f);
            grabbers[client].Release();
            EngineLoop.Run(0.1f);
            // Another player's grab during the tail ends the client's stream with exactly one
            // Abort.
            grabbers[other].Grab(crate);
            EngineLoop.Run(0.1f);
            flags = Deliver(host, 188).Select(e => (byte)((object[])e.CustomData)[6]).ToList();
            Assert.Equal(HostAssist.Abort, flags.Last());
            Assert.Single(flags, f => f == HostAssist.Abort);

            // Still moving when the tail runs out.
            Play(client);
            grabbers[other].Release();
            grabbers[client].Grab(crate);
            EngineLoop.Run(0.1f);
            crate.rb.velocity = new Vector3(1f, 0f, 0f);
            grabbers[client].Release();
            // Running just past Tail while the crate still moves ends with Abort, after more than
            // 60 Released events.
            EngineLoop.Run(HostAssist.Tail + 0.1f);
            flags = Deliver(host, 188).Select(e => (byte)((object[])e.CustomData)[6]).ToList();
            Assert.Equal(HostAssist.Abort, flags.Last());
            Assert.True(flags.Count(f => f == HostAssist.Released) > 60);
        }

        [Fact]
        public void HostFollowsTheStreamIgnoresTheHolderAndLandsOnTheFinalPose()
        {
            Room();
            var crate = Prop("crate", Vector3.zero);
            var detector = crate.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
            var solid = crate.GetComponent<Collider>();
            var holderBody = grabbers[client].GetComponent<Collider>();
            grabbers[client].Grab(crate);
            EngineLoop.Run(0.1f);
            crate.rb.velocity = new Vector3(2f, 0f, 0f);
            EngineLoop.Run(0.3f);
            var streamed = crate.rb.position;
            Deliver(host, 188);

            // The host's copy lags behind: it is steered toward the stream, clear of the holder.
            crate.rb.position = Vector3.zero;
            crate.rb.velocity = Vector3.zero;
            EngineLoop.Run(0.1f);
            Assert.True(crate.rb.velocity.x > 2f);
            // The impact detector scores against the command it was told.
            Assert.Equal(crate.rb.velocity, Field<Vector3>(detector, "previousVelocityRaw"));
            Assert.True(Physics.GetIgnoreCollision(solid, holderBody));
            Assert.True(Physics.GetIgnoreCollision(solid, grabbers[client].playerAvatar.playerPhysPusher.GetComponent<Collider>()));

            Play(client);
            // The client's copy is put back at the streamed pose before release, so the final pose
            // is sent from there.
            crate.rb.position = streamed;
            grabbers[client].Release();
            crate.rb.Sleep();
            EngineLoop.Run(0.1f);
            var final = crate.rb.position;
            Deliver(host, 188);
            // The host's copy is moved half a unit off and set moving; after 1.2 seconds it must
            // sit exactly on the final pose, asleep, with the holder's collisions restored.
            crate.rb.position = final + new Vector3(0.5f, 0f, 0f);
            crate.rb.velocity = new Vector3(1f, 0f, 0f);
            EngineLoop.Run(1.2f);
            Assert.Equal(final, crate.rb.position);
            Assert.True(crate.rb.IsSleeping());
            Assert.False(Physics.GetIgnoreCollision(solid, holderBody));

            // A final pose whose release was lost on the way lands all the same.
            Play(client);
            // Only a Final event is sent, with no Released before it.
            Observe(crate, final + Vector3.right, HostAssist.Final);
            Deliver(host, 188);
            EngineLoop.Run(1.2f);
            Assert.Equal(final + Vector3.right, crate.rb.position);
        }

        [Fact]
        public void HostDropsAbortsFollowsANewSenderAndLeavesHostDrivenObjects()
        {
            Room();
            var crate = Prop("crate", Vector3.zero);
            var trap = Prop("boulder", new Vector3(5f, 0f, 0f));
            // The boulder carries a Trap subclass: a trap stays host-driven, so its velocity stays
            // zero though the stream points it along +x.
            trap.gameObject.AddComponent<BoulderTrap>();
            foreach (var p in new[] { crate, trap })
            {
                p.rb.isKinematic = false;
                // Grab entries are added directly, so both props count as held by the client
                // without running a grab.
                p.playerGrabbing.Add(grabbers[client]);
            }
            Observe(crate, new Vector3(1f, 0f, 0f), HostAssist.Held);
            Observe(trap, new Vector3(6f, 0f, 0f), HostAssist.Held);
            Deliver(host, 188);
            EngineLoop.Run(0.1f);
            Assert.True(crate.rb.velocity.x > 1f);
            Assert.Equal(Vector3.zero, trap.rb.velocity);

            // Another player now holds the crate and streams it: the first holder gets its collisions back.
            crate.playerGrabbing.Clear();
            crate.playerGrabbing.Add(grabbers[other]);
            Play(other);
            Observe(crate, new Vector3(-1f, 0f, 0f), HostAssist.Held);
            Deliver(host, 188);
            EngineLoop.Run(0.1f);
            var solid = crate.GetComponent<Collider>();
            Assert.False(Physics.GetIgnoreCollision(solid, grabbers[client].GetComponent<Collider>()));
            Assert.True(Physics.GetIgnoreCollision(solid, grabbers[other].GetComponent<Collider>()));
            Assert.True(crate.rb.velocity.x < 0f);

            // An abort from someone else is ignored; the holder's own ends the following.
            Play(client);
            Observe(crate, Vector3.zero, HostAssist.Abort);
            Deliver(host, 188);
            Assert.True(Physics.GetIgnoreCollision(solid, grabbers[other].GetComponent<Collider>()));
            Play(other);
            Observe(crate, Vector3.zero, HostAssist.Abort);
            Deliver(host, 188);
            Assert.False(Physics.GetIgnoreCollision(solid, grabbers[other].GetComponent<Collider>()));
            // With following ended, a zeroed velocity stays zero over the next tenth of a second.
            crate.rb.velocity = Vector3.zero;
            EngineLoop.Run(0.1f);
            Assert.Equal(Vector3.zero, crate.rb.velocity);
        }

        private static void Observe(PhysGrabObject pgo, Vector3 pos, byte flags) =>
            PhotonNetwork.RaiseEvent(188, new object[] { View(pgo).ViewID, PhotonNetwork.ServerTimestamp, pos, Quaternion.identity, Vector3.zero, Vector3.zero, flags },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    public class BoulderTrap : Trap { }
}
