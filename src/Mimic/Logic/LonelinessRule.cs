using System;
using System.Collections.Generic;
using System.Numerics;

namespace evderix.Mimic.Logic;

// Whether the fake companion is allowed to exist at all.
public sealed class LonelinessRule
{
    private readonly MimicSettings _s;
    private readonly bool _allowSelf;

    private float _levelClock;
    private float _aloneTimer;
    private float _cooldownLeft;

    // allowSelf is the local debug switch; release builds pass false.
    public LonelinessRule(MimicSettings s, bool allowSelf)
    {
        _s = s;
        _allowSelf = allowSelf;
    }

    /// <summary>
    /// All three must hold at once. With the defaults, that is 300 s into the level, 10 s alone and
    /// no cooldown.
    /// </summary>
    public bool CanSpawn => _levelClock >= _s.LevelSecondsBeforeSpawn
        && _aloneTimer >= _s.AloneSeconds
        && _cooldownLeft <= 0;

    public float LevelClock => _levelClock;
    public float AloneTime => _aloneTimer;
    public float CooldownLeft => _cooldownLeft;

    // Called once per frame with the current roster.
    public void Tick(float dt, bool levelRunning, IReadOnlyList<PlayerSnapshot> players)
    {
        // Cooldown is counted down even outside a level, so it does not stick at a positive value
        // during the shop.
        if (_cooldownLeft > 0)
            _cooldownLeft = Math.Max(0, _cooldownLeft - dt);

        // The level clock only advances while a level is actually running, so loading screens
        // and the shop do not count.
        if (levelRunning)
            _levelClock += dt;

        // Any frame not alone restarts the whole alone count from zero.
        if (levelRunning && IsAlone(players))
            _aloneTimer += dt;
        else
            _aloneTimer = 0;
    }

    public void OnMimicGone() => _cooldownLeft = _s.Cooldown;

    // Called when a level ends cleanly: the level clock belongs to the level, not the run.
    public void ResetLevel()
    {
        _levelClock = 0;
        _aloneTimer = 0;
    }

    // Picks a colleague running the mod who is alive, out of the local player's sight and far
    // enough away; with no such colleague alive, dead ones running the mod are taken instead.
    // Those whose cache holds something are preferred, and the pick among them is a random draw.
    public int? PickColleague(IReadOnlyList<PlayerSnapshot> players, Random rng)
    {
        if (!TryFindLocal(players, out var local))
            return null;

        var cachers = new List<int>();
        var fallback = new List<int>();
        var anyAlive = false;

        foreach (var p in players)
        {
            if (p.IsLocal || !p.Alive || !p.HasMod)
                continue;
            // Set before the visibility and distance check. Dead players are considered only when
            // no alive teammate runs the mod, even if every alive one is too close or in view.
            anyAlive = true;
            if (p.VisibleToLocal || Vector3.Distance(p.Position, local.Position) <= _s.ColleagueMinDistance)
                continue;
            (p.BankSeconds > 0 ? cachers : fallback).Add(p.Actor);
        }

        if (!anyAlive)
        {
            foreach (var p in players)
            {
                if (!p.IsLocal && !p.Alive && p.HasMod)
                    (p.BankSeconds > 0 ? cachers : fallback).Add(p.Actor);
            }
        }

        var pool = cachers.Count > 0 ? cachers : fallback;
        if (pool.Count > 0)
            return pool[rng.Next(pool.Count)];

        // Self is offered only when nobody else qualifies, and only in the debug mode.
        if (_allowSelf && local.Alive && local.HasMod)
            return local.Actor;
        return null;
    }

    private bool IsAlone(IReadOnlyList<PlayerSnapshot> players)
    {
        if (!TryFindLocal(players, out var me))
            return false;

        // Standing in the truck or the extraction point is not being alone.
        if (!me.Alive || me.InTruckOrExtraction)
            return false;

        // Only an alive colleague nearby ends being alone. Someone else in the room must run the
        // mod, dead or alive, or there is nobody to imitate.
        // The local player counts when they run the mod themselves in the debug mode.
        var someoneToImitate = _allowSelf && me.HasMod;
        foreach (var p in players)
        {
            if (p.IsLocal)
                continue;
            // Any alive player nearby ends being alone, whether or not they run the mod.
            if (p.Alive && Vector3.Distance(p.Position, me.Position) <= _s.AloneRadius)
                return false;
            // A far or dead mod user still counts toward there being someone to imitate.
            if (p.HasMod)
                someoneToImitate = true;
        }

        return someoneToImitate;
    }

    private static bool TryFindLocal(IReadOnlyList<PlayerSnapshot> players, out PlayerSnapshot local)
    {
        foreach (var p in players)
        {
            if (p.IsLocal)
            {
                local = p;
                return true;
            }
        }

        local = default;
        return false;
    }
}
