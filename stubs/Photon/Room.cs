// Stand-in for Photon Realtime's Room: the players of the room held in this process.
using System.Collections.Generic;
using Photon.Pun;

namespace Photon.Realtime
{
    public partial class Room
    {
        internal Room()
        {
        }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        // The player who hosts the room: the one who joined first, i.e. the lowest actor number, since Photon
        // numbers actors in joining order. When the master leaves, the next one in that order takes over.
        public Player MasterClient
        {
            get
            {
                Player first = null;
                foreach (var player in Players.Values)
                    if (first == null || player.ActorNumber < first.ActorNumber)
                        first = player;
                return first;
            }
        }

        // Host: a player joins; the callback targets are told OnPlayerEnteredRoom.
        public void AddPlayer(Player player)
        {
            Players.Add(player.ActorNumber, player);
            if (PhotonNetwork.CurrentRoom == this)
                PhotonNetwork.Tell<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(player));
        }

        // Host: a player leaves; the callback targets are told OnPlayerLeftRoom.
        public void RemovePlayer(Player player)
        {
            if (Players.Remove(player.ActorNumber) && PhotonNetwork.CurrentRoom == this)
                PhotonNetwork.Tell<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(player));
        }
    }
}
