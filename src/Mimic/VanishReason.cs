namespace evderix.Mimic;

// Why a mimic went away.
public enum VanishReason
{
    LevelEnd,
    VictimGone,
    ImitatedGone,
    Crowd,
    Lifetime,
    Touched,
    Attacked
}
