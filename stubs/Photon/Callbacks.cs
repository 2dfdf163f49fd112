// Stand-in for Photon Realtime's matchmaking and in-room callback interfaces: the callbacks this host raises.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public interface IMatchmakingCallbacks
    {
        void OnJoinedRoom();
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
    }
}
