// Stand-in for Photon (PUN, Realtime and the ExitGames Hashtable), not a Photon server: the client
// and its room live in this process. PhotonHost does the server's and the other clients' part;
// property writes and room changes call the registered MonoBehaviourPunCallbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // As Photon's, a missing key reads as null rather than throwing.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { TryGetValue(key, out object value); return value; }
            set { base[key] = value; }
        }

        // Writes the changes in; a null value removes its key.
        internal void Merge(Hashtable changes)
        {
            foreach (KeyValuePair<object, object> kv in changes)
                if (kv.Value == null) Remove(kv.Key);
                else base[kv.Key] = kv.Value;
        }

        // Compare-and-set: every expected key must hold the expected value.
        internal bool Holds(Hashtable expected)
        {
            if (expected != null)
                foreach (KeyValuePair<object, object> kv in expected)
                    if (!Equals(this[kv.Key], kv.Value)) return false;
            return true;
        }
    }

    // The connection to the server: its clock offset sits with the peer's inner state.
    public class PhotonPeer
    {
        internal readonly PeerBase peerBase = new PeerBase();
    }

    internal class PeerBase
    {
        internal int serverTimeOffset = 0;
    }
}

namespace Photon.Realtime
{
    public class LoadBalancingPeer : PhotonPeer { }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        // Why the last connection ended.
        public DisconnectCause DisconnectedCause { get; internal set; }
    }

    public enum ClientState
    {
        PeerCreated,
        Joined,
        Disconnected,
        ConnectedToMasterServer,
        JoinedLobby,
        ConnectingToNameServer,
        DisconnectingFromMasterServer,
        Joining
    }

    public class WebFlags { }

    public enum DisconnectCause { None, DisconnectByClientLogic, DisconnectByServerLogic, ClientTimeout, ServerTimeout, Exception }

    public class RegionHandler { }

    public class FriendInfo { }

    // The callbacks a registered target takes, as Photon groups them.
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public static class ActorProperties
    {
        public const byte PlayerName = 255;
    }

    public class Player
    {
        private string nickName;
        internal Room room;

        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            this.nickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        // The id the player signed in to Photon with, as the server reports it.
        public string UserId { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;

        // The name rides the actor's properties, so a change reaches the room as one.
        public string NickName
        {
            get => nickName;
            set
            {
                if (nickName == value) return;
                nickName = value;
                if (room != null) Photon.Pun.PhotonNetwork.Dispatch<IInRoomCallbacks>(cb => cb.OnPlayerPropertiesUpdate(this, new Hashtable { { ActorProperties.PlayerName, value } }));
            }
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || !CustomProperties.Holds(expectedValues)) return false;
            CustomProperties.Merge(propertiesToSet);
            if (room != null) Photon.Pun.PhotonNetwork.Dispatch<IInRoomCallbacks>(cb => cb.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }

        public override string ToString() => "#" + ActorNumber + " '" + nickName + "'";
    }

    public class Room : RoomInfo
    {
        public Room(string name) { Name = name; }

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }
        // The highest actor number given out here: the server never gives one twice.
        internal int lastActor;

        public Player GetPlayer(int id, bool findMaster = false) => Players.TryGetValue(findMaster && id <= 0 ? MasterClientId : id, out Player p) ? p : null;

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || !CustomProperties.Holds(expectedProperties)) return false;
            CustomProperties.Merge(propertiesToSet);
            Photon.Pun.PhotonNetwork.Dispatch<IInRoomCallbacks>(cb => cb.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }

        internal void Add(Player p)
        {
            Players[p.ActorNumber] = p;
            p.room = this;
            lastActor = Math.Max(lastActor, p.ActorNumber);
        }
    }

    // A room as the server lists it; 0 players at most means no limit.
    public class RoomInfo
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        public byte MaxPlayers { get; internal set; }
    }

    public class RoomOptions
    {
        public byte MaxPlayers;
        public bool IsOpen = true;
        public bool IsVisible = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
    }

    public enum LobbyType { Default, SqlLobby, AsyncRandomLobby }

    public class TypedLobby
    {
        public string Name;
        public LobbyType Type;

        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
    }
}

namespace Photon.Pun
{
    // The RPC names the project registers, which RPCs may send as a short index.
    public class ServerSettings
    {
        public List<string> RpcList = new List<string>();
    }

    public enum RpcTarget
    {
        All,
        Others
    }

    // A component that knows the view on its object.
    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour, IInRoomCallbacks, IConnectionCallbacks, IMatchmakingCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnRegionListReceived(RegionHandler regionHandler) { }
        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public virtual void OnCustomAuthenticationFailed(string debugMessage) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewId;

