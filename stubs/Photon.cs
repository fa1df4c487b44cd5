// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): offline, or a hosted game where this process is the
// master client. RPCs to All and MasterClient run here at once; Others reach nobody in this one-process world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName; public int ActorNumber; public bool IsMasterClient;
        public override string ToString() => NickName;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }
    [AttributeUsage(AttributeTargets.Method)] public class PunRPC : Attribute { }
    public struct PhotonMessageInfo { public Player Sender; }

    public static class PhotonNetwork
    {
        public static bool OfflineMode = true;
        public static Player LocalPlayer = new() { NickName = "Host", ActorNumber = 1, IsMasterClient = true };
        public static bool IsMasterClient => true;
    }

    public class PhotonView : MonoBehaviour
    {
        static int nextId = 1;
        static readonly Dictionary<int, PhotonView> views = new();
        readonly int id = nextId++;
        public Player Owner;
        public int ViewID => id;
        public PhotonView() { views[id] = this; }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v ? v : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered)
            {
                Console.WriteLine($"[Photon] RPC {methodName} to Others: no other client here");
                return;
            }
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer };
            foreach (var c in gameObject.GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == methodName && x.IsDefined(typeof(PunRPC)));
                // A name with no [PunRPC] method on any component is silently skipped here, where
                // PUN logs an error.
                if (m == null) continue;
                var ps = m.GetParameters();
                var args = ps.Length > 0 && ps[^1].ParameterType == typeof(PhotonMessageInfo) ? parameters.Append(info).ToArray() : parameters;
                m.Invoke(c, args);
            }
        }
    }
}
