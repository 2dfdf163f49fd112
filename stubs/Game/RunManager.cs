// Stand-in for the game's RunManager and its levels: which level the run is on.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobby;
    public Level levelShop;

    // Patched by the plug-in, so never inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }
}

public class Level : ScriptableObject
{
}
