// Stand-in for the Photon client library (ExitGames.Client.Photon): EventData, Hashtable, SendOptions.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>A key/value table whose indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }

        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var pair in this) parts.Add("(" + pair.Key?.GetType().Name + ")" + pair.Key + "=(" + pair.Value?.GetType().Name + ")" + pair.Value);
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    /// <summary>An event received from the room: its code, its content and the actor number of its sender.</summary>
    public class EventData
    {
        public byte Code;

        /// <summary>Actor number of the sender (0 when the server sent it).</summary>
        public int Sender { get; set; }

        public object CustomData { get; set; }

        public override string ToString() => $"Event {Code} from {Sender}: {CustomData}";
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;

        public override string ToString() => Reliability ? "reliable" : "unreliable";
    }
}
