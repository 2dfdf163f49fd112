// Stand-in for Photon Realtime's Player: an actor of the in-process room with its custom properties.
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public partial class Player
    {
        // Host: makes a player with the given actor number (1, 2, ... as Photon numbers them).
        public Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }

        public bool IsLocal => ReferenceEquals(this, PhotonNetwork.LocalPlayer);

        // The host may fill a remote player's properties directly.
        public Hashtable CustomProperties { get; } = new Hashtable();
    }
}
