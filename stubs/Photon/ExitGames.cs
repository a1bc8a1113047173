/*
 * Stand-in for Photon's low-level client library (Photon3Unity3D, namespace
 * ExitGames.Client.Photon): the event record handed to LoadBalancingClient.EventReceived and the
 * send options of PhotonNetwork.RaiseEvent. Every send in the stand-in is reliable and ordered
 * (it runs over TCP), so SendOptions only carries the flag.
 */
namespace ExitGames.Client.Photon
{
    /// <summary>An event as received: its code, the actor that raised it and its content.</summary>
    public class EventData
    {
        /// <summary>The event code given to RaiseEvent.</summary>
        public byte Code;

        /// <summary>Actor number of the player that raised the event.</summary>
        public int Sender { get; set; }

        /// <summary>The content given to RaiseEvent, with its types kept.</summary>
        public object CustomData { get; set; }

        public override string ToString() => "EventData(code " + Code + ", sender " + Sender + ")";
    }

    /// <summary>How an event is sent. The stand-in's transport is always reliable.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability;
    }
}
