namespace evderix.Mimic;

// Why a mimic went away.
internal enum VanishReason
{
    LevelEnd,
    VictimGone,
    ImitatedGone,
    Crowd,
    Lifetime,
    Touched,
    Attacked
}
