// Stand-in for Photon PUN: view ids, RPCs delivered to the local peer by name with their
// arguments and sender, the master flag, and the network's part of a run as a client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient == this;
        public Player(int actor, string nick) { ActorNumber = actor; NickName = nick; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonMessageInfo(Player sender) { Sender = sender; }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; private set; } = new Player(1, "Host");
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => MasterClient == LocalPlayer;
        /// Every RPC this peer sent: view, method, target and arguments.
        public static readonly List<(PhotonView view, string method, RpcTarget target, object[] args)> Sent = new List<(PhotonView, string, RpcTarget, object[])>();

        static PhotonNetwork() { MasterClient = LocalPlayer; Engine.OnReset += () => { Sent.Clear(); MasterClient = LocalPlayer; }; }

        /// The network's part: makes another player the master (this peer a client), or this one again.
        public static void SetMasterClient(Player master) => MasterClient = master ?? LocalPlayer;
    }

    public class PhotonView : MonoBehaviour
    {
        private static int lastId;
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        [NonSerialized] private int viewId;
        public Player Owner;
        public int ViewID => viewId;

        private void Awake() { viewId = ++lastId; views[viewId] = this; }
        private void OnDestroy() => views.Remove(viewId);

        public static PhotonView Find(int id) => views.TryGetValue(id, out var v) && v ? v : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Sent.Add((this, methodName, target, parameters));
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (local) Deliver(methodName, PhotonNetwork.LocalPlayer, parameters);
        }

        /// Runs the [PunRPC] method of that name on this view's GameObject as if sent by the sender;
        /// arguments that do not fit the method throw, as a mismatched RPC fails in PUN.
        public void Deliver(string methodName, Player sender, params object[] parameters)
        {
            foreach (var c in gameObject.comps.OfType<MonoBehaviour>().ToList())
            {
                var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == methodName && x.GetCustomAttribute<PunRPC>() != null);
                if (m == null) continue;
                var ps = m.GetParameters();
                var args = new List<object>(parameters ?? new object[0]);
                if (ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) && args.Count == ps.Length - 1)
                    args.Add(new PhotonMessageInfo(sender));
                if (args.Count != ps.Length || ps.Where((p, i) => args[i] == null ? p.ParameterType.IsValueType : !p.ParameterType.IsInstanceOfType(args[i])).Any())
                    throw new ArgumentException($"RPC {methodName} does not take ({string.Join(", ", args.Select(a => a?.GetType().Name ?? "null"))})");
                m.Invoke(c, args.ToArray());
                return;
            }
            throw new MissingMethodException($"No [PunRPC] method {methodName} on {name}");
        }
    }
}
