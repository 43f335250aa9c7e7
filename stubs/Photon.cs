// Stand-in for Photon (PUN, Realtime and the client library), written from what src/ calls. No real
// networking: the host sets the role and the room, RaiseEvent records what was sent, and OnEvent hands
// an event to EventReceived as if it came in.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges the given properties into the room's.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
    }

    public static class PhotonNetwork
    {
        /// <summary>What RaiseEvent sent: code, content, receivers.</summary>
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> Sent = new List<(byte, object, ReceiverGroup)>();

        public static Room CurrentRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static bool InRoom => CurrentRoom != null;
        /// <summary>The room's shared clock; here it runs with game time.</summary>
        public static double Time => UnityEngine.Time.time;
        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Sent.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            return true;
        }

        internal static void Reset()
        {
            CurrentRoom = null;
            IsMasterClient = false;
            Sent.Clear();
            NetworkingClient = new LoadBalancingClient();
        }
    }
}
