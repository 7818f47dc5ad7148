// Stand-in for Photon PUN: records of what the local client sent to remote players (host-readable, no network here).
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    /// <summary>One RaiseEvent (or PUN's own instantiate/destroy/close-connection message) as it left this client.</summary>
    public sealed class SentEvent
    {
        public byte Code;
        public object Data;
        /// <summary>The remote actors it goes to (the local player is never listed).</summary>
        public int[] TargetActors;
        public RaiseEventOptions Options;
        public SendOptions SendOptions;
        public int SenderActor;

        public override string ToString() =>
            $"event {Code} -> [{string.Join(",", TargetActors ?? new int[0])}] {(Data is object[] a ? "[" + string.Join(", ", a) + "]" : Data)}";
    }

    /// <summary>One RPC call that went to remote players.</summary>
    public sealed class SentRpc
    {
        public int ViewId;
        public string Method;
        public object[] Args;
        /// <summary>Set when sent with an RpcTarget.</summary>
        public RpcTarget? Target;
        /// <summary>Set when sent to one player.</summary>
        public Player TargetPlayer;
        /// <summary>The remote actors it goes to.</summary>
        public int[] TargetActors;
        public int SenderActor;
        public bool Buffered => Target == RpcTarget.AllBuffered || Target == RpcTarget.OthersBuffered || Target == RpcTarget.AllBufferedViaServer;

        public override string ToString() =>
            $"rpc {Method} on view {ViewId} -> " + (TargetPlayer != null ? "#" + TargetPlayer.ActorNumber : Target.ToString()) +
            $" [{string.Join(",", TargetActors ?? new int[0])}] ({string.Join(", ", (Args ?? new object[0]).Select(a => a ?? "null"))})";
    }
}
