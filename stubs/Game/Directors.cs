// Stand-in for the game's directors the mimic reads: game state and players, gameplay options, map, spectating, round, environment.
using System.Collections.Generic;
using UnityEngine;

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    // In the order a level goes through them.
    public enum gameState
    {
        Load,
        Main,
        Outro,
    }

    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new();

    void Awake()
    {
        instance = this;
    }
}

// The player's gameplay options.
public partial class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;

    public bool playerNames = true;

    void Awake()
    {
        instance = this;
    }
}

// The map the player can hold up; Active while it is out.
public partial class Map : MonoBehaviour
{
    public static Map Instance;

    public bool Active;

    void Awake()
    {
        Instance = this;
    }
}

// Exists only while the local player, dead, watches the others.
public partial class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public bool allExtractionPointsCompleted;

    void Awake()
    {
        instance = this;
    }
}

public partial class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;

    public bool AmbientLightOverrideShopFlashlight;

    void Awake()
    {
        Instance = this;
    }
}
