// Stand-in for Photon Realtime's Room: the players of the room held in this process.
using System.Collections.Generic;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Room
    {
        internal Room()
        {
        }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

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
