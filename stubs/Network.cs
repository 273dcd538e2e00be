// Stand-in for the game's network library: events raised to the other players and events received from
// them. The host plays the server's part: it delivers a sent event as if another player had raised it.
using System;
using System.Collections.Generic;

namespace Networking
{
    public sealed class NetworkEvent
    {
        public NetworkEvent(byte code, int sender)
        {
            Code = code;
            Sender = sender;
        }

        public byte Code { get; }
        /// <summary>The actor number of the player who raised it.</summary>
        public int Sender { get; }
    }

    public static class NetworkClient
    {
        public static int LocalActorNumber = 1;
        public static event Action<NetworkEvent> EventReceived;

        /// <summary>What this player raised to the others, oldest first.</summary>
        public static readonly List<NetworkEvent> Sent = new List<NetworkEvent>();

        public static void RaiseEvent(byte code) => Sent.Add(new NetworkEvent(code, LocalActorNumber));

        public static void Deliver(NetworkEvent sent, int sender) => EventReceived?.Invoke(new NetworkEvent(sent.Code, sender));
    }
}
