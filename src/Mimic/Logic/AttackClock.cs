namespace evderix.Mimic.Logic;

/// <summary>
/// Idle counts time near the victim, then Warning runs for a fixed lead time, then the clock ends
/// in Strike or Escaped. Both end states are final for this instance.
/// </summary>
public sealed class AttackClock
{
    /// <summary>
    /// This tolerance absorbs float drift from summing many small dt values. Sixty steps of 0.1 can
    /// land just under 6, and without it the warning would come a frame late.
    /// </summary>
    private const double Eps = 1e-4;

    private readonly MimicSettings _s;
    private double _near;
    private double _outside;
    private double _warning;

    public AttackPhase Phase { get; private set; } = AttackPhase.Idle;

    public AttackClock(MimicSettings s) => _s = s;

    // dt        real seconds; the mimic is frozen, not the world.
    // distance  mimic to its victim.
    // victimAlive  false once the victim is downed, dead or gone: after that the mimic has
    //              nothing left to attack and goes away.
    public AttackPhase Tick(float dt, float distanceToVictim, bool victimAlive)
    {
        if (Phase is AttackPhase.Strike or AttackPhase.Escaped)
            return Phase;

        // Checked first, and every frame any phase is running: a warning already counting down
        // when the victim dies must not swing into someone the mimic was never watching.
        if (!victimAlive)
            return Phase = AttackPhase.Escaped;

        if (Phase == AttackPhase.Idle)
        {
            // Inside the radius, any time spent outside is forgiven.
            if (distanceToVictim < _s.NearRadius)
            {
                _outside = 0;
                _near += dt;
                if (_near >= _s.NearSecondsToWarn - Eps)
                {
                    Phase = AttackPhase.Warning;
                    _warning = 0;
                }
            }
            else
            {
                _outside += dt;
                // Short exits keep the count. With a grace of 1, leaving for 0.8 s and coming back
                // resumes the elapsed time.
                if (_outside > _s.NearResetGrace + Eps)
                    _near = 0;
            }

            return Phase;
        }

        // Warning: getting out of reach is the escape. The call is made once, at the end of
        // the lead time, on where the victim is then — not on how far they run during it.
        _warning += dt;
        // Reach is checked only here. With the defaults, warning starts under 4, and the victim
        // must be at 6 or more after 1 s to escape.
        if (_warning >= _s.WarningSeconds - Eps)
            Phase = distanceToVictim < _s.AttackReach ? AttackPhase.Strike : AttackPhase.Escaped;

        return Phase;
    }
}
