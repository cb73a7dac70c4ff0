// Stand-in for Photon.Pun's PhotonNetwork: no server; this client is either alone in an offline (or
// solo) room as its master, or a guest in a room another host made, and keeps the registry of views.
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // View IDs per actor; scene views hold the IDs below it.
        public const int MAX_VIEW_IDS = 10000;
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static bool _offline;

        public static Room CurrentRoom { get; private set; }
        internal static Player LocalPlayer { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => _offline || InRoom && CurrentRoom.Master.IsLocal;

        // Switching the mode leaves the room this client is in.
        public static bool OfflineMode
        {
            get => _offline;
            set { if (value != _offline) { LeaveRoom(); _offline = value; } }
        }

        // A room of this client's own: it is the master, actor 1.
        public static bool CreateRoom(string roomName)
        {
            LocalPlayer = new Player(1, true);
            CurrentRoom = new Room(roomName, LocalPlayer);
            return true;
        }

        // The host's entry point for a guest: actor 2 in a room another host (actor 1) made, with its properties.
        public static void JoinAsGuest(Hashtable roomProperties)
        {
            OfflineMode = false;
            LocalPlayer = new Player(2, true);
            CurrentRoom = new Room(null, new Player(1, false));
            CurrentRoom.SetCustomProperties(roomProperties);
        }

        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            CurrentRoom = null;
            LocalPlayer = null;
            return true;
        }

        public static PhotonView GetPhotonView(int viewID)
        {
            if (!Views.TryGetValue(viewID, out var view)) return null;
            if (view != null) return view;
            Views.Remove(viewID); // destroyed without waking: dropped here
            return null;
        }

        public static int ViewCount
        {
            get
            {
                foreach (var id in Views.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) Views.Remove(id);
                return Views.Count;
            }
        }

        // The view that last took an ID (set, or woke holding it) is the one registered under it.
        internal static void Register(PhotonView view)
        {
            if (view.ViewID != 0) Views[view.ViewID] = view;
        }

        internal static void Unregister(PhotonView view)
        {
            if (view.ViewID != 0 && Views.TryGetValue(view.ViewID, out var held) && ReferenceEquals(held, view)) Views.Remove(view.ViewID);
        }
    }
}