        public int ViewID
        {
            get => viewId;
            set
            {
                PhotonNetwork.views.Remove(viewId);
                viewId = value;
                if (value != 0) PhotonNetwork.views[value] = this;
            }
        }

        // Null for a room object, which the master client controls.
        public Player Owner { get; set; }
        public int OwnerActorNr => Owner != null ? Owner.ActorNumber : 0;
        // Nothing here changes hands: the owner controls the view and created it.
        public int ControllerActorNr => Owner != null ? Owner.ActorNumber : PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.MasterClientId : 0;
        public int CreatorActorNr => OwnerActorNr;

        public bool IsMine => PhotonNetwork.OfflineMode || (Owner == null ? PhotonNetwork.IsMasterClient : Owner.IsLocal);

        // The named method runs on this view's components when this client is among the targets;
        // the other clients are not in this process, so what goes to them is kept in PhotonHost.Sent.
        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, target, null, false, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, RpcTarget.All, targetPlayer, false, parameters);

        private void OnDestroy()
        {
            if (PhotonNetwork.views.TryGetValue(viewId, out PhotonView v) && v == (object)this) PhotonNetwork.views.Remove(viewId);
        }
    }

    public static class PhotonNetwork
    {
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static readonly List<object> callbackTargets = new List<object>();

        public static bool OfflineMode { get; set; }
        // The region the client is connected to; the host side sets it.
        public static string CloudRegion { get; set; }
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; } = new Player(-1, "", true);
        public static bool IsMasterClient => OfflineMode || (InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);
        public static ClientState NetworkClientState { get; internal set; } = ClientState.PeerCreated;
        public static bool IsConnectedAndReady => NetworkClientState != ClientState.PeerCreated && NetworkClientState != ClientState.Disconnected;

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        // The stand-in's server clock: the engine's game time in milliseconds.
        public static int ServerTimestamp => (int)(Time.time * 1000f);
        // The round trip to the server, as the host side sets it.
        public static int Ping { get; set; }
        public static int GetPing() => Ping;
        public static int SendRate { get; set; } = 30;
        public static int SerializationRate { get; set; } = 10;
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player[] PlayerListOthers => InRoom ? CurrentRoom.Players.Values.Where(p => !p.IsLocal).ToArray() : new Player[0];
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];
        // The last RPC this client sent, as it went out.
        public static Hashtable rpcEvent;

        // Every RPC a view sends goes out here: it is stamped, kept for the others, and run here
        // when this client is among its targets.
        public static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, bool encrypt, params object[] parameters)
        {
            rpcEvent = RpcEvent(view.ViewID, methodName, parameters);
            if (player == null || !player.IsLocal)
                PhotonHost.Sent.Add(new PhotonHost.SentRpc { View = view.ViewID, Method = methodName, To = player != null ? player.ActorNumber : 0, Args = parameters });
            if (player != null ? player.IsLocal : target != RpcTarget.Others) ExecuteRpc(rpcEvent, LocalPlayer);
        }

        // An RPC as it travels: key 0 the view, 2 the server timestamp, 3 the method, 4 its arguments.
        internal static Hashtable RpcEvent(int viewId, string method, object[] args) =>
            new Hashtable { { (byte)0, viewId }, { (byte)2, ServerTimestamp }, { (byte)3, method }, { (byte)4, args ?? new object[0] } };

        // Runs an arriving RPC on its view's components; a method whose last parameter is a
        // PhotonMessageInfo gets the sender, and missing optional arguments take their defaults.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            PhotonView view = GetPhotonView((int)rpcData[(byte)0]);
            if (view == null) return;
            var args = (object[])rpcData[(byte)4];
            foreach (MonoBehaviour mb in view.GetComponents<MonoBehaviour>())
            {
                var m = mb.GetType().GetMethod((string)rpcData[(byte)3], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m == null) continue;
                var ps = m.GetParameters();
                var call = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    call[i] = ps[i].ParameterType == typeof(PhotonMessageInfo)
                        ? new PhotonMessageInfo { Sender = sender, SentServerTimestamp = (int)rpcData[(byte)2], photonView = view }
                        : i < args.Length ? args[i] : ps[i].DefaultValue;
                m.Invoke(mb, call);
            }
        }

        public static PhotonView GetPhotonView(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);

        public static void AddCallbackTarget(object target)
        {
            if (!callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            foreach (Player p in CurrentRoom.Players.Values) p.room = null;
            // The server keeps a room while anyone is in it.
            CurrentRoom.Players.Remove(LocalPlayer.ActorNumber);
            if (CurrentRoom.PlayerCount == 0) PhotonHost.Rooms.Remove(CurrentRoom.Name);
            CurrentRoom = null;
            NetworkClientState = ClientState.ConnectedToMasterServer;
            Dispatch<IMatchmakingCallbacks>(cb => cb.OnLeftRoom());
            return true;
        }

        // The master's request that a client leave; the target's client carries it out, which
        // here is the other client leaving the room.
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!InRoom || !IsMasterClient || kickPlayer == null || kickPlayer.IsLocal || !CurrentRoom.Players.ContainsKey(kickPlayer.ActorNumber)) return false;
            PhotonHost.RemovePlayer(kickPlayer);
            return true;
        }

        // The connection: a disconnect lands at once; a connect, and a room join on the master
        // server, are answered by the server on the next frame, as PhotonHandler delivers them.
        public static bool IsConnected => OfflineMode || IsConnectedAndReady;

        public static void Disconnect() => PhotonHost.DropConnection(DisconnectCause.DisconnectByClientLogic);

        public static bool ConnectToRegion(string region)
        {
            if (string.IsNullOrEmpty(region) || IsConnectedAndReady) return false;
            NetworkClientState = ClientState.ConnectingToNameServer;
            PhotonHandler.NextFrame(() =>
            {
                if (NetworkClientState != ClientState.ConnectingToNameServer) return;
                CloudRegion = region;
                NetworkClientState = ClientState.ConnectedToMasterServer;
                NetworkingClient.DisconnectedCause = DisconnectCause.None;
                Dispatch<IConnectionCallbacks>(cb => cb.OnConnected());
                Dispatch<IConnectionCallbacks>(cb => cb.OnConnectedToMaster());
            });
            return true;
        }

        // Joins the room of that name that the server keeps, or creates it with the options and
        // this client as its master.
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            if (NetworkClientState != ClientState.ConnectedToMasterServer && NetworkClientState != ClientState.JoinedLobby) return false;
            NetworkClientState = ClientState.Joining;
            PhotonHandler.NextFrame(() =>
            {
                if (NetworkClientState != ClientState.Joining) return;
                if (PhotonHost.Rooms.TryGetValue(roomName, out Room room))
                {
                    if (room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers)
                    {
                        NetworkClientState = ClientState.ConnectedToMasterServer;
                        Dispatch<IMatchmakingCallbacks>(cb => cb.OnJoinRoomFailed(32765, "Game full"));
                        return;
                    }
                    PhotonHost.Join(room, room.lastActor + 1);
                    return;
                }
                room = new Room(roomName) { MaxPlayers = roomOptions != null ? roomOptions.MaxPlayers : (byte)0, MasterClientId = 1 };
                if (roomOptions?.CustomRoomProperties != null) room.CustomProperties.Merge(roomOptions.CustomRoomProperties);
                PhotonHost.Join(room, 1, () => Dispatch<IMatchmakingCallbacks>(cb => cb.OnCreatedRoom()));
            });
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || masterClientPlayer == null || CurrentRoom.GetPlayer(masterClientPlayer.ActorNumber) != masterClientPlayer) return false;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            Dispatch<IInRoomCallbacks>(cb => cb.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        // Calls each registered target that takes this group of callbacks.
        internal static void Dispatch<T>(Action<T> call) where T : class
        {
            foreach (object target in callbackTargets.ToArray())
                if (target is T cb && !(target is UnityEngine.Object o && o == null)) call(cb);
        }
    }

    // The values a serialized view writes, in order, or reads back in the same order.
    public class PhotonStream
    {
        private readonly List<object> values = new List<object>();
        private int read;

        public PhotonStream(bool write) => IsWriting = write;

        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public int Count => values.Count;

        public void SendNext(object obj) => values.Add(obj);
        public object ReceiveNext() => values[read++];
    }

    // A bullet's position, sent by its owner and read by the others; each read is kept as a
    // package with the velocity since the previous read over the server-time gap.
    public class SyncProjectile : MonoBehaviourPun
    {
        public bool active = true;
        public List<ProjectileSyncPackage> syncPackages = new List<ProjectileSyncPackage>();
        int _lastStamp;
        bool _hasStamp;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting) { stream.SendNext((Vector2)transform.position); return; }
            Vector2 pos = (Vector2)stream.ReceiveNext();
            float td = _hasStamp ? unchecked(info.SentServerTimestamp - _lastStamp) / 1000f : 0f;
            Vector2 vel = td > 0f ? (pos - (Vector2)transform.position) / td : Vector2.zero;
            syncPackages.Add(new ProjectileSyncPackage { pos = pos, vel = vel, timeDelta = td });
            if (syncPackages.Count > 8) syncPackages.RemoveAt(0);
            _lastStamp = info.SentServerTimestamp;
            _hasStamp = true;
            transform.position = pos;
        }
    }

    public class ProjectileSyncPackage
    {
        public Vector2 pos;
        public Vector2 vel;
        public float timeDelta;
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public int SentServerTimestamp;
        public PhotonView photonView;
    }

    // Photon's own behaviour in the scene: what the server answers to this client arrives here on
    // the frame after it was asked.
    internal class PhotonHandler : MonoBehaviour
    {
        private static PhotonHandler instance;
        private readonly List<KeyValuePair<int, Action>> due = new List<KeyValuePair<int, Action>>();

        internal static void NextFrame(Action answer)
        {
            if (instance == null) instance = new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            instance.due.Add(new KeyValuePair<int, Action>(Time.frameCount, answer));
        }

        private void Update()
        {
            foreach (KeyValuePair<int, Action> kv in due.ToArray())
                if (kv.Key < Time.frameCount)
                {
                    due.Remove(kv);
                    kv.Value();
                }
        }
    }

    // The server's and the other clients' side, which the example host and the tests drive.
    public static class PhotonHost
    {
        // The rooms the server keeps, by name: a room lives while anyone is in it.
        public static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();

        // The connection ends for the cause given (a client's Disconnect, or the network); a
        // room it was in is left first.
        public static void DropConnection(DisconnectCause cause)
        {
            if (!PhotonNetwork.IsConnectedAndReady) return;
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.NetworkClientState = ClientState.Disconnected;
            PhotonNetwork.NetworkingClient.DisconnectedCause = cause;
            PhotonNetwork.Dispatch<IConnectionCallbacks>(cb => cb.OnDisconnected(cause));
        }

        // The local client enters a room as the actor given; the players already there see it
        // in their room again.
        internal static void Join(Room room, int localActor, Action created = null)
        {
            PhotonNetwork.LocalPlayer.ActorNumber = localActor;
            room.Add(PhotonNetwork.LocalPlayer);
            foreach (Player p in room.Players.Values) p.room = room;
            Rooms[room.Name] = room;
            PhotonNetwork.CurrentRoom = room;
            PhotonNetwork.NetworkClientState = ClientState.Joined;
            created?.Invoke();
            PhotonNetwork.Dispatch<IMatchmakingCallbacks>(cb => cb.OnJoinedRoom());
        }

        // An RPC that left this client for the others (To 0) or for one actor.
        public class SentRpc
        {
            public int View;
            public string Method;
            public int To;
            public object[] Args;
        }

        public static readonly List<SentRpc> Sent = new List<SentRpc>();

        // Another client's RPC arriving on a view, stamped now.
        public static void Deliver(Player sender, int viewId, string method, params object[] args) =>
            PhotonNetwork.ExecuteRpc(PhotonNetwork.RpcEvent(viewId, method, args), sender);

        // The local client joins (or creates) a room and is its master client.
        public static Room EnterRoom(string name, Hashtable roomProperties = null, int localActor = 1)
        {
            if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
            var room = new Room(name) { MasterClientId = localActor };
            if (roomProperties != null) room.CustomProperties.Merge(roomProperties);
            Join(room, localActor);
            return room;
        }

        public static Player AddRemotePlayer(int actorNumber, string nickName, Hashtable properties = null) =>
            AddRemotePlayer(PhotonNetwork.CurrentRoom.Name, actorNumber, nickName, properties);

        // Another client joins or creates the room of that name (the first one in is its master);
        // this client sees it only when that room is its own.
        public static Player AddRemotePlayer(string roomName, int actorNumber, string nickName, Hashtable properties = null)
        {
            var p = new Player(actorNumber, nickName, false);
            if (properties != null) p.CustomProperties.Merge(properties);
            if (!Rooms.TryGetValue(roomName, out Room room)) Rooms[roomName] = room = new Room(roomName) { MasterClientId = actorNumber };
            room.Add(p);
            if (room == PhotonNetwork.CurrentRoom) PhotonNetwork.Dispatch<IInRoomCallbacks>(cb => cb.OnPlayerEnteredRoom(p));
            return p;
        }

        // A departing master hands the room to the lowest remaining actor, as the server does,
        // and the room hears of the new master before the leave.
        public static void RemovePlayer(Player p)
        {
            Room room = PhotonNetwork.CurrentRoom;
            room.Players.Remove(p.ActorNumber);
            p.room = null;
            if (room.MasterClientId == p.ActorNumber)
            {
                foreach (int actor in room.Players.Keys)
                    if (room.MasterClientId == p.ActorNumber || actor < room.MasterClientId) room.MasterClientId = actor;
                Player master = room.GetPlayer(room.MasterClientId);
                if (master != null) PhotonNetwork.Dispatch<IInRoomCallbacks>(cb => cb.OnMasterClientSwitched(master));
            }
            PhotonNetwork.Dispatch<IInRoomCallbacks>(cb => cb.OnPlayerLeftRoom(p));
        }
    }
}
