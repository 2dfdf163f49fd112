// Stand-in for Photon Realtime's FriendInfo: only named by src's friend-list callback, which this host never raises.
namespace Photon.Realtime
{
    public partial class FriendInfo
    {
    }
}
