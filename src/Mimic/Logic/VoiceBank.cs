using System;
using System.Collections.Generic;

namespace evderix.Mimic.Logic;

// The recorded phrases of each colleague, keyed by actor number. Main thread only, so no locks.
public sealed class VoiceBank
{
    private readonly Dictionary<int, List<Phrase>> _byActor = new();

    // Keeps only the newest PhrasesPerColleague phrases: the oldest go first, so the mimic speaks
    // with what the colleague said lately.
    public void Add(int actor, Phrase phrase)
    {
        if (!_byActor.TryGetValue(actor, out var list))
            _byActor[actor] = list = new List<Phrase>();

        list.Add(phrase);
        var keep = Math.Max(0, MimicSettings.Current.PhrasesPerColleague);
        if (list.Count > keep)
            list.RemoveRange(0, list.Count - keep);
    }

    // Null when nothing is held for the actor.
    public Phrase? Pick(int actor, Random rng)
    {
        if (!_byActor.TryGetValue(actor, out var list) || list.Count == 0)
            return null;
        return list[rng.Next(list.Count)];
    }

    public float SecondsFor(int actor)
    {
        if (!_byActor.TryGetValue(actor, out var list))
            return 0f;

        var total = 0f;
        foreach (var phrase in list)
            total += phrase.Seconds;
        return total;
    }

    public void Clear(int actor) => _byActor.Remove(actor);

    public void ClearAll() => _byActor.Clear();
}
