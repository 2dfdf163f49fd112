// Stand-in for the game's EnemyDirector and EnemySetup: the enemies a level may spawn, by difficulty, and the prefabs each spawns.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new();
    public List<EnemySetup> enemiesDifficulty2 = new();
    public List<EnemySetup> enemiesDifficulty3 = new();

    void Awake()
    {
        instance = this;
    }
}

public partial class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
}
