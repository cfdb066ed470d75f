// Stand-in for the network library (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one local client, offline
// by default. The host builds a room through PhotonStandIn; what the plug-in sends (events, RPCs, properties) is
// printed, never delivered back; remote players' events are delivered with PhotonStandIn.Deliver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var value) ? value : null; set => base[key] = value; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == Photon.Pun.PhotonNetwork.MasterClient;
        public Player(int actor) { ActorNumber = actor; NickName = "Player " + actor; }
        /// <summary>
        /// Applies the change at once and raises no properties-updated callback; in the network
        /// library an online change comes back from the server and then reaches the callback
        /// targets.
        /// </summary>
        public bool SetCustomProperties(Hashtable properties)
        {
            Photon.Pun.PhotonStandIn.Merge(CustomProperties, properties, "props actor " + ActorNumber);
            return true;
        }
        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }

    public class Room
    {
        public string Name = "room";
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable properties)
        {
            Photon.Pun.PhotonStandIn.Merge(CustomProperties, properties, "roomprops");
            return true;
        }
    }
}

namespace Photon.Pun
{
    /// <summary>
    /// Only the first three targets of the library's RpcTarget, with the same values; its buffered
    /// and via-server targets are absent.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient }

    public static class PhotonNetwork
    {
        // Offline the local player is actor 1, as in the network library's offline room and as the host game lists it.
        static readonly Player offlinePlayer = new Player(1);
        static readonly List<object> callbacks = new List<object>();
        internal static Room room;
        internal static int localActor;

        static PhotonNetwork() { Engine.Resetting += () => { room = null; callbacks.Clear(); }; }

        public static Room CurrentRoom => room;
        public static bool InRoom => room != null;
        /// <summary>
        /// Only a getter that nothing shown sets, so it always reads false, even with no room; the
        /// library's OfflineMode can be set to start an offline room.
        /// </summary>
        public static bool OfflineMode { get; private set; }
        public static Player LocalPlayer => room != null && room.Players.TryGetValue(localActor, out var p) ? p : offlinePlayer;
        public static Player MasterClient => room != null && room.Players.TryGetValue(room.MasterClientId, out var p) ? p : null;
        public static bool IsMasterClient => room != null && room.MasterClientId == localActor;
        /// <summary>
        /// Counted from Time.unscaledTime here, not from the server clock that the library keeps in
        /// step across clients.
        /// </summary>
        public static int ServerTimestamp => (int)(Time.unscaledTime * 1000f);
        internal static object[] CallbackTargets => callbacks.ToArray();

        public static void AddCallbackTarget(object target) { if (!callbacks.Contains(target)) callbacks.Add(target); }
        public static void RemoveCallbackTarget(object target) => callbacks.Remove(target);
        /// <summary>
        /// Prints, then destroys locally with no ownership check; the library allows this only for
        /// the owner or the master client and removes the object for every client.
        /// </summary>
        public static void Destroy(GameObject target)
        {
            var view = target ? target.GetComponent<PhotonView>() : null;
            Engine.Print("network destroy " + (target ? target.name : "null") + " (view " + (view ? view.ViewID : 0) + ")");
            UnityEngine.Object.Destroy(target);
        }

        // Printed as `event CODE -> TARGETS: [payload...]`; nothing reaches the raiser.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var options = raiseEventOptions ?? new RaiseEventOptions();
            var targets = options.TargetActors != null ? "actors " + string.Join(",", options.TargetActors)
                : options.Receivers == ReceiverGroup.MasterClient ? "master" : options.Receivers == ReceiverGroup.All ? "all" : "others";
            var payload = eventContent is object[] items ? items : new[] { eventContent };
            Engine.Print("event " + eventCode + " -> " + targets + ": [" + string.Join(", ", payload.Select(PhotonStandIn.Format)) + "]");
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; }
        public Player Owner => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out var p) ? p : null;
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        // Printed as `rpc NAME -> TARGET (args)`; not run here.
        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            Engine.Print("rpc " + methodName + " -> " + target + " (" + string.Join(", ", (parameters ?? new object[0]).Select(PhotonStandIn.Format)) + ")");
    }

    // Stand-in control of the network for the host and the tests.
    public static class PhotonStandIn
    {
        public static void Offline() => PhotonNetwork.room = null;
        public static void Host(int players) => Make(players, 1);
        public static void Join(int players) => Make(players, 2);

        static void Make(int players, int local)
        {
            PhotonNetwork.room = new Room { MasterClientId = 1 };
            PhotonNetwork.localActor = local;
            for (int actor = 1; actor <= Math.Max(players, local); actor++) PhotonNetwork.room.Players[actor] = new Player(actor);
        }

        public static void Arrive(int actor)
        {
            var room = PhotonNetwork.room;
            if (room != null && !room.Players.ContainsKey(actor)) room.Players[actor] = new Player(actor);
        }

        // The master leaving hands the room to the lowest remaining actor; the local player leaving goes offline.
        public static void Depart(int actor)
        {
            var room = PhotonNetwork.room;
            if (room == null || !room.Players.Remove(actor)) return;
            if (actor == PhotonNetwork.localActor) { Offline(); return; }
            if (actor == room.MasterClientId) room.MasterClientId = room.Players.Keys.Min();
        }

        public static Player Player(int actor) =>
            PhotonNetwork.room != null && PhotonNetwork.room.Players.TryGetValue(actor, out var p) ? p : null;

        public static void Deliver(int sender, byte code, object content)
        {
            foreach (var target in PhotonNetwork.CallbackTargets)
                (target as IOnEventCallback)?.OnEvent(new EventData { Code = code, CustomData = content, Sender = sender });
        }

        // Merges (a null value removes the key) and prints `LABEL: key=value, ...`.
        internal static void Merge(Hashtable into, Hashtable update, string label)
        {
            foreach (var entry in update)
                if (entry.Value == null) into.Remove(entry.Key); else into[entry.Key] = entry.Value;
            Engine.Print(label + ": " + string.Join(", ", update.Select(e => Format(e.Key) + "=" + Format(e.Value))));
        }

        // Payload and property values: numbers invariant, arrays as comma lists, Vector3 as (x, y, z).
        public static string Format(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case Vector3 v: return "(" + Format(v.x) + ", " + Format(v.y) + ", " + Format(v.z) + ")";
                case object[] items: return "[" + string.Join(", ", items.Select(Format)) + "]";
                case System.Collections.IEnumerable list: return string.Join(",", list.Cast<object>().Select(Format));
                case IFormattable n: return n.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }
}
