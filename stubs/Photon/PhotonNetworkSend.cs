// Stand-in for Photon PUN: what PhotonNetwork sends (RaiseEvent, RPC, Instantiate, Destroy), delivered in process and recorded for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        static readonly List<SentRpc> s_BufferedRpcs = new List<SentRpc>();
        static readonly Dictionary<(Type, string), MethodInfo[]> s_RpcMethods = new Dictionary<(Type, string), MethodInfo[]>();

        /// <summary>Host: every event this client sent, in order.</summary>
        public static readonly List<SentEvent> HostSentEvents = new List<SentEvent>();

        /// <summary>Host: every RPC this client sent to remote players, in order.</summary>
        public static readonly List<SentRpc> HostSentRpcs = new List<SentRpc>();

        static IEnumerable<Player> RemoteActive => s_Room == null ? Enumerable.Empty<Player>() : s_Room.Active.Where(p => !p.IsLocal);

        static void Record(byte code, object data, int[] targets, RaiseEventOptions options, SendOptions sendOptions) =>
            HostSentEvents.Add(new SentEvent
            {
                Code = code, Data = data, TargetActors = targets, Options = options, SendOptions = sendOptions,
                SenderActor = s_Local.ActorNumber
            });

        // ---- events ----

        /// <summary>
        /// Sends an event: recorded with its remote receivers, and delivered at once to this client's handlers when the
        /// local player is a receiver (Receivers All, MasterClient while master, or listed in TargetActors).
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var options = raiseEventOptions ?? RaiseEventOptions.Default;
            if (s_Room == null)
            {
                if (!s_Offline) { Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room"); return false; }
                bool toSelf = options.TargetActors != null ? options.TargetActors.Contains(LocalActorForObjects) : options.Receivers != ReceiverGroup.Others;
                if (toSelf) Deliver(eventCode, eventContent, s_Local.ActorNumber);
                return true;
            }
            int local = s_Local.ActorNumber;
            int[] targets;
            bool self;
            if (options.TargetActors != null)
            {
                targets = options.TargetActors.Where(a => a != local && s_Room.GetPlayer(a) is Player p && !p.IsInactive).Distinct().ToArray();
                self = options.TargetActors.Contains(local);
            }
            else if (options.Receivers == ReceiverGroup.MasterClient)
            {
                self = s_Room.MasterClientId == local;
                targets = self ? new int[0] : new[] { s_Room.MasterClientId };
            }
            else
            {
                targets = RemoteActive.Select(p => p.ActorNumber).OrderBy(a => a).ToArray();
                self = options.Receivers == ReceiverGroup.All;
            }
            Record(eventCode, eventContent, targets, options, sendOptions);
            // The local copy reaches this client's event handlers synchronously, before RaiseEvent
            // returns. In PUN, an event that includes the sender is sent back by the server, and
            // it is dispatched on a later network update.
            if (self) Deliver(eventCode, eventContent, local);
            return true;
        }

        static void Deliver(byte code, object content, int sender) =>
            DispatchEvent(new EventData { Code = code, CustomData = content, Sender = sender });

        // ---- RPC ----

        internal static void SendRpc(PhotonView view, string methodName, RpcTarget? target, Player targetPlayer, object[] parameters)
        {
            parameters ??= new object[0];
            if (!view) return;
            if (view.ViewID == 0)
            {
                Debug.LogError("Illegal view ID:0 method: " + methodName + " GO:" + view.gameObject.name);
                return;
            }
            if (target == null && targetPlayer == null)
            {
                Debug.LogError("RPC " + methodName + " has no target player.");
                return;
            }
            if (s_Room == null)
            {
                if (!s_Offline)
                {
                    Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + methodName + "\" is not executed.");
                    return;
                }
                bool runs = targetPlayer != null ? targetPlayer.IsLocal : target != RpcTarget.Others && target != RpcTarget.OthersBuffered;
                if (runs) ExecuteRpc(view, methodName, parameters, s_Local);
                return;
            }

            int local = s_Local.ActorNumber;
            bool self;
            int[] remote;
            if (targetPlayer != null)
            {
                self = targetPlayer.IsLocal;
                remote = self ? new int[0] : new[] { targetPlayer.ActorNumber };
            }
            else
            {
                switch (target.Value)
                {
                    case RpcTarget.MasterClient:
                        self = s_Room.MasterClientId == local;
                        remote = self ? new int[0] : new[] { s_Room.MasterClientId };
                        break;
                    case RpcTarget.Others:
                    case RpcTarget.OthersBuffered:
                        self = false;
                        remote = RemoteActive.Select(p => p.ActorNumber).OrderBy(a => a).ToArray();
                        break;
                    // This default branch also covers AllBufferedViaServer, so that target runs
                    // locally at once here. PUN instead runs a ViaServer RPC on the sender only
                    // when the server relays it back, like on any other client.
                    default:
                        self = true;
                        remote = RemoteActive.Select(p => p.ActorNumber).OrderBy(a => a).ToArray();
                        break;
                }
            }

            var record = new SentRpc
            {
                ViewId = view.ViewID, Method = methodName, Args = parameters, Target = target, TargetPlayer = targetPlayer,
                TargetActors = remote, SenderActor = local
            };
            if (record.Buffered) s_BufferedRpcs.Add(record);
            if (remote.Length > 0) HostSentRpcs.Add(record);
            if (self) ExecuteRpc(view, methodName, parameters, s_Local);
        }

        /// <summary>Removes buffered RPCs of a view (0: any), a method (null: any) and senders (null: any).</summary>
        public static bool RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            s_BufferedRpcs.RemoveAll(r => (viewId == 0 || r.ViewId == viewId) && (methodName == null || r.Method == methodName) &&
                (callersActorNumbers == null || callersActorNumbers.Contains(r.SenderActor)));
            return true;
        }

        /// <summary>
        /// Calls the RPC method by name on every component of the view's object that has it (private too): the arguments
        /// must fit the parameters; a trailing PhotonMessageInfo (and optional parameters) are filled in.
        /// </summary>
        internal static bool ExecuteRpc(PhotonView view, string methodName, object[] args, Player sender)
        {
            if (!view || !view.gameObject) return false;
            var info = new PhotonMessageInfo(sender, ServerTimestamp, view);
            bool found = false, named = false;
            foreach (var behaviour in view.gameObject.GetComponents<MonoBehaviour>())
            {
                if (!behaviour) continue;
                foreach (var method in RpcMethods(behaviour.GetType(), methodName))
                {
                    named = true;
                    if (!TryBind(method, args, info, out var bound)) continue;
                    found = true;
                    try { method.Invoke(behaviour, bound); }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    break;
                }
            }
            if (!found)
            {
                string types = string.Join(", ", args.Select(a => a == null ? "null" : a.GetType().Name));
                Debug.LogError(named
                    ? $"PhotonView with ID {view.ViewID} has no RPC method \"{methodName}\" that takes ({types})."
                    : $"PhotonView with ID {view.ViewID} has no (non-static) method \"{methodName}\" marked with the [PunRPC] property! Args: {types}");
            }
            return found;
        }

        static MethodInfo[] RpcMethods(Type type, string name)
        {
            lock (s_RpcMethods)
            {
                if (s_RpcMethods.TryGetValue((type, name), out var cached)) return cached;
                var all = new List<MethodInfo>();
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    all.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name && !m.ContainsGenericParameters));
                var marked = all.Where(m => m.IsDefined(typeof(PunRPC), true)).ToArray();
                if (marked.Length == 0 && all.Count > 0)
                    Debug.LogWarning($"{type.Name}.{name} is called as an RPC but has no [PunRPC] attribute.");
                // This stub falls back to methods that have the right name but no [PunRPC]
                // attribute, and calls them after a warning. PUN only calls marked methods, so
                // such a call would fail there with the "no method marked with [PunRPC]" error.
                var result = marked.Length > 0 ? marked : all.ToArray();
                s_RpcMethods[(type, name)] = result;
                return result;
            }
        }

        static bool TryBind(MethodInfo method, object[] args, PhotonMessageInfo info, out object[] bound)
        {
            var ps = method.GetParameters();
            bound = null;
            if (ps.Length < args.Length) return false;
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                var type = ps[i].ParameterType;
                if (i < args.Length)
                {
                    if (!Fits(args[i], type, out values[i])) return false;
                }
                else if (type == typeof(PhotonMessageInfo)) values[i] = info;
                else if (ps[i].HasDefaultValue) values[i] = ps[i].DefaultValue ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
                else return false;
            }
            bound = values;
            return true;
        }

        static bool Fits(object arg, Type type, out object value)
        {
            value = arg;
            if (arg == null) return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            if (type.IsInstanceOfType(arg)) return true;
            if (type.IsEnum && arg.GetType() == Enum.GetUnderlyingType(type))
            {
                value = Enum.ToObject(type, arg);
                return true;
            }
            return false;
        }

        // ---- instantiate / destroy ----

        /// <summary>Instantiates the prefab registered under prefabName (Resources) as an object owned by the local player.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (s_Room == null && !s_Offline)
            {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room.");
                return null;
            }
            return NetInstantiate(prefabName, position, rotation, group, data, LocalActorForObjects, false);
        }

        /// <summary>Instantiates the prefab registered under prefabName as a room object (master client only).</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (s_Room == null && !s_Offline)
            {
                Debug.LogError("Failed to InstantiateRoomObject prefab: " + prefabName + ". Client should be in a room.");
                return null;
            }
            if (!IsMasterClient)
            {
                Debug.LogError("Failed to InstantiateRoomObject prefab: " + prefabName + ". Client is not the MasterClient in this room.");
                return null;
            }
            return NetInstantiate(prefabName, position, rotation, group, data, 0, true);
        }

        internal static GameObject NetInstantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, int owner, bool roomObject)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            if (!prefab)
            {
                Debug.LogError("Failed to find prefab '" + prefabName + "'. Register it with Resources.HostRegister.");
                return null;
            }
            if (prefab.GetComponentsInChildren<PhotonView>(true).Length == 0)
            {
                Debug.LogError("Prefab '" + prefabName + "' has no PhotonView component.");
                return null;
            }
            // The copy is made inactive so its views have their ids before Awake runs, then activated.
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, position, rotation); }
            finally { if (wasActive) prefab.SetActive(true); }

            var views = go.GetComponentsInChildren<PhotonView>(true);
            var ids = new int[views.Length];
            for (int i = 0; i < views.Length; i++)
            {
                var view = views[i];
                view.isRuntimeInstantiated = true;
                view.OwnerActorNr = roomObject ? 0 : owner;
                view.CreatorActorNr = roomObject ? 0 : owner;
                view.InstantiationData = data;
                ids[i] = AllocateViewID(roomObject ? 0 : owner);
                view.InstantiationId = ids[0];
                view.ViewID = ids[i];
            }
            if (s_Room != null && owner == (roomObject ? 0 : LocalActorForObjects))
                Record(PunEvent.Instantiation, new Hashtable
                {
                    ["prefab"] = prefabName, ["position"] = position, ["rotation"] = rotation, ["group"] = group,
                    ["data"] = data, ["viewIds"] = ids, ["roomObject"] = roomObject
                }, RemoteActive.Select(p => p.ActorNumber).OrderBy(a => a).ToArray(), null, SendOptions.SendReliable);
            if (wasActive) go.SetActive(true);
            return go;
        }

        /// <summary>Network-destroys an object: its views leave the registry now, the object goes at the end of the frame.</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (!targetGo) return;
            var views = targetGo.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because it has no PhotonView components: " + targetGo.name);
                return;
            }
            var root = views[0];
            if (s_Room != null && !root.IsMine && !IsMasterClient)
            {
                Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient: " + root);
                return;
            }
            foreach (var view in views)
            {
                if (view.ViewID != 0) RemoveBufferedRPCs(view.ViewID);
                UnregisterView(view);
            }
            if (s_Room != null)
                Record(PunEvent.Destroy, root.InstantiationId != 0 ? root.InstantiationId : root.ViewID,
                    RemoteActive.Select(p => p.ActorNumber).OrderBy(a => a).ToArray(), null, SendOptions.SendReliable);
            UnityEngine.Object.Destroy(targetGo);
        }
    }
}
