namespace evderix.Graffiti.Logic;

// Counts why wall spots were turned down in one scan, so a level with no graffiti can be
// explained. Plain fields, since the scan only increments them.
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
