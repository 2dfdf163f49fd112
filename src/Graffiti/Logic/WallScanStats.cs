namespace evderix.Graffiti.Logic;

// Counts, for one scan, the rays cast and the wall spots turned down, by the reason each was
// turned down. Plain fields, since the scan only increments them.
public sealed class WallScanStats
{
    public int Rays;
    public int NoHit;
    public int TooClose;
    public int NotUpright;
    public int NotFixed;
    public int Excluded;
    public int NotFlat;
    public int NotVisible;
    public int Blocked;
}
