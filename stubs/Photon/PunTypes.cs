// Stand-in for Photon PUN: the [PunRPC] attribute, RpcTarget, PhotonMessageInfo and the PUN event codes.
using System;
using Photon.Realtime;

namespace Photon.Pun
{
    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget
    {
        All = 0,
        Others = 1,
        MasterClient = 2,
        AllBuffered = 3,
        OthersBuffered = 4,
        AllBufferedViaServer = 6
    }

    /// <summary>Who sent an RPC, when, and through which view.</summary>
    public readonly struct PhotonMessageInfo
    {
        readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        public double SentServerTime => (uint)timeInt / 1000.0;

        public override string ToString() => $"[PhotonMessageInfo: Sender='{Sender}' Senttime={SentServerTime}]";
    }

    /// <summary>The event codes PUN itself uses (as recorded in PhotonNetwork.HostSentEvents).</summary>
    public static class PunEvent
    {
        public const byte Instantiation = 202;
        public const byte CloseConnection = 203;
        public const byte Destroy = 204;
    }
}
