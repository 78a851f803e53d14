// Stand-in for Photon PUN and Realtime: no network; the host delivers events and reads what was raised.
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public sealed class Player
    {
        public int ActorNumber;
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient = new();
        public static Player LocalPlayer = new() { ActorNumber = 1 };
        public static bool InRoom;
        public static readonly List<(byte code, object content, ReceiverGroup receivers)> sent = new();

        /// <summary>
        /// Records every call and returns true even outside a room, whereas PUN's RaiseEvent
        /// returns false and sends nothing when not in a room.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            sent.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            return true;
        }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID, OwnerActorNr;
        public bool IsMine => OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public static PhotonView Find(int viewID) => GameObject.live.Select(o => o.GetComponent<PhotonView>()).FirstOrDefault(view => view?.ViewID == viewID);
    }
}
