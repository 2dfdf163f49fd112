// Stand-in for the game's SemiFunc helpers about the network session: who hosts, and the end of a session.
using System.Runtime.CompilerServices;
using Photon.Pun;

public static partial class SemiFunc
{
    // With no room the game is single-player; in a room, only the room's master client hosts.
    public static bool IsMasterClientOrSingleplayer()
    {
        if (!PhotonNetwork.InRoom)
            return true;
        var master = PhotonNetwork.CurrentRoom.MasterClient;
        return master != null && master.IsLocal;
    }

    // The game calls this when a session ends (back to the menu, either as host or as a client). Its own
    // bookkeeping is not modelled here; the plug-in patches it to hear of the end. Patched, so never inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnSessionLeave()
    {
    }
}
