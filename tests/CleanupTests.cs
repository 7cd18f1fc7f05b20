/*
 * Checks how dead objects are cleaned up and logged. A prop the game destroys is logged with its
 * position and cause. A dead crate or hinge that a leftover grab entry keeps alive is logged, and
 * then removed. A second test checks that upgrade logs say which player a toggle credits, by
 * switching the credited photon id between the local player's grabber view id and another
 * player's.
 */
using UnityEngine;
using Xunit;

namespace SelmeNia.Tests
{
    public class CleanupTests : GameTest
    {
        public CleanupTests(World world) : base(world) { }

        [Fact]
        public void HostLogsDestroyedObjectsAndClearsWhatKeepsDeadOnesAlive()
        {
            Room();
            Play(host);
            // A prop placed far below the level and destroyed by the game is expected to be logged
            // once as having fallen out.
            Prop("vase", new Vector3(0f, -60f, 0f)).DestroyPhysGrabObject();
            Assert.Equal(1, Logged("[gone] vase: the game destroyed it at (0.0, -60.0, 0.0), speed 0.0 — it fell out of the level via "));

            var crate = Prop("crate", Vector3.zero);
            // The client's entry is put straight into the list rather than through Grab, so it is
            // the leftover entry once the crate dies; the other player's grab is real and is
            // released below.
            crate.playerGrabbing.Add(grabbers[client]);
            grabbers[other].Grab(crate);
            crate.gameObject.AddComponent<PhysGrabObjectImpactDetector>().DestroyObject(true, false);
            EngineLoop.Frame();
            Assert.Equal(1, Logged("[gone] crate is dead but was held up by 1 stale grab entry (actor 2 (grabbing: False, holds: nothing))"));
            // The crate survives the frame while the other player still grabs it, and is gone one
            // frame after that release.
            Assert.False(crate == null);
            grabbers[other].Release();
            EngineLoop.Frame();
            Assert.True(crate == null);

            var door = Prop("door", Vector3.zero).gameObject.AddComponent<PhysGrabHinge>();
            door.GetComponent<PhysGrabObject>().playerGrabbing.Add(grabbers[client]);
            SetField(door, "dead", true);
            // The dead door must outlive 0.7 seconds and be gone by 0.9, so its leftover entry is
            // removed in between.
            EngineLoop.Run(0.7f);
            Assert.False(door == null);
            EngineLoop.Run(0.2f);
            Assert.True(door == null);
            Assert.Equal(1, Logged("[gone] door: told to be destroyed"));
            Assert.Equal(1, Logged("grab entries: 1 (actor 2 (grabbing: False, holds: nothing)) — removing it now"));
        }

        [Fact]
        public void UpgradeLogsSayWhomAToggleCredits()
        {
            Room();
            var item = Prop("upgrade", Vector3.zero).gameObject;
            var toggle = item.AddComponent<ItemToggle>();
            var upgrade = item.AddComponent<ItemUpgrade>();
            int me = View(grabbers[client]).ViewID, them = View(grabbers[other]).ViewID;
            toggle.ToggleItem(true, me);
            Assert.Equal(1, Logged($"[upgrade] THIS CLIENT is firing toggle=True on upgrade, crediting photon id {me} — held by us: no, simulated here: no, streamed: no, grabbers: 0"));
            upgrade.PlayerUpgrade();
            Assert.Equal(1, Logged($"[upgrade] upgrade applying to THIS PLAYER (us) (credited id {me}, we are {me})"));
            // Overwriting the private credited id makes the next upgrade go to the other player.
            SetField(toggle, "playerTogglePhotonID", them);
            upgrade.PlayerUpgrade();
            Assert.Equal(1, Logged($"[upgrade] upgrade applying to another player (credited id {them}, we are {me})"));
        }
    }
}
