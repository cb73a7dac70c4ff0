// Stand-in for Photon.Realtime's Room, Player and WebFlags: the room this client is in, its
// custom properties and its players.
using System.Linq;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public bool IsLocal { get; }

        internal Player(int actorNumber, bool isLocal) { ActorNumber = actorNumber; IsLocal = isLocal; }
    }

    public class WebFlags { }

    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        internal readonly Player Master;

        internal Room(string name, Player master) { Name = name; Master = master; }

        // Stores the given properties (a null value removes its key); with expected properties,
        // only when the room holds those values now.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || expectedProperties != null && expectedProperties.Any(kv => !Equals(CustomProperties[kv.Key], kv.Value)))
                return false;
            foreach (var kv in propertiesToSet)
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }
}
