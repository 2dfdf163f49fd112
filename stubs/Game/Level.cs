// Stand-in for the game's LevelGenerator, LevelPoint, StartRoom, Trap and ExtractionPoint: the generated level.
using System.Collections.Generic;
using UnityEngine;

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public GameObject LevelParent;
    public List<LevelPoint> LevelPathPoints = new();
    public bool NavMeshReady;
    public Unity.AI.Navigation.NavMeshSurface NavMeshSurface;

    void Awake()
    {
        Instance = this;
    }
}

// A point of the level's path; Truck marks one inside the truck.
public partial class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

// Marks the room the level starts in, where the truck stands.
public partial class StartRoom : MonoBehaviour
{
}

public partial class Trap : MonoBehaviour
{
}

public partial class ExtractionPoint : MonoBehaviour
{
}
