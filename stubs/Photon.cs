// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one in-process
// room, written from the plug-in's calls. Not Photon. EnterRoom, LocalPlayer and MasterClient let a
// test or the example pick the players and the side this process plays; RaiseEvent and RPC queue
// messages for the players they target, and PhotonHandler hands the local player's queue on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws, because the base Dictionary indexer is used, whereas Photon's
    /// Hashtable returns null.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectedToMasterServer, Joined, Disconnected }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        internal readonly Queue<EventData> inbox = new Queue<EventData>();
        public int ActorNumber { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == Photon.Pun.PhotonNetwork.MasterClient;

        public bool SetCustomProperties(Hashtable props)
        {
            // Values are stored at once, and a null value is kept, whereas Photon removes a key
            // that is set to null.
            foreach (var kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class Room
    {
        internal readonly List<Player> players = new List<Player>();
        public int PlayerCount => players.Count;
    }

    public class LoadBalancingPeer
    {
        public int DisconnectTimeout = 10000;
    }

    public class LoadBalancingClient
    {
        public ClientState State = ClientState.PeerCreated;
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public event Action<EventData> EventReceived;
        internal void Receive(EventData ev) => EventReceived?.Invoke(ev);
    }

    public class AppSettings
    {
        public string FixedRegion;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public class ServerSettings
    {
        public static string BestRegionSummaryInPreferences;
        public AppSettings AppSettings = new AppSettings();
        public static void ResetBestRegionCodeInPreferences() => BestRegionSummaryInPreferences = null;
    }

    public static class PhotonNetwork
    {
        // Code of the queued RPCs, which are handed to their view rather than to EventReceived.
        private const byte RpcCode = 200;
        private static Room room;
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        public static bool InRoom => room != null;
        public static Room CurrentRoom => room;
        public static bool IsMasterClient => InRoom && LocalPlayer == MasterClient;
        /// <summary>
        /// Taken from this process's unscaled clock, not from a server clock shared by all clients
        /// as in PUN.
        /// </summary>
        public static int ServerTimestamp => (int)Math.Round(Time.unscaledTime * 1000.0);
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static float MinimalTimeScaleToDispatchInFixedUpdate = -1f;

        // The first player is local and master.
        public static void EnterRoom(params Player[] players)
        {
            room = new Room();
            room.players.AddRange(players);
            LocalPlayer = MasterClient = players[0];
            NetworkingClient.State = ClientState.Joined;
        }

        public static void Disconnect()
        {
            room = null;
            NetworkingClient.State = ClientState.Disconnected;
        }

        public static bool ConnectUsingSettings()
        {
            // Reports the master-server connection at once, whereas PUN connects asynchronously
            // and moves State through its steps.
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var to = raiseEventOptions != null ? raiseEventOptions.Receivers : ReceiverGroup.Others;
            foreach (var p in room.players)
            {
                if (to == ReceiverGroup.Others && p == LocalPlayer || to == ReceiverGroup.MasterClient && p != MasterClient) continue;
                p.inbox.Enqueue(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            }
            return true;
        }

        // The others' copies are queued first, then the local player's copy runs at once.
        internal static void Rpc(PhotonView view, string method, RpcTarget target, object[] args)
        {
            // Outside a room the call still runs locally for every target, while PUN neither sends
            // nor runs an RPC there.
            bool local = !InRoom || target == RpcTarget.All || target == RpcTarget.MasterClient && IsMasterClient;
            foreach (var p in InRoom ? room.players : new List<Player>())
            {
                if (p == LocalPlayer || target == RpcTarget.MasterClient && p != MasterClient) continue;
                p.inbox.Enqueue(new EventData
                {
                    Code = RpcCode, CustomData = new object[] { view.ViewID, method, args, ServerTimestamp }, Sender = LocalPlayer.ActorNumber,
                });
            }
            if (local) view.Invoke(method, args, new PhotonMessageInfo(LocalPlayer, ServerTimestamp, view));
        }

        internal static void Dispatch()
        {
            if (!InRoom || LocalPlayer == null) return;
            while (LocalPlayer.inbox.Count > 0)
            {
                var ev = LocalPlayer.inbox.Dequeue();
                if (ev.Code != RpcCode)
                {
                    NetworkingClient.Receive(ev);
                    continue;
                }
                var d = (object[])ev.CustomData;
                var view = PhotonView.Find((int)d[0]);
                var sender = room.players.FirstOrDefault(p => p.ActorNumber == ev.Sender);
                // An RPC whose view ID has no PhotonView is dropped without a message, where PUN
                // logs a warning.
                if (view != null) view.Invoke((string)d[1], (object[])d[2], new PhotonMessageInfo(sender, (int)d[3], view));
            }
        }
    }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly int SentServerTimestamp;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTimestamp = timestamp;
            photonView = view;
        }
    }

    public class PhotonStream
    {
        private readonly List<object> data;
        private int read;
        public bool IsWriting { get; }

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            data = new List<object>(incomingData ?? new object[0]);
        }

        public void SendNext(object obj) => data.Add(obj);
        public object ReceiveNext() => data[read++];
    }

    public class PhotonView : MonoBehaviour
    {
        private static int lastId = 1000;
        public int ViewID;
        public int OwnerActorNr;

        private void Awake()
        {
            if (ViewID == 0) ViewID = ++lastId;
        }

        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.Rpc(this, methodName, target, parameters);

        // Runs the named method on the first behaviour of this object that has it, with the
        // message info last when the method takes one.
        internal void Invoke(string method, object[] args, PhotonMessageInfo info)
        {
            // PUN calls the method on every component of the object that has it and requires the
            // PunRPC attribute, while this stub takes any method of that name and stops at the
            // first component that has one.
            foreach (var mb in GetComponents())
            {
                var m = mb.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                if (m == null) continue;
                var ps = m.GetParameters();
                var call = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo)
                    ? args.Concat(new object[] { info }).ToArray() : args;
                m.Invoke(mb, call);
                return;
            }
        }

        private MonoBehaviour[] GetComponents() => GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.gameObject == gameObject).ToArray();
    }

    public class PhotonHandler : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }

        private void FixedUpdate()
        {
            if (Time.timeScale > PhotonNetwork.MinimalTimeScaleToDispatchInFixedUpdate) PhotonNetwork.Dispatch();
        }

        private void LateUpdate()
        {
            if (Time.timeScale <= PhotonNetwork.MinimalTimeScaleToDispatchInFixedUpdate) PhotonNetwork.Dispatch();
        }
    }

    // Writes the received state to the body and transform; the game's smoothing between reads is
    // not reproduced, so Update does nothing of its own.
    public class PhotonTransformView : MonoBehaviour
    {
        public Vector3 receivedPosition;
        public Quaternion receivedRotation = Quaternion.identity;

        private void Awake()
        {
            receivedPosition = transform.position;
            receivedRotation = transform.rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            var body = GetComponent<Rigidbody>();
            if (stream.IsWriting)
            {
                stream.SendNext(transform.position);
                stream.SendNext(transform.rotation);
                stream.SendNext(body != null ? body.velocity : Vector3.zero);
                stream.SendNext(body != null ? body.angularVelocity : Vector3.zero);
                stream.SendNext(body != null && body.isKinematic);
                stream.SendNext(body != null && body.IsSleeping());
                return;
            }
            receivedPosition = (Vector3)stream.ReceiveNext();
            receivedRotation = (Quaternion)stream.ReceiveNext();
            var velocity = (Vector3)stream.ReceiveNext();
            var angularVelocity = (Vector3)stream.ReceiveNext();
            bool kinematic = (bool)stream.ReceiveNext();
            bool sleeping = (bool)stream.ReceiveNext();
            if (body != null)
            {
                body.isKinematic = kinematic;
                body.linearVelocity = velocity;
                body.angularVelocity = angularVelocity;
                if (sleeping) body.Sleep();
                else body.WakeUp();
                body.position = receivedPosition;
                body.rotation = receivedRotation;
            }
            transform.position = receivedPosition;
            transform.rotation = receivedRotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }
    }
}
