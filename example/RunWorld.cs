using UnityEngine;

namespace evderix.Example
{
    // The game's run: RunManager with its menu, lobby and shop levels and the level being played.
    public static class RunWorld
    {
        public static RunManager Build()
        {
            var run = new GameObject("Run Manager").AddComponent<RunManager>();
            run.levelMainMenu = NewLevel("Level - Main Menu");
            run.levelLobby = NewLevel("Level - Lobby");
            run.levelShop = NewLevel("Level - Shop");
            run.levelCurrent = NewLevel("Level - Manor");
            return run;
        }

        public static Level NewLevel(string name)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = name;
            return level;
        }
    }
}
