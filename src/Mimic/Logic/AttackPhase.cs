namespace evderix.Mimic.Logic;

// Where an AttackClock stands. Strike and Escaped are final.
public enum AttackPhase
{
    Idle,
    Warning,
    Strike,
    Escaped
}
