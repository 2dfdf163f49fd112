/*
 * Pins down the mimic logic types with fixed time steps, so that every elapsed time and distance
 * in an assertion can be counted by hand. AttackClock moves from Idle to Warning as near time
 * builds up, and then to Strike or Escaped. LonelinessRule gates spawning on level time, unbroken
 * alone time and a cooldown, and it also picks whom to imitate. GameSpring is checked against a
 * fine RK4 solution of the damped oscillator rather than against fixed numbers, and ExpressionFade
 * against its clamped factor. Helpers such as Run, InWarning, Me, Mate and Picks put each object
 * into a known state before the tick that is checked.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using evderix.Mimic.Logic;
using Xunit;

namespace evderix.Tests.Logic;

public class AttackClockTests
{
    /// <summary>
    /// Returns the phase after the last tick, or the clock's current Phase when ticks is 0; every
    /// tick uses the same dt, distance and alive flag.
    /// </summary>
    static AttackPhase Run(AttackClock clock, int ticks, float dt, float distance, bool alive = true)
    {
        var phase = clock.Phase;
        for (var i = 0; i < ticks; i++)
            phase = clock.Tick(dt, distance, alive);
        return phase;
    }

    /// <summary>
    /// 24 steps of 0.25 s at 2 m give 6 s of near time with default settings, so later ticks start
    /// at the first moment of the warning.
    /// </summary>
    static AttackClock InWarning()
    {
        var clock = new AttackClock(new MimicSettings());
        Assert.Equal(AttackPhase.Warning, Run(clock, 24, 0.25f, 2f));
        return clock;
    }

    [Fact]
    public void Warning_comes_on_the_step_that_completes_the_near_time_despite_float_drift()
    {
        // Twenty steps of 0.35f add up to just under 7.
        var clock = new AttackClock(new MimicSettings { NearSecondsToWarn = 7f });
        // 19 steps give 6.65 s, still Idle; the 20th step must warn and not leave the rounding
        // shortfall to a 21st step.
        Assert.Equal(AttackPhase.Idle, Run(clock, 19, 0.35f, 3f));
        Assert.Equal(AttackPhase.Warning, clock.Tick(0.35f, 3f, true));
    }

    [Fact]
    public void Short_exits_keep_the_near_time_and_long_ones_reset_it()
    {
        // Two 0.75 s exits (at exactly the radius, which is outside) with a near step between
        // them: each is inside the 1 s grace, so 6 s near in total still warns.
        var clock = new AttackClock(new MimicSettings());
        Run(clock, 12, 0.25f, 3f);
        Run(clock, 3, 0.25f, 4f);
        Run(clock, 1, 0.25f, 3f);
        Run(clock, 3, 0.25f, 4f);
        // Near time so far is 3 + 0.25 + 2.5 = 5.75 s, which stays Idle; the next 0.25 s step
        // brings it to 6 s and warns.
        Assert.Equal(AttackPhase.Idle, Run(clock, 10, 0.25f, 3f));
        Assert.Equal(AttackPhase.Warning, Run(clock, 1, 0.25f, 3f));

        var reset = new AttackClock(new MimicSettings());
        Run(reset, 12, 0.25f, 3f);
        // 1.25 s at 10 m outlasts the 1 s grace, so the earlier 3 s are lost and the next 3 s near
        // stay Idle.
        Run(reset, 5, 0.25f, 10f);
        Assert.Equal(AttackPhase.Idle, Run(reset, 12, 0.25f, 3f));
    }

    [Fact]
    public void Warning_ends_on_where_the_victim_is_at_the_end_of_the_lead_time()
    {
        var strike = InWarning();
        // Being 30 m away during the lead time does not end the warning; the fourth step, 1 s in,
        // decides Strike or Escaped by its own distance.
        Assert.Equal(AttackPhase.Warning, Run(strike, 3, 0.25f, 30f));
        Assert.Equal(AttackPhase.Strike, strike.Tick(0.25f, 5.9f, true));

        // Reach is strict: at exactly 6 the victim got away.
        var escaped = InWarning();
        Run(escaped, 3, 0.25f, 1f);
        Assert.Equal(AttackPhase.Escaped, escaped.Tick(0.25f, 6f, true));
    }

    [Fact]
    public void A_dead_victim_ends_the_clock_and_end_states_are_final()
    {
        var idle = new AttackClock(new MimicSettings());
        // A victim who is not alive ends even an Idle clock as Escaped.
        Assert.Equal(AttackPhase.Escaped, idle.Tick(0.1f, 1f, false));

        var warning = InWarning();
        Assert.Equal(AttackPhase.Escaped, warning.Tick(0.1f, 1f, false));
        // Once Escaped, 10 s of near ticks with a live victim never leave that state.
        Assert.Equal(AttackPhase.Escaped, Run(warning, 40, 0.25f, 1f));

        var strike = InWarning();
        // Four 0.25 s steps finish the 1 s lead at 1 m, so the clock is already in Strike when the
        // victim dies, and it stays there.
        Run(strike, 4, 0.25f, 1f);
        Assert.Equal(AttackPhase.Strike, strike.Tick(0.1f, 1f, false));
    }
}

public class LonelinessRuleTests
{
    /// <summary>
    /// Short timings let the spawn tests run in a few 1 s ticks: 5 s of level time, 2 s alone and a
    /// 3 s cooldown.
    /// </summary>
    static MimicSettings Quick() => new MimicSettings { LevelSecondsBeforeSpawn = 5f, AloneSeconds = 2f, Cooldown = 3f };

    /// <summary>
    /// Actor 1 is the local player and runs the mod; its position is left unset, so in these tests
    /// a Mate's x is its distance from the local player.
    /// </summary>
    static PlayerSnapshot Me(bool alive = true, bool inTruck = false) =>
        new PlayerSnapshot { Actor = 1, IsLocal = true, Alive = alive, HasMod = true, InTruckOrExtraction = inTruck };

    static PlayerSnapshot Mate(int actor, float x, bool alive = true, bool mod = true, bool visible = false, float bank = 0f) =>
        new PlayerSnapshot { Actor = actor, Alive = alive, HasMod = mod, VisibleToLocal = visible, Position = new Vector3(x, 0f, 0f), BankSeconds = bank };

    /// <summary>
    /// One mate 50 m away, beyond the company radius, so the local player counts as alone.
    /// </summary>
    static readonly PlayerSnapshot[] Alone = { Me(), Mate(2, 50f) };

    [Fact]
    public void Spawn_needs_level_time_and_unbroken_alone_time()
    {
        var rule = new LonelinessRule(Quick(), false);
        for (var i = 0; i < 4; i++)
            rule.Tick(1f, true, Alone);
        // 4 s of level time is under the 5 s needed, although 4 s alone already exceeds the 2 s.
        Assert.False(rule.CanSpawn);
        rule.Tick(1f, true, Alone);
        Assert.True(rule.CanSpawn);

        // One frame with company starts the alone count over.
        rule.Tick(0.1f, true, new[] { Me(), Mate(2, 3f) });
        rule.Tick(1f, true, Alone);
        // After the reset only 1 s alone has passed, short of the 2 s.
        Assert.False(rule.CanSpawn);
        rule.Tick(1f, true, Alone);
        Assert.True(rule.CanSpawn);

        // Outside a level neither clock runs, and the alone count is lost.
        rule.Tick(10f, false, Alone);
        // Level time is 5 + 0.1 + 1 + 1 = 7.1 s; the 10 s outside the level added nothing.
        Assert.Equal(7.1f, rule.LevelClock, 3);
        Assert.False(rule.CanSpawn);
    }

    [Fact]
    public void Cooldown_runs_down_outside_levels_and_ResetLevel_restarts_the_level_clock()
    {
        var rule = new LonelinessRule(Quick(), false);
        rule.Tick(5f, true, Alone);
        // OnMimicGone starts the 3 s cooldown, which blocks spawning even though both clocks are
        // met.
        rule.OnMimicGone();
        Assert.False(rule.CanSpawn);

        rule.Tick(2f, false, Alone);
        // The 2 s outside the level count toward the cooldown but clear the alone time, so two
        // in-level ticks are needed: the first brings the cooldown to 3 s, and the second brings
        // alone time to 2 s.
        rule.Tick(1f, true, Alone);
        rule.Tick(1f, true, Alone);
        Assert.True(rule.CanSpawn);

        rule.ResetLevel();
        Assert.False(rule.CanSpawn);
        Assert.Equal(0f, rule.LevelClock);
    }

    [Theory]
    [InlineData(true, false, 20f, true, true, false, true)]    // far mod user
    [InlineData(true, false, 10f, true, false, true, false)]   // anyone alive nearby is company, though self could be imitated
    [InlineData(true, false, 15f, true, true, false, false)]   // the radius itself is nearby
    [InlineData(true, false, 5f, false, true, false, true)]    // a dead mod user nearby is no company but can be imitated
    [InlineData(true, false, 30f, true, false, false, false)]  // nobody to imitate
    [InlineData(true, false, 30f, true, false, true, true)]    // debug: self can be imitated
    [InlineData(true, true, 30f, true, true, false, false)]    // truck or extraction
    [InlineData(false, false, 30f, true, true, false, false)]  // local player down
    public void Alone_rule(bool meAlive, bool inTruck, float mateDistance, bool mateAlive, bool mateMod, bool allowSelf, bool alone)
    {
        var rule = new LonelinessRule(new MimicSettings(), allowSelf);
        rule.Tick(1f, true, new[] { Me(meAlive, inTruck), Mate(2, mateDistance, mateAlive, mateMod) });
        // AloneTime above 0 after one 1 s tick shows that this frame counted as alone.
        Assert.Equal(alone, rule.AloneTime > 0f);
    }

    /// <summary>
    /// Collects every result over 50 fixed seeds, null included, so the set shows which actors can
    /// be picked at all.
    /// </summary>
    static HashSet<int?> Picks(LonelinessRule rule, IReadOnlyList<PlayerSnapshot> players)
    {
        var seen = new HashSet<int?>();
        for (var seed = 0; seed < 50; seed++)
            seen.Add(rule.PickColleague(players, new Random(seed)));
        return seen;
    }

    [Fact]
    public void Pick_prefers_far_unseen_mod_users_with_recorded_speech()
    {
        var rule = new LonelinessRule(new MimicSettings(), false);
        var players = new List<PlayerSnapshot>
        {
            Me(),
            Mate(2, 30f, visible: true, bank: 5f),
            Mate(3, 20f, bank: 5f),           // at the minimum distance: too close
            Mate(4, 50f, mod: false, bank: 5f),
            Mate(5, 25f),                     // qualifies, but nothing recorded
            Mate(6, 40f, bank: 5f),
            Mate(7, 45f, bank: 1f),
        };
        // Only 6 and 7 qualify and have recorded speech: 2 is visible, 3 sits at exactly 20 m and
        // is too close, 4 lacks the mod, and 5 has nothing recorded.
        Assert.Equal(new HashSet<int?> { 6, 7 }, Picks(rule, players));
        // Equal seeds give equal picks for the same roster.
        Assert.Equal(rule.PickColleague(players, new Random(9)), rule.PickColleague(players, new Random(9)));

        // With 6 and 7 removed, mate 5 is still picked even though nothing of it is recorded.
        players.RemoveAll(p => p.BankSeconds > 0f && p.Actor >= 6);
        Assert.Equal(new HashSet<int?> { 5 }, Picks(rule, players));
    }

    [Fact]
    public void Dead_mod_users_are_taken_only_when_no_alive_one_runs_the_mod()
    {
        var rule = new LonelinessRule(new MimicSettings(), false);
        var dead = Mate(3, 40f, alive: false, bank: 5f);
        var deadWithoutMod = Mate(4, 40f, alive: false, mod: false, bank: 5f);

        // The only alive mod user is too close, yet it still keeps the dead out.
        Assert.Null(rule.PickColleague(new[] { Me(), Mate(2, 5f), dead, deadWithoutMod }, new Random(1)));
        // With mate 2 lacking the mod, no alive player runs it, so dead mod user 3 can be picked;
        // dead 4, which lacks the mod, never is.
        Assert.Equal(new HashSet<int?> { 3 }, Picks(rule, new[] { Me(), Mate(2, 5f, mod: false), dead, deadWithoutMod }));
    }

    [Fact]
    public void Self_is_offered_only_in_debug_and_nothing_without_a_local_player()
    {
        // Mate 2 at 5 m is too close, so the local player is the only possible pick, and only when
        // allowSelf is true.
        var roster = new[] { Me(), Mate(2, 5f) };
        Assert.Null(new LonelinessRule(new MimicSettings(), false).PickColleague(roster, new Random(1)));
        Assert.Equal(1, new LonelinessRule(new MimicSettings(), true).PickColleague(roster, new Random(1)));
        // Without a snapshot marked IsLocal, nothing is returned even with allowSelf.
        Assert.Null(new LonelinessRule(new MimicSettings(), true).PickColleague(new[] { Mate(2, 50f) }, new Random(1)));
    }
}

public class GameSpringTests
{
    // Reference: x'' = -2 z w x' - w^2 (x - target), integrated finely with RK4.
    static (double X, double V) Integrate(double x, double v, double target, double z, double w, double t)
    {
        // 20000 RK4 steps over 0.4 s keep the reference error far below the 1e-3 tolerance used
        // against GameSpring.
        const int steps = 20000;
        var h = t / steps;
        Func<double, double, double> a = (p, q) => -2 * z * w * q - w * w * (p - target);
        for (var i = 0; i < steps; i++)
        {
            // The k1 to k4 values are the classic RK4 slope estimates for position and velocity,
            // combined with weights 1, 2, 2, 1 over 6.
            var k1x = v; var k1v = a(x, v);
            var k2x = v + h / 2 * k1v; var k2v = a(x + h / 2 * k1x, v + h / 2 * k1v);
            var k3x = v + h / 2 * k2v; var k3v = a(x + h / 2 * k2x, v + h / 2 * k2v);
            var k4x = v + h * k3v; var k4v = a(x + h * k3x, v + h * k3v);
            x += h / 6 * (k1x + 2 * k2x + 2 * k3x + k4x);
            v += h / 6 * (k1v + 2 * k2v + 2 * k3v + k4v);
        }
        return (x, v);
    }

    [Theory]
    [InlineData(0.3f)] // underdamped
    [InlineData(1f)]   // critical
    [InlineData(2f)]   // overdamped
    public void Steps_follow_the_damped_spring_and_carry_velocity(float damping)
    {
        // The spring starts at 1 with velocity 2 and steps twice by 0.2 s toward 0.5; the result
        // must match one continuous 0.4 s solution, so splitting time into steps must carry
        // velocity between them.
        var spring = new GameSpring(damping, 6f, position: 1f);
        spring.AddVelocity(2f);
        spring.Step(0.5f, 0.2f);
        spring.Step(0.5f, 0.2f);

        var (x, v) = Integrate(1, 2, 0.5, damping, 6, 0.4);
        Assert.Equal(x, spring.Position, 1e-3);
        Assert.Equal(v, spring.Velocity, 1e-3);
    }

    [Fact]
    public void Negative_damping_acts_as_none_and_a_non_positive_speed_as_one()
    {
        var negative = new GameSpring(-1f, 6f, 1f);
        var none = new GameSpring(0f, 6f, 1f);
        // From the same start and step, damping of −1 must give the same result as damping of 0.
        Assert.Equal(none.Step(0f, 0.7f), negative.Step(0f, 0.7f));

        var zero = new GameSpring(0.5f, 0f, 1f);
        var one = new GameSpring(0.5f, 1f, 1f);
        // Likewise a speed of 0 must step exactly as a speed of 1.
        Assert.Equal(one.Step(0f, 0.7f), zero.Step(0f, 0.7f));
    }
}

public class ExpressionFadeTests
{
    [Fact]
    public void Step_moves_both_weights_by_a_clamped_factor()
    {
        // A new fade moves to a factor of 0.5 in 0.1 s, with a neutral weight of 50; later steps
        // continue from there.
        var fade = new ExpressionFade();
        Assert.Equal(0.5f, fade.Step(0.1f), 4);
        Assert.Equal(50f, fade.NeutralWeight, 3);

        // A negative dt changes nothing; a long one lands on full expression, not past it.
        Assert.Equal(0.5f, fade.Step(-1f), 4);
        Assert.Equal(1f, fade.Step(3f));
        // The weights are on a 0 to 100 scale: a factor of 1 gives expression 100 and neutral 0.
        Assert.Equal(100f, fade.ExpressionWeight);
        Assert.Equal(0f, fade.NeutralWeight);
    }
}
