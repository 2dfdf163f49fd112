// Stand-in for ExitGames' Photon Hashtable: the key/value table used for custom properties.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public partial class Hashtable : Dictionary<object, object>
    {
    }
}
