/*
 * Builds the game once for all tests and gives each test helpers to act as any player in a
 * three-player room. World sets a fresh config path, loads the companion plug-ins, a menu patch
 * and then Plugin through BepInEx's Chainloader. It then creates the scene singletons, runs a
 * frame and records every object that exists as persistent. GameTest receives that World through
 * the "game" collection; Room, Play, Prop, Deliver and HostRead set up and drive a scene. Dispose
 * destroys everything not persistent and resets the networking, singletons and config toggles, so
 * each test starts from the World state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SelmeNia;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelmeNia.Tests
{
    // The game as it starts: the other plug-ins, then SelmeNia, through BepInEx's loader, and the
    // scene objects the game always has. Loaded once; every test shares it.
    public sealed class World
    {
        /// <summary>
        /// Objects that exist once construction is done; Dispose never destroys these.
        /// </summary>
        public readonly HashSet<GameObject> persistent;

        public World()
        {
            // A new temporary directory per run, set before any plug-in loads, so config files
            // from earlier runs do not carry over.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "selmenia-tests-" + Guid.NewGuid().ToString("N"));
            var manager = new GameObject("BepInEx_Manager");
            Chainloader.LoadPlugin(typeof(CartSpeedSyncPlugin), manager);
            Chainloader.LoadPlugin(typeof(RepoFidelityPlugin), manager);
            // Registers the menu prefix under its own Harmony id before Plugin loads, so Plugin
            // starts with that patch already in place.
            new Harmony("selfhostedphoton").Patch(AccessTools.Method(typeof(MenuPageRegions), "Start"),
                prefix: new HarmonyMethod(typeof(Self_Hosted_Photon.Patches.MenuPageRegionsPatch), "StartPrefix"));
            Chainloader.LoadPlugin(typeof(Plugin), manager);
            // Turns verbose logging on so that Logged can count the detailed lines.
            Plugin.VerboseLogging.Value = true;
            new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            new GameObject("GameDirector").AddComponent<GameDirector>();
            new GameObject("Player").AddComponent<PlayerController>();
            new GameObject("RoundDirector").AddComponent<RoundDirector>();
            new GameObject("DataDirector").AddComponent<DataDirector>();
            new GameObject("PlatformManager").AddComponent<Platforms.PlatformManager>();
            // One frame lets the new components start before the snapshot is taken.
            EngineLoop.Frame();
            persistent = new HashSet<GameObject>(EngineLoop.Objects);
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<World> { }

    [Collection("game")]
    public abstract class GameTest : IDisposable
    {
        protected readonly World world;
        /// <summary>
        /// Actor numbers 1, 2 and 3; host has actor number 1.
        /// </summary>
        protected readonly Player host = new Player(1), client = new Player(2), other = new Player(3);
        /// <summary>
        /// Filled by Room; Play indexes it, so calling Play before Room throws
        /// KeyNotFoundException.
        /// </summary>
        protected readonly Dictionary<Player, PhysGrabber> grabbers = new Dictionary<Player, PhysGrabber>();

        protected GameTest(World world)
        {
            this.world = world;
        }

        /// <summary>A room of three with an assisting host; this process plays the client.</summary>
        protected void Room(int hostLevel = 6)
        {
            PhotonNetwork.EnterRoom(host, client, other);
            foreach (var p in new[] { host, client, other }) grabbers[p] = Avatar(p);
            // A hostLevel of 0 or below leaves "rsync" unset, which builds a room whose host does
            // not assist.
            if (hostLevel > 0) host.CustomProperties["rsync"] = hostLevel;
            Play(client);
            Settle();
        }

        protected void Play(Player p)
        {
            // All three singletons are switched together so that any code reading one of them sees
            // the same player.
            PhotonNetwork.LocalPlayer = p;
            PhysGrabber.instance = grabbers[p];
            PlayerAvatar.instance = grabbers[p].playerAvatar;
        }

        /// <summary>Long enough for Host Assist's two-second property check.</summary>
        protected static void Settle() => EngineLoop.Run(2.1f);

        private PhysGrabber Avatar(Player p)
        {
            var go = new GameObject("avatar " + p.ActorNumber) { layer = LayerMask.NameToLayer("Player") };
            // Avatars sit at height 100 + 10 × actor (110, 120, 130), apart from each other and
            // far above props placed near the origin.
            go.transform.position = new Vector3(0f, 100f + p.ActorNumber * 10f, 0f);
            go.AddComponent<PhotonView>().OwnerActorNr = p.ActorNumber;
            go.AddComponent<SphereCollider>();
            var avatar = go.AddComponent<PlayerAvatar>();
            var pusher = new GameObject("pusher " + p.ActorNumber) { layer = go.layer }.AddComponent<PlayerPhysPusher>();
            pusher.gameObject.AddComponent<SphereCollider>();
            avatar.playerPhysPusher = pusher;
            avatar.localCamera = new GameObject("camera " + p.ActorNumber).AddComponent<Camera>();
            return go.AddComponent<PhysGrabber>();
        }

        /// <summary>A networked grabbable object; a client's copy is kinematic until it simulates it.</summary>
        protected static PhysGrabObject Prop(string name, Vector3 position)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
            go.transform.position = position;
            var rb = go.AddComponent<Rigidbody>();
            // With gravity off, a prop stays where it was placed while frames run.
            rb.useGravity = false;
            rb.isKinematic = true;
            go.AddComponent<PhotonView>();
            go.AddComponent<SphereCollider>();
            var pgo = go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhotonTransformView>();
            return pgo;
        }

        protected static PhotonView View(Component c) => c.GetComponent<PhotonView>();

        /// <summary>Plays <paramref name="to"/> for one frame and returns the events with that code it received.</summary>
        protected List<EventData> Deliver(Player to, byte code)
        {
            var got = new List<EventData>();
            Action<EventData> take = e => { if (e.Code == code) got.Add(e); };
            // The handler is attached for just this one frame and removed afterwards, so later
            // frames add nothing to the list.
            PhotonNetwork.NetworkingClient.EventReceived += take;
            Play(to);
            EngineLoop.Frame();
            PhotonNetwork.NetworkingClient.EventReceived -= take;
            return got;
        }

        /// <summary>The host's transform data for a view, as Photon hands it in.</summary>
        protected void HostRead(PhotonTransformView view, Vector3 pos, Vector3 vel, bool kinematic = true, bool sleeping = false)
        {
            // A reading stream in the order position, rotation, velocity, a zero vector,
            // kinematic, sleeping, sent as if from the host; rotation is always identity.
            view.OnPhotonSerializeView(new PhotonStream(false, new object[] { pos, Quaternion.identity, vel, Vector3.zero, kinematic, sleeping }),
                new PhotonMessageInfo(host, PhotonNetwork.ServerTimestamp, View(view)));
        }

        /// <summary>
        /// These helpers reach private members by name through Harmony's Traverse.
        /// </summary>
        protected static T Field<T>(object o, string name) => Traverse.Create(o).Field<T>(name).Value;
        protected static void SetField(object o, string name, object value) => Traverse.Create(o).Field(name).SetValue(value);
        protected static void Call(object o, string method, params object[] args) => Traverse.Create(o).Method(method, args).GetValue();

        /// <summary>
        /// Counts matching lines anywhere in the plugin's log; Dispose does not clear the log.
        /// </summary>
        protected static int Logged(string text) => Plugin.Log.Lines.Count(l => l.Contains(text));

        public void Dispose()
        {
            // Walks a copy of the object list, since objects are destroyed during the loop.
            foreach (var go in EngineLoop.Objects.ToArray())
                if (!world.persistent.Contains(go)) UnityEngine.Object.Destroy(go);
            PhotonNetwork.Disconnect();
            PhysGrabber.instance = null;
            PlayerAvatar.instance = null;
            // Restores toggles that a test may have turned off.
            Plugin.HostAssistEnabled.Value = true;
            Plugin.SimulateHinges.Value = true;
            // A final frame so that the destruction and disconnect take effect before the next
            // test.
            EngineLoop.Frame();
        }
    }

    // Other plug-ins that SelmeNia knows about, as they are loaded beside it.
    [BepInPlugin("samplecartdev.CartSpeedSync", "CartSpeedSync", "1.0.0")]
    public class CartSpeedSyncPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// An empty prefix on CartSteer puts a patch under this plug-in's Harmony id without
        /// changing how the cart steers.
        /// </summary>
        private void Awake() => new Harmony("samplecartdev.CartSpeedSync").Patch(AccessTools.Method(typeof(PhysGrabCart), "CartSteer"),
            prefix: new HarmonyMethod(typeof(CartSpeedSyncPlugin), nameof(SpeedUp)));

        private static void SpeedUp() { }
    }

    [BepInPlugin("repo.fidelity", "REPO Fidelity", "1.0.0")]
    public class RepoFidelityPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var update = AccessTools.Method(typeof(PhysGrabObjectGrabArea), "Update");
            var harmony = new Harmony("repo.fidelity");
            // Two prefixes on the same Update; because one returns false, the original Update is
            // skipped.
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(GrabAreaIdleSkipPatch), nameof(GrabAreaIdleSkipPatch.Prefix)));
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(GrabAreaSoundPatch), nameof(GrabAreaSoundPatch.Prefix)));
        }
    }

    public static class GrabAreaIdleSkipPatch
    {
        /// <summary>
        /// Returning false tells Harmony to skip the original method.
        /// </summary>
        public static bool Prefix() => false;
    }

    public static class GrabAreaSoundPatch
    {
        public static void Prefix() { }
    }
}

namespace Self_Hosted_Photon
{
    public static class ConfigManager
    {
        /// <summary>
        /// Bound on first access, in a file under Paths.ConfigPath, so it relies on World having
        /// set that path first; it defaults to true.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> Enabled { get; } =
            new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, "selfhosted.cfg"), true).Bind("General", "Enabled", true, "on");
    }
}

namespace Self_Hosted_Photon.Patches
{
    public static class MenuPageRegionsPatch
    {
        /// <summary>
        /// Counts calls to the prefix; returning true lets the original Start run each time.
        /// </summary>
        public static int ran;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool StartPrefix(MenuPageRegions __instance)
        {
            ran++;
            return true;
        }
    }
}
