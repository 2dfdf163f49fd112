using System.Numerics;

namespace evderix.Mimic.Logic;

// One player as the rules see them on one frame. Plain fields with no engine types, so the rules
// can be run without the game.
public struct PlayerSnapshot
{
    public int Actor;
    public bool IsLocal;
    public bool Alive;
    public bool HasMod;
    public bool InTruckOrExtraction;
    public bool VisibleToLocal;
    public Vector3 Position;

    // Seconds of recorded speech held for this player; above 0 makes them a preferred pick.
    public float BankSeconds;
}
